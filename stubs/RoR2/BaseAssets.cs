// Stand-in for the host: the base game's own assets that the plug-in loads (the Commando body
// and master prefabs, the Commando material, the Croco slash effects, BoostJumpEffect, an enemy
// body, item display prefabs), built in code, plus the stand-in's spawn and level helpers.
using System;
using System.Reflection;
using EntityStates;
using KinematicCharacterController;
using RoR2.Skills;
using RoR2.SurvivorMannequins;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    internal static partial class BaseAssets
    {
        internal const string CommandoBodyKey = "RoR2/Base/Commando/CommandoBody.prefab";
        internal const string CommandoMasterKey = "RoR2/Base/Commando/CommandoMonsterMaster.prefab";
        internal const string CommandoMaterialKey = "RoR2/Base/Commando/matCommandoDualies.mat";
        internal const string CrocoSlashKey = "RoR2/Base/Croco/CrocoSlash.prefab";
        internal const string CrocoFinisherKey = "RoR2/Base/Croco/CrocoComboFinisherSlash.prefab";
        internal const string LemurianBodyKey = "RoR2/Base/Lemurian/LemurianBody.prefab";
        internal const string LemurianMasterKey = "RoR2/Base/Lemurian/LemurianMaster.prefab";
        internal const string BoostJumpPath = "Prefabs/Effects/BoostJumpEffect";

        internal static GameObject commandoBody, commandoMaster, lemurianBody, lemurianMaster;
        internal static Material commandoMaterial;
        internal static bool alive => commandoBody;

        private const float CapsuleHeight = 1.82f, CapsuleRadius = 0.5f;

        internal static void Register()
        {
            LegacyResourcesAPI.Clear();
            commandoMaterial = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "matCommandoDualies" };
            commandoBody = BuildBody("CommandoBody", "COMMANDO_BODY_NAME", 110f, 12f, withSkills: true);
            commandoMaster = BuildMaster("CommandoMonsterMaster", commandoBody);
            lemurianBody = BuildBody("LemurianBody", "LEMURIAN_BODY_NAME", 80f, 11f, withSkills: false);
            var lemurian = lemurianBody.GetComponent<CharacterBody>();
            lemurian.levelMaxHealth = 24f; lemurian.baseMoveSpeed = 6f; lemurian.baseArmor = 20f;
            lemurianMaster = BuildMaster("LemurianMaster", lemurianBody);
            var slash = BuildEffect("CrocoSlash", 0.3f, true);
            var finisher = BuildEffect("CrocoComboFinisherSlash", 0.4f, true);
            var boost = BuildEffect("BoostJumpEffect", 1f, false);

            Addressables.Register(CommandoBodyKey, commandoBody);
            Addressables.Register(CommandoMasterKey, commandoMaster);
            Addressables.Register(CommandoMaterialKey, commandoMaterial);
            Addressables.Register(CrocoSlashKey, slash);
            Addressables.Register(CrocoFinisherKey, finisher);
            Addressables.Register(LemurianBodyKey, lemurianBody);
            Addressables.Register(LemurianMasterKey, lemurianMaster);
            LegacyResourcesAPI.Register(BoostJumpPath, boost);
            LegacyResourcesAPI.Register("Prefabs/CharacterBodies/CommandoBody", commandoBody);
            LegacyResourcesAPI.Register("Prefabs/CharacterBodies/LemurianBody", lemurianBody);

            // Catalog entries named by the item display data, plus the jump-boost item the roll leap reads.
            RoR2Content.Items.Hoof = Item("Hoof", "RoR2/Base/Hoof/DisplayHoof.prefab");
            RoR2Content.Items.JumpBoost = Item("JumpBoost", "RoR2/Base/JumpBoost/DisplayWaxBird.prefab");
            Item("Syringe", "RoR2/Base/Syringe/DisplaySyringeCluster.prefab");
            RoR2Content.Equipment.CommandMissile = Equipment("CommandMissile", "RoR2/Base/CommandMissile/DisplayMissileRack.prefab");
            Equipment("Fruit", "RoR2/Base/Fruit/DisplayFruit.prefab");
            KeyItem("TreasureKey", "RoR2/Base/TreasureKey/DisplayTreasureKey.prefab");
        }

        private static ItemDef Item(string name, string displayAddress)
        {
            var def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            ItemCatalog.Register(def);
            Addressables.Register(displayAddress, BuildDisplay(displayAddress));
            return def;
        }

        private static EquipmentDef Equipment(string name, string displayAddress)
        {
            var def = ScriptableObject.CreateInstance<EquipmentDef>();
            def.name = name;
            EquipmentCatalog.Register(def);
            Addressables.Register(displayAddress, BuildDisplay(displayAddress));
            return def;
        }

        private static KeyItemDef KeyItem(string name, string displayAddress)
        {
            var def = ScriptableObject.CreateInstance<KeyItemDef>();
            def.name = name;
            KeyItemCatalog.Register(def);
            Addressables.Register(displayAddress, BuildDisplay(displayAddress));
            return def;
        }

        private static GameObject Prefab(string name, int layer = 0)
        {
            var root = new GameObject(name);
            PlayerLoop.MarkPrefab(root);
            root.layer = layer;
            return root;
        }

        /// <summary>A child made part of the prefab before any component is added (so none of them wake).</summary>
        private static GameObject Child(Transform parent, string name, Vector3 localPosition, int layer = 0)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            child.layer = layer;
            return child;
        }

        private static GameObject BuildDisplay(string address)
        {
            var name = address.Substring(address.LastIndexOf('/') + 1).Replace(".prefab", "");
            var root = Prefab(name);
            var mesh = Child(root.transform, "mesh", Vector3.zero);
            // The filter is given no mesh, so each item display built here draws nothing, unlike
            // the game's display prefabs, which carry their item's model.
            mesh.AddComponent<MeshFilter>();
            mesh.AddComponent<MeshRenderer>().sharedMaterial = commandoMaterial;
            return root;
        }

        private static GameObject BuildEffect(string name, float duration, bool followsMuzzle)
        {
            var root = Prefab(name);
            var effect = root.AddComponent<EffectComponent>();
            effect.positionAtReferencedTransform = followsMuzzle;
            effect.parentToReferencedTransform = followsMuzzle;
            root.AddComponent<VFXAttributes>();
            root.AddComponent<DestroyOnTimer>().duration = duration;
            return root;
        }

        private static GameObject BuildMaster(string name, GameObject bodyPrefab)
        {
            var root = Prefab(name);
            // The master carries only an identity, an inventory and the master itself, with no AI
            // components, unlike the game's CommandoMonsterMaster and LemurianMaster, which
            // include an AI that drives the body they spawn.
            root.AddComponent<NetworkIdentity>();
            root.AddComponent<Inventory>();
            var master = root.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Monster;
            return root;
        }

        /// <summary>A body with every component the game's bodies carry; the root is the capsule's centre.</summary>
        private static GameObject BuildBody(string name, string token, float maxHealth, float damage, bool withSkills)
        {
            var root = Prefab(name, LayerIndex.body.intVal);
            root.AddComponent<NetworkIdentity>().localPlayerAuthority = true;

            var capsule = root.AddComponent<CapsuleCollider>();
            capsule.radius = CapsuleRadius; capsule.height = CapsuleHeight; capsule.center = Vector3.zero;

            // Model: ModelBase at the feet, the model under it with renderer, hurt box and named children.
            var modelBase = Child(root.transform, "ModelBase", new Vector3(0f, -CapsuleHeight / 2f, 0f));
            string modelName = "mdl" + name.Replace("Body", "");
            var model = Child(modelBase.transform, modelName, Vector3.zero);
            var aimOrigin = Child(root.transform, "AimOrigin", new Vector3(0f, 0.5f, 0f));
            var meshObject = Child(model.transform, modelName + "Mesh", Vector3.zero);
            // The renderer gets no mesh and the animator no controller, so these bodies show
            // nothing and play no animation, unlike the game's Commando and Lemurian, whose models
            // carry skinned meshes and animator controllers.
            var renderer = meshObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMaterial = commandoMaterial;
            var hurtBoxObject = Child(model.transform, "MainHurtBox", new Vector3(0f, CapsuleHeight / 2f, 0f), LayerIndex.entityPrecise.intVal);
            var hurtCapsule = hurtBoxObject.AddComponent<CapsuleCollider>();
            hurtCapsule.radius = CapsuleRadius; hurtCapsule.height = CapsuleHeight; hurtCapsule.center = Vector3.zero;
            var children = new[]
            {
                ("Base", Vector3.zero), ("Chest", new Vector3(0f, 1.3f, 0f)), ("Head", new Vector3(0f, 1.65f, 0f)),
                ("HandL", new Vector3(-0.45f, 1.1f, 0.3f)), ("HandR", new Vector3(0.45f, 1.1f, 0.3f)),
                ("MuzzleLeft", new Vector3(-0.45f, 1.15f, 0.6f)), ("MuzzleRight", new Vector3(0.45f, 1.15f, 0.6f)),
            };
            var pairs = new ChildLocator.NameTransformPair[children.Length + 1];
            for (int i = 0; i < children.Length; i++)
                pairs[i] = new ChildLocator.NameTransformPair { name = children[i].Item1, transform = Child(model.transform, children[i].Item1, children[i].Item2).transform };
            pairs[children.Length] = new ChildLocator.NameTransformPair { name = "MainHurtBox", transform = hurtBoxObject.transform };

            var animator = model.AddComponent<Animator>();
            model.AddComponent<ChildLocator>().transformPairs = pairs;
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = commandoMaterial } };
            var hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            var group = model.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            hurtBox.indexInGroup = 0;
            model.AddComponent<AimAnimator>();

            var body = root.AddComponent<CharacterBody>();
            body.baseNameToken = token;
            body.baseMaxHealth = maxHealth; body.levelMaxHealth = maxHealth * 0.3f;
            body.baseDamage = damage; body.levelDamage = damage * 0.2f;
            body.aimOriginTransform = aimOrigin.transform;
            body.preferredInitialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var health = root.AddComponent<HealthComponent>();
            hurtBox.healthComponent = health;
            characterModel.body = body;
            root.AddComponent<TeamComponent>();
            root.AddComponent<InputBankTest>();
            var kinematic = root.AddComponent<KinematicCharacterMotor>();
            kinematic.Capsule = capsule;
            kinematic.CapsuleRadius = CapsuleRadius; kinematic.CapsuleHeight = CapsuleHeight;
            kinematic.CollidableLayers = LayerIndex.world.mask;
            root.AddComponent<CharacterMotor>().Motor = kinematic;
            var direction = root.AddComponent<CharacterDirection>();
            direction.targetTransform = modelBase.transform;
            direction.modelAnimator = animator;
            var modelLocator = root.AddComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase.transform;
            var sfx = root.AddComponent<SfxLocator>();
            sfx.jumpSound = "Play_char_jump"; sfx.landingSound = "Play_char_land"; sfx.deathSound = "Play_char_death";

            var bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = root.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));

            var death = root.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.idleStateMachine = new[] { weaponMachine };
            var hurt = root.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = bodyMachine;
            hurt.idleStateMachine = new[] { weaponMachine };

            var locator = root.AddComponent<SkillLocator>();
            if (withSkills)
            {
                locator.primary = Skill(root, "FirePistol", "Weapon", 0f);
                locator.secondary = Skill(root, "FireFMJ", "Weapon", 3f);
                locator.utility = Skill(root, "Roll", "Body", 4f);
                locator.special = Skill(root, "Barrage", "Weapon", 9f);
                locator.passiveSkill = new SkillLocator.PassiveSkill { enabled = false };
            }
            return root;
        }

        private static readonly FieldInfo SkillFamilyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>A slot with a one-variant family (the base survivor's own skill; its state idles the machine).</summary>
        private static GenericSkill Skill(GameObject root, string skillName, string machine, float cooldown)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = "Commando" + skillName;
            def.skillName = skillName;
            def.skillNameToken = "COMMANDO_" + skillName.ToUpperInvariant() + "_NAME";
            // Every slot activates Idle, so using any of these skills starts no shot, roll or
            // barrage, unlike the game's Commando, whose four skills enter their own attack and
            // dodge states; the cooldowns and single stock do match the game's.
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = machine;
            def.baseRechargeInterval = cooldown;
            def.baseMaxStock = 1; def.rechargeStock = 1; def.stockToConsume = 1; def.requiredStock = 1;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "Commando" + skillName + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null) } };
            var slot = root.AddComponent<GenericSkill>();
            slot.skillName = skillName;
            SkillFamilyField?.SetValue(slot, family);
            return slot;
        }
    }

    /// <summary>Destroys its object after a number of seconds (effect lifetimes).</summary>
    public partial class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 1f;
        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    /// <summary>Stand-in only: the host's helpers for the example and tests — spawning bodies,
    /// flat ground, walls, a camera rig and the select-screen mannequin.</summary>
    public static partial class StandIn
    {
        /// <summary>The enemy body prefab the stand-in provides (a lemurian).</summary>
        public static GameObject EnemyBodyPrefab { get { RoR2Application.EnsureBooted(); return BaseAssets.lemurianBody; } }

        /// <summary>Spawns a body from the prefab with its feet at the position, on the team, with a
        /// fresh master (and inventory); returns its CharacterBody.</summary>
        public static CharacterBody SpawnBody(GameObject bodyPrefab, Vector3 position, TeamIndex team)
            => SpawnBody(bodyPrefab, position, team, Quaternion.identity, null);

        public static CharacterBody SpawnBody(GameObject bodyPrefab, Vector3 position, TeamIndex team, Quaternion rotation, CharacterMaster master)
        {
            if (!bodyPrefab) throw new ArgumentNullException(nameof(bodyPrefab));
            if (!master)
            {
                var masterObject = new GameObject(bodyPrefab.name.Replace("Body", "") + "Master");
                masterObject.AddComponent<NetworkIdentity>();
                masterObject.AddComponent<Inventory>();
                master = masterObject.AddComponent<CharacterMaster>();
                master.bodyPrefab = bodyPrefab;
            }
            master.teamIndex = team;
            var capsule = bodyPrefab.GetComponent<CapsuleCollider>();
            Vector3 rootPosition = capsule ? position + Vector3.up * (capsule.height * 0.5f - capsule.center.y) : position;
            var instance = UnityEngine.Object.Instantiate(bodyPrefab, rootPosition, rotation);
            instance.name = bodyPrefab.name;
            var teamComponent = instance.GetComponent<TeamComponent>();
            if (teamComponent) teamComponent.teamIndex = team;
            var body = instance.GetComponent<CharacterBody>();
            if (!body) throw new InvalidOperationException(bodyPrefab.name + " has no CharacterBody.");
            body.master = master;
            // As the game does for a spawned survivor, the Body machine starts in the body's preferred state.
            var bodyMachine = EntityStateMachine.FindByCustomName(instance, "Body");
            if (bodyMachine && body.preferredInitialStateType.stateType != null)
                bodyMachine.initialStateType = body.preferredInitialStateType;
            var direction = instance.GetComponent<CharacterDirection>();
            if (direction) direction.forward = rotation * Vector3.forward;
            if (body.healthComponent) body.healthComponent.health = body.maxHealth;
            System.Console.WriteLine($"[game] spawned {instance.name} on team {team} at {position} (health {body.maxHealth:0.#})");
            return body;
        }

        /// <summary>Flat ground: a big box on the world layer whose top is at the height of center, with a surface kind.</summary>
        public static GameObject CreateGround(Vector3 center = default, float size = 400f, string surface = "sdDirt")
        {
            var ground = new GameObject("Ground");
            ground.layer = LayerIndex.world.intVal;
            ground.transform.position = center - Vector3.up * 0.5f;
            var box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(size, 1f, size);
            if (!string.IsNullOrEmpty(surface))
            {
                var surfaceDef = ScriptableObject.CreateInstance<SurfaceDef>();
                surfaceDef.name = surface;
                ground.AddComponent<SurfaceDefProvider>().surfaceDef = surfaceDef;
            }
            return ground;
        }

        /// <summary>A wall (box on the world layer) centred at the position.</summary>
        public static GameObject CreateWall(Vector3 center, Vector3 size)
        {
            var wall = new GameObject("Wall");
            wall.layer = LayerIndex.world.intVal;
            wall.transform.position = center;
            wall.AddComponent<BoxCollider>().size = size;
            return wall;
        }

        /// <summary>The local player's camera: a scene camera on a rig following the target body.</summary>
        public static CameraRigController CreateCameraRig(GameObject target)
        {
            var rigObject = new GameObject("CameraRig");
            rigObject.AddComponent<Camera>();
            var sceneCamera = rigObject.AddComponent<SceneCamera>();
            var rig = rigObject.AddComponent<CameraRigController>();
            rig.sceneCam = sceneCamera;
            rig.target = target;
            rig.localUserViewer = LocalUser();
            return rig;
        }

        /// <summary>The select screen: a mannequin slot of the local user showing the survivor.</summary>
        public static SurvivorMannequinSlotController ShowSurvivor(SurvivorDef survivor, Vector3 position)
        {
            var slotObject = new GameObject("SurvivorMannequinSlot");
            slotObject.transform.position = position;
            var slot = slotObject.AddComponent<SurvivorMannequinSlotController>();
            slot.networkUser = LocalUser();
            slot.currentSurvivorDef = survivor;
            return slot;
        }

        private static NetworkUser localUser;
        private static NetworkUser LocalUser()
        {
            if (localUser) return localUser;
            var userObject = new GameObject("NetworkUser");
            var identity = userObject.AddComponent<NetworkIdentity>();
            identity.isLocalPlayer = true;
            localUser = userObject.AddComponent<NetworkUser>();
            return localUser;
        }
    }
}
