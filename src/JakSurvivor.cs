/*
 * Turns a cloned Commando body into a playable survivor, registers it with the game's content
 * system, and keeps its skill slots in step with a dark-form buff during play. JakContent runs
 * once during loading: it starts the mod's asset bundle and the base-game loads together, waits
 * for them, clones and configures the body and master prefabs, builds the buff and skills, and
 * fills a ContentPack that GenerateContentPackAsync copies out. Its static properties are the
 * shared state that JakController reads later. JakController polls the buff on each fixed update
 * and swaps override skills in or out, carrying charges across the swap. JakDarkAura steps a fixed
 * 60-frame-per-second simulation and reports sparkle and probe events through a callback.
 */
using BepInEx;
using EntityStates;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace JakSurvivor
{
    /// <summary>
    /// Content pack provider; the static properties are only populated once LoadStaticContentAsync
    /// has run, so gameplay code that reads them depends on loading having finished.
    /// </summary>
    public sealed class JakContent : IContentPackProvider
    {
        /// <summary>
        /// Filled during static loading and copied wholesale into the game's pack by
        /// GenerateContentPackAsync.
        /// </summary>
        private readonly ContentPack content = new ContentPack();
        /// <summary>
        /// MakeSkill appends every skill it creates here and AssignFamily appends every family, so
        /// both end up registered when they are turned into arrays at the end of loading.
        /// </summary>
        private readonly List<SkillDef> skills = new List<SkillDef>();
        private readonly List<SkillFamily> families = new List<SkillFamily>();
        /// <summary>
        /// Private field on GenericSkill, written by reflection; if the lookup fails this is null
        /// and AssignFamily throws instead of leaving a slot without a family.
        /// </summary>
        private static readonly FieldInfo SkillFamilyField = typeof(GenericSkill).GetField("_skillFamily",
            BindingFlags.Instance | BindingFlags.NonPublic);
        public string identifier => "com.ror2crossover.jaksurvivor";
        public static GameObject BodyPrefab { get; private set; }
        public static GameObject MasterPrefab { get; private set; }
        public static SurvivorDef Survivor { get; private set; }
        public static BuffDef DarkBuff { get; private set; }
        public static SkillDef ArcWielder { get; private set; }
        public static SkillDef WaveConcussor { get; private set; }
        public static SkillDef JetBoard { get; private set; }
        public static SkillDef Spin { get; private set; }
        public static JakSpinCatalog SpinCatalog { get; private set; }
        public static SkillDef Roll { get; private set; }
        public static SkillDef DarkClaws { get; private set; }
        public static SkillDef DarkBomb { get; private set; }
        public static SkillDef DarkBlast { get; private set; }
        public static GameObject ClawSlashEffect { get; private set; }
        public static GameObject ClawFinisherSlashEffect { get; private set; }

        /// <summary>
        /// Starts the bundle load before any Addressables request and issues all five requests
        /// before the first yield, so they all load together instead of one after another.
        /// </summary>
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            var bundleRequest = JakAssets.BeginLoad();

            var bodyHandle = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            var masterHandle = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab");
            var materialHandle = Addressables.LoadAssetAsync<Material>(JakModel.MaterialTemplateKey);
            var slashHandle = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Croco/CrocoSlash.prefab");
            var finisherSlashHandle = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Croco/CrocoComboFinisherSlash.prefab");

            // Yielding on each handle in turn only waits until that handle is done, so the order
            // in which they finish does not matter.
            yield return bodyHandle;
            yield return masterHandle;
            yield return materialHandle;
            yield return slashHandle;
            yield return finisherSlashHandle;
            // The slash effects are stored without a check, unlike the body, master and material,
            // which are checked below.
            ClawSlashEffect = slashHandle.Result;
            ClawFinisherSlashEffect = finisherSlashHandle.Result;
            while (!bundleRequest.isDone) yield return null;
            JakAssets.EndLoad(bundleRequest);
            // Needs the bundle to be finished, so it has to stay after EndLoad.
            SpinCatalog = JakSpinCatalog.Parse(JakAssets.Get<JakSpinData>("Jak3Spin").tracks);

            // Aborts the whole load with an exception rather than build a survivor from missing
            // base assets.
            if (!bodyHandle.Result || !masterHandle.Result || !materialHandle.Result)
                throw new InvalidOperationException("Required base-game Commando assets could not be loaded.");
            JakEffects.LoadData();
            Plugin.Log.LogInfo("Using locally extracted Jak 3 assets (OpenGOAL v0.3.8).");
            // Assigned before Install and PrepareMaterials run further down.
            JakModel.MaterialTemplate = materialHandle.Result;
            JakAudio.LoadClips();
            // The third argument registers the clone as a networked prefab; the stat fields below
            // grow per level above 1, so at level 3 max health is 120 + 2 × 36 = 192 and damage is
            // 12 + 2 × 2.4 = 16.8.
            BodyPrefab = PrefabAPI.InstantiateClone(bodyHandle.Result, "JakBody", true);
            var body = BodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "JAK_NAME";
            body.subtitleNameToken = "JAK_SUBTITLE";
            body.baseMaxHealth = 120f;
            body.levelMaxHealth = 36f;
            body.baseRegen = 1.5f;
            body.levelRegen = 0.3f;
            body.baseDamage = 12f;
            body.levelDamage = 2.4f;
            body.baseArmor = 0f;
            body.baseMoveSpeed = 7f;
            body.baseJumpCount = 2;
            body.baseJumpPower = JakJump.MaxGroundVelocity;
            // An empty string clears the Commando jump sound inherited from the cloned body.
            BodyPrefab.GetComponent<SfxLocator>().jumpSound = "";
            // First throws if the body has no state machine named "Body", which would also stop
            // loading.
            BodyPrefab.GetComponents<EntityStateMachine>().First(m => m.customName == "Body")
                .mainStateType = new SerializableEntityStateType(typeof(States.JakMain));
            BodyPrefab.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(States.JakDeath));
            body.portraitIcon = Icons.Portrait.texture;
            body.bodyColor = new Color(0.24f, 0.65f, 0.84f);
            body.preferredInitialStateType = new SerializableEntityStateType(typeof(States.JakMain));
            // Loaded first because its RuleSet is handed to Install here and to the display prefab
            // below.
            JakItemDisplays.Load();
            JakModel.Install(BodyPrefab, JakAssets.Get<GameObject>("mdlJak"), JakItemDisplays.RuleSet);
            // JakController looks up JakWeaponCombat in Awake and again in Start, so both
            // components live on the same object.
            BodyPrefab.AddComponent<JakController>();
            BodyPrefab.AddComponent<JakWeaponCombat>();
            BodyPrefab.AddComponent<JakDarkCombat>();
            BodyPrefab.AddComponent<JakWeaponPresentation>();
            BuildBuff();
            BuildSkills(BodyPrefab.GetComponent<SkillLocator>());

            // The master clone is pointed at the new body so that spawning through it produces the
            // survivor.
            MasterPrefab = PrefabAPI.InstantiateClone(masterHandle.Result, "JakMonsterMaster", true);
            MasterPrefab.GetComponent<CharacterMaster>().bodyPrefab = BodyPrefab;
            // The display model is cloned without network registration and given the same item
            // display rules as the body.
            var display = PrefabAPI.InstantiateClone(JakAssets.Get<GameObject>("JakDisplay"), "JakDisplay", false);
            JakModel.PrepareMaterials(display);
            display.GetComponentInChildren<CharacterModel>().itemDisplayRuleSet = JakItemDisplays.RuleSet;

            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.cachedName = "JakSurvivor";
            Survivor.bodyPrefab = BodyPrefab;
            Survivor.displayPrefab = display;
            Survivor.displayNameToken = "JAK_NAME";
            Survivor.descriptionToken = "JAK_DESCRIPTION";
            Survivor.outroFlavorToken = "JAK_OUTRO";
            Survivor.mainEndingEscapeFailureFlavorToken = "JAK_FAILURE";
            Survivor.primaryColor = body.bodyColor;
            Survivor.desiredSortPosition = 25f;

            // Each effect prefab is wrapped in an EffectDef so that it is registered along with
            // the pack.
            var effectPrefabs = JakEffects.Build();
            content.effectDefs.Add(effectPrefabs.Select(prefab => new EffectDef(prefab)).ToArray());
            Plugin.Log.LogInfo("Using extracted Jak 3 VFX: " + effectPrefabs.Length + " named registered effects.");

            content.bodyPrefabs.Add(new[] { BodyPrefab });
            content.masterPrefabs.Add(new[] { MasterPrefab });
            content.survivorDefs.Add(new[] { Survivor });
            content.buffDefs.Add(new[] { DarkBuff });
            content.skillDefs.Add(skills.ToArray());
            content.skillFamilies.Add(families.ToArray());
            // Every entity state the skills and body machines use is listed here so the game can
            // resolve these types by name.
            content.entityStateTypes.Add(new[]
            {
                typeof(States.JakMain), typeof(States.JakDeath), typeof(States.Blaster),
                typeof(States.ScatterGun), typeof(States.ArcWielder), typeof(States.WaveConcussor),
                typeof(States.WaveRecovery), typeof(States.JetBoard),
                typeof(States.DodgeRoll), typeof(States.RollLeap), typeof(States.SpinAttack),
                typeof(States.SpinRecovery), typeof(States.EnterDarkJak), typeof(States.DarkClaws), typeof(States.DarkBomb),
                typeof(States.DarkBlast)
            });
            content.projectilePrefabs.Add(new[] { JakBlastProjectile.BuildPrefab() });
            Plugin.Log.LogInfo("Jak content built: body, master, survivor, four skill families with Arc Wielder, Wave Concussor and Jet-Board alternatives, Dark Jak buff.");
            // Progress is only reported once, at the very end.
            args.ReportProgress(1f);
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(content, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }

        /// <summary>
        /// A single non-stacking, non-debuff buff; JakController treats its presence as the switch
        /// into dark form.
        /// </summary>
        private void BuildBuff()
        {
            DarkBuff = ScriptableObject.CreateInstance<BuffDef>();
            DarkBuff.name = "JakDarkForm";
            DarkBuff.buffColor = new Color(0.64f, 0.24f, 0.94f);
            DarkBuff.iconSprite = Icons.DarkBuff;
            DarkBuff.canStack = false;
            DarkBuff.isDebuff = false;
        }

        /// <summary>
        /// Arguments to MakeSkill after the icon are cooldown, max stock and stock consumed; a
        /// skill that consumes 0 costs no charge, as with the blaster.
        /// </summary>
        private void BuildSkills(SkillLocator locator)
        {
            var blaster = MakeSkill<SkillDef>("Blaster", typeof(States.Blaster), "Weapon", Icons.Blaster, 0f, 1, 0);
            blaster.interruptPriority = InterruptPriority.Any;
            var scatter = MakeSkill<SkillDef>("Scatter", typeof(States.ScatterGun), "Weapon", Icons.Scatter, 5f, 2, 1);
            scatter.mustKeyPress = true;
            ArcWielder = MakeSkill<ArcWielderSkillDef>("ArcWielder", typeof(States.ArcWielder), "Weapon", Icons.ArcWielder, 0f, 1, 0);
            ArcWielder.interruptPriority = InterruptPriority.Any;
            // stockToConsume stays 0 while requiredStock is raised to 1, so activating needs a
            // charge but does not spend one itself, and suppressSkillActivation keeps the skill
            // from using its stock through normal activation.
            WaveConcussor = MakeSkill<WaveConcussorSkillDef>("WaveConcussor", typeof(States.WaveConcussor), "Weapon", Icons.WaveConcussor, 5f, 2, 0);
            WaveConcussor.requiredStock = 1;
            WaveConcussor.mustKeyPress = true;
            WaveConcussor.suppressSkillActivation = true;
            var roll = MakeSkill<JakMovementSkillDef>("Roll", typeof(States.DodgeRoll), "Body", Icons.Roll, 4f, 1, 1);
            Roll = roll; roll.mustKeyPress = true; roll.cancelSprintingOnActivation = false; roll.isCombatSkill = false;
            // With beginSkillCooldownOnSkillEnd the 6-second cooldown only starts when the board
            // state ends, and sprint is forced while it runs.
            var board = MakeSkill<JakMovementSkillDef>("Board", typeof(States.JetBoard), "Body", Icons.Board, 6f, 1, 1);
            JetBoard = board; board.cancelSprintingOnActivation = false;
            board.forceSprintDuringState = true;
            board.isCombatSkill = false; board.beginSkillCooldownOnSkillEnd = true;
            // The only Special variant: a 24-second cooldown with one charge, spent on use.
            var dark = MakeSkill<DarkJakSkillDef>("Dark", typeof(States.EnterDarkJak), "Weapon", Icons.Dark,
                24f, 1, 1);
            var claws = MakeSkill<SteppedSkillDef>("Claw", typeof(States.DarkClaws), "Weapon", Icons.Claws, 0f, 1, 0);
            // One step per entry of Balance.ClawCombo; a 0.4-second grace window lets the next
            // press carry on the combo.
            claws.stepCount = Balance.ClawCombo.Length; claws.stepGraceDuration = 0.4f;
            DarkClaws = claws; DarkClaws.interruptPriority = InterruptPriority.Any;
            DarkBomb = MakeSkill<DarkBombSkillDef>("Bomb", typeof(States.DarkBomb), "Weapon", Icons.Bomb,
                0f, 1, 1);
            // Runs on the "Body" machine with the same required-but-not-consumed stock pattern as
            // Wave Concussor, and its cooldown only begins when the state ends.
            DarkBlast = MakeSkill<DarkBlastSkillDef>("DarkBlast", typeof(States.DarkBlast), "Body", Icons.DarkBlast,
                3f, 1, 0);
            DarkBlast.requiredStock = 1;
            DarkBlast.suppressSkillActivation = true;
            DarkBlast.resetCooldownTimerOnUse = false;
            DarkBlast.beginSkillCooldownOnSkillEnd = true; DarkBlast.mustKeyPress = true;
            DarkBlast.cancelSprintingOnActivation = false;
            DarkBlast.interruptPriority = InterruptPriority.Any;
            // The first variant given to a family is the default loadout choice.
            AssignFamily(locator.primary, "Primary", blaster, ArcWielder);
            var spin = MakeSkill<SkillDef>("Spin", typeof(States.SpinAttack), "Body", Icons.Spin, 3f, 1, 1);
            spin.mustKeyPress = true; spin.cancelSprintingOnActivation = false;
            spin.interruptPriority = InterruptPriority.Any;
            Spin = spin;
            AssignFamily(locator.secondary, "Secondary", scatter, WaveConcussor, spin);
            AssignFamily(locator.utility, "Utility", roll, board);
            // DarkClaws, DarkBomb and DarkBlast are given no family; they are only reached through
            // the overrides JakController installs.
            AssignFamily(locator.special, "Special", dark);
            locator.passiveSkill.enabled = true;
            locator.passiveSkill.skillNameToken = "JAK_SUBTITLE";
            locator.passiveSkill.skillDescriptionToken = "JAK_PASSIVE_DESCRIPTION";
            locator.passiveSkill.icon = Icons.Passive;
        }

        /// <summary>
        /// Builds every name from the key: "Board" becomes the internal name "JakBoard" and the
        /// tokens "JAK_BOARD_NAME" and "JAK_BOARD_DESCRIPTION"; requiredStock defaults to the
        /// consumed stock, so callers override it where it should differ.
        /// </summary>
        private T MakeSkill<T>(string key, Type state, string machine, Sprite icon, float cooldown,
            int stock, int consume) where T : SkillDef
        {
            var skill = ScriptableObject.CreateInstance<T>();
            skill.name = "Jak" + key;
            skill.skillName = "Jak" + key;
            skill.skillNameToken = "JAK_" + key.ToUpperInvariant() + "_NAME";
            skill.skillDescriptionToken = "JAK_" + key.ToUpperInvariant() + "_DESCRIPTION";
            skill.activationState = new SerializableEntityStateType(state);
            skill.activationStateMachineName = machine;
            skill.interruptPriority = InterruptPriority.Skill;
            skill.icon = icon;
            skill.baseRechargeInterval = cooldown;
            skill.baseMaxStock = stock;
            skill.rechargeStock = 1;
            skill.stockToConsume = consume;
            skill.requiredStock = consume;
            skill.fullRestockOnAssign = false;
            skill.dontAllowPastMaxStocks = false;
            skill.keywordTokens = Array.Empty<string>();
            skills.Add(skill);
            return skill;
        }

        /// <summary>
        /// Builds a family from the variants in the given order and writes it into the slot's
        /// private field, because GenericSkill gives no public setter here.
        /// </summary>
        private void AssignFamily(GenericSkill slot, string name, params SkillDef[] variants)
        {
            if (SkillFamilyField == null)
                throw new MissingFieldException(typeof(GenericSkill).FullName, "_skillFamily");
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "Jak" + name + "Family";
            // Each variant gets a viewable node keyed by its skill name token.
            family.variants = variants.Select(def => new SkillFamily.Variant
            {
                skillDef = def,
                viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null)
            }).ToArray();
            SkillFamilyField.SetValue(slot, family);
            families.Add(family);
        }
    }

    /// <summary>
    /// Per-body component that applies dark form: it swaps the dark skills over primary, secondary
    /// and special while the buff is present, restores them when it goes, and cancels uncommitted
    /// weapon actions whenever skills or board phase change.
    /// </summary>
    public sealed class JakController : MonoBehaviour
    {
        private CharacterBody body;
        private SkillLocator skills;
        private JakVisuals visuals;
        private JakBoardRig rig;
        private JakWeaponCombat combat;
        /// <summary>
        /// Form that was last applied; UpdateForm only does work when the buff state differs from
        /// this.
        /// </summary>
        private bool transformed;
        /// <summary>
        /// Raised while this class changes overrides itself, so the SkillChanged events those calls
        /// cause do not cancel combat or reset the weapon mode.
        /// </summary>
        private bool changingSkills;
        /// <summary>
        /// Override entry for the dark bomb, whose stock is mirrored back to the secondary slot's
        /// base stock; null outside dark form.
        /// </summary>
        private GenericSkill.SkillOverride bombPool;
        /// <summary>
        /// When the dark blast override was installed, used to recharge the base special by the
        /// time spent in dark form.
        /// </summary>
        private Run.FixedTimeStamp? darkBlastSince;
        internal Run.FixedTimeStamp SpinHop = Run.FixedTimeStamp.negativeInfinity;

        /// <summary>
        /// Reading the private override array; resolving it when the type is initialized means a
        /// missing field fails at once instead of on the first transform.
        /// </summary>
        private static readonly FieldInfo OverridesField = typeof(GenericSkill).GetField(
            "skillOverrides", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new MissingFieldException(typeof(GenericSkill).FullName, "skillOverrides");

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            skills = GetComponent<SkillLocator>();
            combat = GetComponent<JakWeaponCombat>();
        }

        /// <summary>
        /// Subscribed here and removed in OnDisable, so a disabled controller no longer reacts to
        /// loadout changes.
        /// </summary>
        private void OnEnable()
        {
            if (skills && skills.primary) skills.primary.onSkillChanged += SkillChanged;
            if (skills && skills.secondary) skills.secondary.onSkillChanged += SkillChanged;
        }

        /// <summary>
        /// The model is only looked up here, after the model locator has its transform; UpdateForm
        /// runs once right away so the form is correct before the first fixed update.
        /// </summary>
        private void Start()
        {
            var model = GetComponent<ModelLocator>().modelTransform;
            visuals = JakVisuals.Find(model);
            rig = model ? model.GetComponent<JakBoardRig>() : null;
            if (rig) rig.PhaseChanged += BoardPhaseChanged;
            combat = GetComponent<JakWeaponCombat>();
            UpdateForm();
            RestorePrimaryWeaponMode();
        }

        private void FixedUpdate() => UpdateForm();

        /// <summary>
        /// Mounting the board cancels any attack that has not yet committed.
        /// </summary>
        private void BoardPhaseChanged()
        {
            if (rig.Phase == JakBoardPhase.Riding && combat) combat.CancelUncommitted();
        }

        private void SkillChanged(GenericSkill slot)
        {
            if (!changingSkills && combat) combat.CancelUncommitted();
            if (!changingSkills) RestorePrimaryWeaponMode();
        }

        /// <summary>
        /// Selects the Arc Wielder visuals only when the primary slot's current skill is that def;
        /// any other skill, including DarkClaws, gets the Blaster mode.
        /// </summary>
        public void RestorePrimaryWeaponMode()
        {
            if (visuals && skills && skills.primary)
                visuals.SetWeaponMode(skills.primary.skillDef == JakContent.ArcWielder
                    ? JakWeaponMode.ArcWielder : JakWeaponMode.Blaster);
        }

        private void UpdateForm()
        {
            // Dark form needs a living body as well as the buff, so dying while transformed
            // reverts the skills.
            var active = body && body.healthComponent && body.healthComponent.alive
                && JakContent.DarkBuff && body.HasBuff(JakContent.DarkBuff);
            // With no change, charges spent from the bomb override are copied back to the base
            // secondary on every fixed update while transformed.
            if (active == transformed)
            {
                if (transformed) ReturnBombCharges();
                return;
            }
            // Uncommitted actions are cancelled before the slots are swapped.
            if (combat) combat.CancelUncommitted();
            transformed = active;
            changingSkills = true;
            if (transformed)
            {
                skills.primary.SetSkillOverride(this, JakContent.DarkClaws, GenericSkill.SkillOverridePriority.Contextual);
                var bomb = skills.secondary;
                bomb.SetSkillOverride(this, JakContent.DarkBomb, GenericSkill.SkillOverridePriority.Contextual);
                // The override pool starts from the base secondary's current stock and recharge
                // time, so charges carry into dark form and ReturnBombCharges copies them back
                // out.
                bombPool = FindPool(bomb, JakContent.DarkBomb);
                bombPool.stock = bomb.baseStock;
                bombPool.rechargeStopwatch = bomb.baseRechargeStopwatch;
                skills.special.SetSkillOverride(this, JakContent.DarkBlast, GenericSkill.SkillOverridePriority.Contextual);
                // Extra charges the special slot has on top of its base skill's own max are kept:
                // if the slot reports 3 and the base skill gives 1, the bonus is 2, and with
                // DarkBlast.GetMaxStock returning 1 the blast starts with 3.
                int unrelatedBonus = skills.special.GetBaseMaxStock() - skills.special.baseSkill.GetMaxStock(skills.special);
                FindPool(skills.special, JakContent.DarkBlast).stock = JakContent.DarkBlast.GetMaxStock(skills.special) + unrelatedBonus;
                darkBlastSince = Run.FixedTimeStamp.now;
            }
            else
            {
                // The exit sound only plays when leaving form alive, not on death.
                if (body.healthComponent && body.healthComponent.alive)
                    JakAudio.Play("dark-exit", gameObject, null, false, 0.8f, false, 0f, 1024f);
                ReturnBombCharges();
                RestoreSkills();
            }
            changingSkills = false;
            if (visuals) visuals.SetDark(transformed);
            RestorePrimaryWeaponMode();
            // Runs once more after changingSkills is cleared, so the base secondary already
            // matches the pool on the first transformed frame.
            if (transformed) ReturnBombCharges();
        }

        /// <summary>
        /// Searches the slot's private override array for the entry this controller installed for
        /// the given def at Contextual priority; it throws if SetSkillOverride did not create one.
        /// </summary>
        private GenericSkill.SkillOverride FindPool(GenericSkill slot, SkillDef definition)
        {
            foreach (GenericSkill.SkillOverride candidate in (GenericSkill.SkillOverride[])OverridesField.GetValue(slot))
                if (candidate.source == this && candidate.skillDef == definition
                    && candidate.priority == GenericSkill.SkillOverridePriority.Contextual) return candidate;
            throw new InvalidOperationException(definition.skillName + "'s native override pool was not installed.");
        }

        private void ReturnBombCharges()
        {
            if (bombPool == null || !skills || !skills.secondary) return;
            skills.secondary.baseStock = bombPool.stock;
            skills.secondary.baseRechargeStopwatch = bombPool.rechargeStopwatch;
        }

        /// <summary>
        /// The dark blast override is only removed if it was installed; the base special is then
        /// recharged by the seconds spent in dark form, so its cooldown keeps running while
        /// overridden.
        /// </summary>
        private void RestoreSkills()
        {
            if (!skills) return;
            if (skills.primary) skills.primary.UnsetSkillOverride(this, JakContent.DarkClaws, GenericSkill.SkillOverridePriority.Contextual);
            if (skills.secondary) skills.secondary.UnsetSkillOverride(this, JakContent.DarkBomb, GenericSkill.SkillOverridePriority.Contextual);
            bombPool = null;
            if (skills.special && darkBlastSince.HasValue)
            {
                skills.special.UnsetSkillOverride(this, JakContent.DarkBlast, GenericSkill.SkillOverridePriority.Contextual);
                skills.special.RechargeBaseSkill(darkBlastSince.Value.timeSince);
            }
            darkBlastSince = null;
        }

        /// <summary>
        /// Forces the normal form back immediately, with changingSkills raised so the restore does
        /// not fire the SkillChanged handling.
        /// </summary>
        private void OnDisable()
        {
            if (skills && skills.primary) skills.primary.onSkillChanged -= SkillChanged;
            if (skills && skills.secondary) skills.secondary.onSkillChanged -= SkillChanged;
            if (combat) combat.CancelUncommitted();
            changingSkills = true;
            ReturnBombCharges();
            RestoreSkills();
            changingSkills = false;
            transformed = false;
            if (visuals) visuals.SetDark(false);
            RestorePrimaryWeaponMode();
        }

        private void OnDestroy()
        {
            if (rig) rig.PhaseChanged -= BoardPhaseChanged;
        }
    }

    /// <summary>
    /// Fixed-rate simulation at 60 frames per second, 5 ticks per frame, that turns real elapsed
    /// time into whole frames and emits events from the given random source.
    /// </summary>
    public sealed class JakDarkAura
    {
        public const int TicksPerFrame = 5;
        /// <summary>
        /// At most this many frames are simulated per call; the rest only age the counters.
        /// </summary>
        public const int MaxCatchUpFrames = 15;
        private readonly System.Random random;
        /// <summary>
        /// Fractional frames carried over to the next call.
        /// </summary>
        private double remainder;
        /// <summary>
        /// Starts at -6 so the first frame (tick 5) is already 11 ticks past it and clears the
        /// 6-tick spacing.
        /// </summary>
        private long shockTick = -6L;
        public long AgeTicks { get; private set; }
        public int LightningCount { get; private set; }

        public JakDarkAura(System.Random random) { this.random = random ?? throw new ArgumentNullException(nameof(random)); }

        /// <summary>
        /// Throws on a NaN, infinite or negative delta and on a null emit; frame, if given, is
        /// called with the tick after each simulated frame.
        /// </summary>
        public void Advance(double deltaSeconds, float darkInterp, bool visible, int nodeCount, Action<JakDarkEvent> emit,
            Action<long> frame = null)
        {
            if (double.IsNaN(deltaSeconds) || double.IsInfinity(deltaSeconds) || deltaSeconds < 0d)
                throw new ArgumentOutOfRangeException(nameof(deltaSeconds));
            if (emit == null) throw new ArgumentNullException(nameof(emit));
            // A delta of 0.025 seconds adds 1.5 frames: 1 frame runs and 0.5 is kept; the 1e-6
            // lets a value such as 0.9999999 count as a whole frame.
            remainder += deltaSeconds * 60d;
            double elapsedFrames = Math.Floor(remainder + 1e-6);
            // Clamped because the epsilon can leave the remainder a hair below zero.
            remainder = Math.Max(0d, remainder - elapsedFrames);
            // A 0.5-second delta is 30 frames: 15 are simulated and 15 discarded.
            int logicalFrames = (int)Math.Min(elapsedFrames, MaxCatchUpFrames);
            long discardedFrames = checked((long)elapsedFrames) - logicalFrames;
            // The 15 discarded frames still add 75 ticks and lower the lightning count by up to
            // 15, so time and decay stay consistent after a hitch.
            AgeTicks = checked(AgeTicks + discardedFrames * TicksPerFrame);
            LightningCount -= (int)Math.Min(LightningCount, discardedFrames);
            for (int f = 0; f < logicalFrames; f++)
            {
                AgeTicks += TicksPerFrame;
                if (LightningCount > 0) LightningCount--;
                // Events only come when the dark blend is at least one half and the effect is
                // visible.
                if (darkInterp >= 0.5f && visible)
                {
                    emit(new JakDarkEvent(JakDarkEventKind.Sparkle, AgeTicks, RandomPointJoint(random, nodeCount)));
                    // A 25 percent roll only moves shockTick, blocking probes for the next 6
                    // ticks; otherwise a 10 percent roll emits a probe if the spacing allows,
                    // about 7.5 percent of frames overall.
                    if (random.NextDouble() < 0.25)
                    {
                        if (AgeTicks - shockTick >= 6L) shockTick = AgeTicks;
                    }
                    else if (random.NextDouble() < 0.1 && AgeTicks - shockTick >= 6L)
                    {
                        shockTick = AgeTicks;
                        emit(new JakDarkEvent(JakDarkEventKind.Probe, AgeTicks, ProbeJoint(random, nodeCount)));
                    }
                }
                frame?.Invoke(AgeTicks);
            }
        }

        /// <summary>
        /// Each bolt adds 2 and is refused once the count reaches 10; since the count falls by 1
        /// per frame, five quick bolts fill it and the next is refused until it drops below 10.
        /// </summary>
        public bool TrySpendVictimBolt()
        {
            if (LightningCount >= 10) return false;
            LightningCount += 2;
            return true;
        }

        /// <summary>
        /// Returns -1 when there are too few nodes, otherwise a joint from 3 up to nodeCount - 1.
        /// </summary>
        internal static int RandomPointJoint(System.Random random, int nodeCount)
            => nodeCount < 7 ? -1 : random.Next(3, nodeCount);

        internal static int BetweenJoint(System.Random random, int nodeCount)
            => nodeCount < 4 ? -1 : random.Next(3, nodeCount);

        /// <summary>
        /// Limited to the lower half of the joints: with 11 nodes it picks from 3 to 5.
        /// </summary>
        internal static int ProbeJoint(System.Random random, int nodeCount)
            => nodeCount < 7 ? -1 : random.Next(3, (nodeCount - 1) / 2 + 1);
    }

    /// <summary>
    /// One aura event; a joint of -1 means none was chosen, which matches what the joint helpers
    /// return when there are too few nodes.
    /// </summary>
    public readonly struct JakDarkEvent
    {
        public readonly JakDarkEventKind Kind;
        public readonly long Tick;
        public readonly int SourceJoint, TargetJoint;

        public JakDarkEvent(JakDarkEventKind kind, long tick, int sourceJoint = -1, int targetJoint = -1)
        { Kind = kind; Tick = tick; SourceJoint = sourceJoint; TargetJoint = targetJoint; }
    }
}
