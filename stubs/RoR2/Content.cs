// Stand-in for the host: the game's content packs and content manager, which collects the
// content-pack providers, runs their three async loading steps through the player loop, and
// registers what they produced into the catalogs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    /// <summary>A list of content assets of one kind.</summary>
    public partial class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        public int Length => items.Count;

        public void Add(T[] newItems)
        {
            if (newItems == null) throw new ArgumentNullException(nameof(newItems));
            foreach (var item in newItems)
            {
                if (item == null) throw new ArgumentException($"Null {typeof(T).Name} added to a content pack.");
                if (!items.Contains(item)) items.Add(item);
            }
        }

        public void CopyFrom(NamedAssetCollection<T> other) { items.Clear(); items.AddRange(other.items); }
        public T[] ToArray() => items.ToArray();
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ContentPack
    {
        public string identifier;
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();

        /// <summary>Copies every collection of src into dest.</summary>
        public static void Copy(ContentPack src, ContentPack dest)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
            dest.effectDefs.CopyFrom(src.effectDefs);
        }
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    /// <summary>Progress reporting shared by the three loading steps.</summary>
    public abstract partial class ContentLoadArgs
    {
        /// <summary>
        /// Discards the fraction, so progress reported by a provider goes nowhere; the game passes
        /// it on to a progress receiver.
        /// </summary>
        public void ReportProgress(float fraction) { }
    }

    public partial class LoadStaticContentAsyncArgs : ContentLoadArgs { }

    public partial class GetContentPackAsyncArgs : ContentLoadArgs
    {
        public readonly ContentPack output;
        public GetContentPackAsyncArgs(ContentPack output) { this.output = output; }
    }

    public partial class FinalizeAsyncArgs : ContentLoadArgs { }

    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        private static readonly List<ContentPack> packs = new List<ContentPack>();
        public static IReadOnlyList<ContentPack> allLoadedContentPacks => packs;
        public static bool loaded { get; private set; }

        internal static void ResetForBoot() { packs.Clear(); loaded = false; }

        /// <summary>Runs every provider's LoadStaticContentAsync, then GenerateContentPackAsync, then
        /// FinalizeAsync (each step for all providers before the next), driving the enumerators one
        /// step per player-loop tick and waiting on what they yield; registers the packs into the
        /// catalogs and invokes RoR2Application.onLoad. Throws what a provider throws.</summary>
        public static void LoadContent(float maxSeconds = 120f)
        {
            // Blocks the caller and ticks the player loop itself until each step ends, unlike the
            // game, which advances loading across ordinary frames.
            if (loaded) throw new InvalidOperationException("Content is already loaded.");
            RoR2Application.EnsureBooted();
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(provider => { if (provider != null) providers.Add(provider); });
            System.Console.WriteLine($"[game] content load: {providers.Count} provider(s) {string.Join(", ", providers.Select(p => p.identifier))}");

            foreach (var provider in providers)
            {
                var args = new LoadStaticContentAsyncArgs();
                Drive(provider.LoadStaticContentAsync(args), maxSeconds, provider.identifier + " LoadStaticContentAsync");
            }
            var generated = new List<ContentPack>();
            foreach (var provider in providers)
            {
                var pack = new ContentPack { identifier = provider.identifier };
                var args = new GetContentPackAsyncArgs(pack);
                Drive(provider.GenerateContentPackAsync(args), maxSeconds, provider.identifier + " GenerateContentPackAsync");
                if (string.IsNullOrEmpty(pack.identifier)) pack.identifier = provider.identifier;
                generated.Add(pack);
            }
            foreach (var provider in providers)
            {
                var args = new FinalizeAsyncArgs();
                Drive(provider.FinalizeAsync(args), maxSeconds, provider.identifier + " FinalizeAsync");
            }
            foreach (var pack in generated) Register(pack);
            loaded = true;
            RoR2Application.InvokeOnLoad();
        }

        /// <summary>Registers a pack's definitions into the catalogs and prints what it holds.</summary>
        private static void Register(ContentPack pack)
        {
            // Only buff definitions reach a catalog here. The other collections are counted and
            // printed but never registered, whereas the game builds all its catalogs from the
            // loaded packs.
            packs.Add(pack);
            foreach (var buff in pack.buffDefs) BuffCatalog.Register(buff);
            System.Console.WriteLine($"[game] content pack {pack.identifier}: {pack.bodyPrefabs.Length} body, {pack.masterPrefabs.Length} master, " +
                $"{pack.survivorDefs.Length} survivor, {pack.buffDefs.Length} buff, {pack.skillDefs.Length} skill defs, " +
                $"{pack.skillFamilies.Length} skill families, {pack.effectDefs.Length} effects, {pack.projectilePrefabs.Length} projectile, " +
                $"{pack.entityStateTypes.Length} entity states");
        }

        /// <summary>Runs a loading coroutine on the player loop's coroutine runner (which runs nested
        /// enumerators and resumes after anything else a frame later) and ticks the loop until it ends;
        /// an exception thrown by the coroutine is rethrown here.</summary>
        private static void Drive(IEnumerator routine, float maxSeconds, string what)
        {
            bool done = false;
            Exception failure = null;
            PlayerLoop.StartCoroutine(Guard(routine, e => failure = e, () => done = true));
            int maxTicks = (int)Math.Ceiling(maxSeconds / Math.Max(1e-4f, Time.fixedDeltaTime));
            for (int tick = 0; !done && failure == null; tick++)
            {
                if (tick >= maxTicks) throw new TimeoutException(what + " did not finish.");
                PlayerLoop.Tick();
            }
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        private static IEnumerator Guard(IEnumerator inner, Action<Exception> fail, Action finished)
        {
            while (true)
            {
                object current;
                try
                {
                    if (!inner.MoveNext()) break;
                    current = inner.Current;
                }
                catch (Exception e)
                {
                    fail(e);
                    yield break;
                }
                yield return current;
            }
            finished();
        }
    }
}
