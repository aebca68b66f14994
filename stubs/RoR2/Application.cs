// Stand-in for the host: the game's application object (load and next-update events, and the
// stand-in's Boot entry point), the legacy resource loader, the console with its convars, the
// camera rig / scene camera, the survivor-select mannequins and the network user.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.ConVar;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        private static Action nextUpdate;
        private static bool booted;

        /// <summary>Invoked once the game's content is loaded (after ContentManager.LoadContent); one-shot.</summary>
        public static event Action onLoad;

        /// <summary>Invoked at the next Update, then forgotten.</summary>
        public static event Action onNextUpdate
        {
            add { EnsureInstance(); nextUpdate += value; }
            remove { nextUpdate -= value; }
        }

        public static bool isLoaded { get; private set; }

        private static void EnsureInstance()
        {
            if (instance) return;
            var go = new GameObject("RoR2Application");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<RoR2Application>();
        }

        private void Update()
        {
            var pending = nextUpdate;
            nextUpdate = null;
            pending?.Invoke();
        }

        /// <summary>Stand-in only: starts the game's side — the application object, the console,
        /// the base-game assets (Commando body/master/material, Croco slashes, BoostJumpEffect,
        /// an enemy body, item display prefabs) in Addressables and LegacyResourcesAPI, and the
        /// catalogs with a few items, equipment and key items. Calling it again (e.g. after
        /// PlayerLoop.Reset) rebuilds everything.</summary>
        public static void Boot()
        {
            EnsureInstance();
            Console.EnsureInstance();
            ItemCatalog.Clear(); EquipmentCatalog.Clear(); KeyItemCatalog.Clear(); BuffCatalog.Clear();
            ContentManagement.ContentManager.ResetForBoot();
            isLoaded = false;
            BaseAssets.Register();
            // The game's physics settings: gravity 30 down.
            Physics.gravity = new Vector3(0f, -30f, 0f);
            booted = true;
            System.Console.WriteLine($"[game] boot: {ItemCatalog.itemCount} items, {EquipmentCatalog.equipmentCount} equipment, {KeyItemCatalog.keyItemCount} key items; base assets registered");
        }

        internal static void EnsureBooted()
        {
            if (!booted || !BaseAssets.alive) Boot();
        }

        internal static void InvokeOnLoad()
        {
            isLoaded = true;
            var handlers = onLoad;
            onLoad = null;
            handlers?.Invoke();
        }
    }

    /// <summary>The old path-based resource loader ("Prefabs/Effects/BoostJumpEffect").</summary>
    public static partial class LegacyResourcesAPI
    {
        private static readonly Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);

        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (path != null && assets.TryGetValue(path, out var asset) && asset) return asset as T;
            System.Console.WriteLine($"[game] LegacyResourcesAPI: no asset at {path}");
            return null;
        }

        internal static void Register(string path, UnityEngine.Object asset) => assets[path] = asset;
        internal static void Clear() => assets.Clear();
    }

    /// <summary>The game console: holds the convars (volume settings...).</summary>
    public partial class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        private readonly Dictionary<string, BaseConVar> convars = new Dictionary<string, BaseConVar>(StringComparer.OrdinalIgnoreCase);

        internal static void EnsureInstance()
        {
            if (instance) return;
            var go = new GameObject("Console");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Console>();
            instance.Add(new StringConVar("volume_master", "100"));
            instance.Add(new StringConVar("volume_sfx", "100"));
            instance.Add(new StringConVar("audio_focused_only", "0"));
        }

        public void Add(BaseConVar convar) => convars[convar.name] = convar;
        public BaseConVar FindConVar(string name) => name != null && convars.TryGetValue(name, out var convar) ? convar : null;
    }

    /// <summary>The player's camera rig: what the local viewer looks through.</summary>
    public partial class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instancesList.AsReadOnly();
        public SceneCamera sceneCam;
        public NetworkUser localUserViewer;
        public GameObject target;

        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);

        /// <summary>Follows the target from behind and above.</summary>
        private void LateUpdate()
        {
            if (!target) return;
            var body = target.GetComponent<CharacterBody>();
            var aim = body && body.inputBank ? body.inputBank.aimDirection : target.transform.forward;
            var focus = body ? body.corePosition : target.transform.position;
            transform.position = focus - aim.normalized * 8f + Vector3.up * 2f;
            transform.rotation = Util.QuaternionSafeLookRotation(focus - transform.position);
        }
    }

    /// <summary>The game's camera wrapper; announces each camera's render to listeners.</summary>
    public partial class SceneCamera : MonoBehaviour
    {
        public static event Action<SceneCamera> onSceneCameraPreRender;
        public Camera camera { get; private set; }

        private void Awake() { camera = GetComponent<Camera>(); }
        private void OnEnable() { Camera.onPreRender += PreRender; }
        private void OnDisable() { Camera.onPreRender -= PreRender; }
        private void PreRender(Camera cam) { if (cam == camera) onSceneCameraPreRender?.Invoke(this); }
    }

    /// <summary>A connected player.</summary>
    public partial class NetworkUser : NetworkBehaviour
    {
        /// <summary>Whether this user is the one playing on this machine.</summary>
        public bool isLocalPlayer => networkIdentity.isLocalPlayer;
    }
}

namespace RoR2.ConVar
{
    /// <summary>A console variable.</summary>
    public abstract partial class BaseConVar
    {
        public readonly string name;
        protected BaseConVar(string name) { this.name = name; }
        public abstract string GetString();
    }

    public partial class StringConVar : BaseConVar
    {
        private string value;
        public StringConVar(string name, string defaultValue) : base(name) { value = defaultValue; }
        public override string GetString() => value;
    }
}

namespace RoR2.SurvivorMannequins
{
    /// <summary>One mannequin slot on the character-select screen: shows the chosen survivor's display prefab.</summary>
    public partial class SurvivorMannequinSlotController : MonoBehaviour
    {
        public NetworkUser networkUser;
        private SurvivorDef _currentSurvivorDef;
        private GameObject display;

        public SurvivorDef currentSurvivorDef
        {
            get => _currentSurvivorDef;
            set
            {
                if (_currentSurvivorDef == value) return;
                _currentSurvivorDef = value;
                if (display) Destroy(display);
                display = null;
                if (value && value.displayPrefab)
                {
                    display = Instantiate(value.displayPrefab, transform.position, transform.rotation, transform);
                    System.Console.WriteLine($"[game] select screen shows {value.cachedName} ({display.name})");
                }
            }
        }

        public GameObject displayInstance => display;
    }
}

namespace RoR2.UI
{
    /// <summary>A skill icon on the HUD (namespace stand-in; the plug-in imports RoR2.UI).</summary>
    public partial class SkillIcon : MonoBehaviour
    {
    }
}

namespace RoR2.Audio
{
    /// <summary>The game's point sound player (namespace stand-in; the plug-in imports RoR2.Audio).</summary>
    public static partial class PointSoundManager
    {
    }
}
