/*
 * Locates and loads the plugin's AssetBundle and serves typed assets from it, throwing as soon as
 * anything is missing. BeginLoad starts the asynchronous load, and EndLoad must receive its
 * finished request before Get or ScatterRecovery are used.
 */
using System.IO;
using System.Linq;
using UnityEngine;

namespace JakSurvivor;

static class JakAssets
{
    public const string BundleName = "jaksurvivor";
    public static string PluginDirectory => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    public static AssetBundle Bundle { get; private set; }
    // Read from the loaded controller so a balance retime makes the scatter
    // loop into its long recovery with no parallel source to drift.
    internal static float ScatterRecovery { get; private set; }

    public static AssetBundleCreateRequest BeginLoad()
    {
        string path = Path.Combine(PluginDirectory, BundleName);
        if (!File.Exists(path)) throw new FileNotFoundException("Jak's AssetBundle is missing. Stage the plugin with scripts/Build-Unity.ps1.", path);
        return AssetBundle.LoadFromFileAsync(path);
    }

    public static void EndLoad(AssetBundleCreateRequest request)
    {
        Bundle = request.assetBundle;
        if (!Bundle) throw new InvalidDataException("Jak's AssetBundle could not be loaded.");
        // Single throws unless the controller has exactly one clip with this name, so a renamed or
        // duplicated clip fails the load.
        ScatterRecovery = Get<RuntimeAnimatorController>("animJak").animationClips
            .Single(clip => clip.name == "jakb-gun-red-fire-fast").length;
    }

    /// <summary>
    /// Never returns null; a missing asset throws naming its type and name.
    /// </summary>
    public static T Get<T>(string name) where T : Object
    {
        T asset = Bundle.LoadAsset<T>(name);
        if (asset == null) throw new MissingReferenceException("Jak's AssetBundle has no " + typeof(T).Name + " named " + name + ".");
        return asset;
    }
}
