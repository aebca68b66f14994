/*
 * Entity states for the character's weapon skills: a held arc weapon, a single blaster shot, a
 * dark blast that charges and then releases a projectile, and a three-phase bomb slam. The blast
 * and bomb move between phases by giving their state machine a fresh instance of themselves that
 * carries the sampled rate. The arc, blast and bomb states serialize their timing so that remote
 * copies resume at the same point. Transitions and the blaster, blast and bomb damage run on the
 * authority only, while every copy plays animation, audio and effects.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
namespace JakSurvivor.States
{
    public sealed class ArcWielder : BaseSkillState
    {
        private JakWeaponCombat combat; private EntityStateMachine bodyMachine; private JakVisuals visuals; private uint id; private float sampledRate; private bool accepted;
        public override void OnEnter()
        {
            base.OnEnter(); bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body"); combat = GetComponent<JakWeaponCombat>(); visuals = JakVisuals.Find(GetModelTransform());
            if (isAuthority) { id = combat.AllocateActionId(); sampledRate = JakWeaponRules.SampleRate(attackSpeedStat); }
            // Begin runs on every copy with the authority's serialized id and rate. When it
            // refuses, the state does nothing further, and only the authority leaves it.
            accepted = combat.Begin(JakWeaponCombat.Kind.Arc, id, sampledRate, fixedAge);
            if (!accepted) { if (isAuthority) outer.SetNextStateToMain(); return; }
            // A positive fixedAge here can only come from OnDeserialize, so a copy that enters
            // mid-action starts the loop clip instead of the start clip.
            if (visuals) { visuals.SetWeaponMode(JakWeaponMode.ArcWielder); if (fixedAge > 0f) JakAnimator.ArcLoop(visuals.Animator, sampledRate); else JakAnimator.ArcStart(visuals.Animator, sampledRate); }
            if (!JakAim.Shot(bodyMachine, GetAimRay()).Spinning) StartAimMode(2f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); if (!accepted) return;
            // The action stops as soon as weapons become unusable, the slot is missing or no
            // longer holds the arc skill, or the authority's key is released.
            if (!JakWeaponCombat.CanUseWeapons(characterBody) || !activatorSkillSlot || activatorSkillSlot.skillDef != JakContent.ArcWielder || (isAuthority && !IsKeyDownAuthority())) { combat.End(id); if (isAuthority) outer.SetNextStateToMain(); return; }
            if (!JakAim.Shot(bodyMachine, GetAimRay()).Spinning) StartAimMode(2f);
        }
        public override void OnExit()
        {
            // Ends the action, stops the weapon animation and restores the primary weapon mode,
            // whatever caused the exit.
            if (combat) combat.End(id); if (visuals) JakAnimator.StopWeaponAction(visuals.Animator);
            var controller = GetComponent<JakController>(); if (controller) controller.RestorePrimaryWeaponMode();
            base.OnExit();
        }
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(id); writer.Write(sampledRate); writer.Write(fixedAge); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); id = reader.ReadUInt32(); sampledRate = reader.ReadSingle(); fixedAge = reader.ReadSingle(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    public sealed class Blaster : BaseSkillState
    {
        private float duration; private EntityStateMachine bodyMachine;
        internal bool Spinning { get; private set; }
        internal Ray ShotRay { get; private set; }
        internal float ShotTime { get; private set; }
        public override void OnEnter()
        {
            base.OnEnter(); bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            // The duration divides the shot's interval by attack speed, so doubling attack speed
            // halves both the state's length and the animation time.
            var shot = JakAim.Shot(bodyMachine, GetAimRay()); Spinning = shot.Spinning; duration = shot.Interval(.3f) / attackSpeedStat; var ray = shot.Ray;
            ShotRay = ray; ShotTime = Time.fixedTime;
            if (!shot.Spinning) StartAimMode(GetAimRay(), 2f);
            PlayCrossfade("Gesture, Override", "FireBlaster", "Blaster.playbackRate", duration, duration / 8f);
            PlayAnimation("Gun", "FireBlaster", "Blaster.playbackRate", duration);
            JakAudio.Play("blaster", gameObject, "Play_commando_M1", gain: .8f);
            JakEffectPlayer.Spawn("muzzle", FindModelChild("MuzzleRight")).ShotDirection = ray.direction;
            AddRecoil(-.5f, -.8f, -.15f, .15f);
            // Animation, audio, the muzzle effect and recoil play on every copy. Only the
            // authority rolls the crit and fires the bullet.
            if (isAuthority) new BulletAttack { owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = ray.direction, damage = 2.4f * damageStat, damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary), procCoefficient = 1f, force = 120f, isCrit = RollCrit(), radius = .15f, maxDistance = 250f, falloffModel = BulletAttack.FalloffModel.None, smartCollision = true, tracerEffectPrefab = JakEffects.Get("tracer"), hitEffectPrefab = JakEffects.Get("hit"), hitCallback = Hit, muzzleName = "MuzzleRight" }.Fire();
        }
        /// <summary>
        /// Each hit sets the attack's hit effect to "hit" when a hurtbox was struck and to
        /// "terrain" otherwise, then defers to the default callback for damage.
        /// </summary>
        private static bool Hit(BulletAttack attack, ref BulletAttack.BulletHit hit) { attack.hitEffectPrefab = JakEffects.Get(hit.hitHurtBox ? "hit" : "terrain"); return BulletAttack.defaultHitCallback.Invoke(attack, ref hit); }
        public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain(); }
        /// <summary>
        /// A shot fired while not spinning can be interrupted by anything once the spin owns the
        /// gun, so the spin's volley takes over; any other shot keeps the gun for its interval.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => Spinning || !JakAim.SpinOwnsGun(bodyMachine) ? InterruptPriority.Skill : InterruptPriority.Any;
    }

    public sealed class DarkBlast : JakMain, ISkillState
    {
        /// <summary>
        /// These times are compared against fixedAge * Rate. At Rate 1 the release lasts about 1.33
        /// s, and at Rate 2 about 0.67 s.
        /// </summary>
        private const float Period = 1.3333308f, Launch = JakBlast.LaunchTime, Recovery = .7333319f;
        public GenericSkill activatorSkillSlot { get; set; }
        internal Phase CurrentPhase; internal float Rate;
        internal bool Launched { get; private set; }
        internal float Age => fixedAge;
        private JakEffectPlayer charge; private uint chargeLease; private JakAudio.Voice voice; private JakMain continuation; private bool recovering;
        private Run.FixedTimeStamp phaseBornAt;
        /// <summary>
        /// Requires a live body with the dark buff, and the activating slot must still be the
        /// special slot holding this skill. Losing any of these ends the state.
        /// </summary>
        private bool Valid => characterBody && healthComponent && healthComponent.alive && characterBody.HasBuff(JakContent.DarkBuff) && skillLocator && activatorSkillSlot &&
            activatorSkillSlot == skillLocator.special && activatorSkillSlot.skillDef == JakContent.DarkBlast;
        /// <summary>
        /// While this state runs, only the utility slot may start another skill, and only if the
        /// base rule also allows it.
        /// </summary>
        protected override bool CanExecuteSkill(GenericSkill slot) => slot == skillLocator.utility && base.CanExecuteSkill(slot);
        protected override bool BuffersBlast => false;
        /// <summary>
        /// Seeks the body-action layer to the position matching the current age, so a deserialized
        /// copy lines up with the authority. Example: Rate 1.5 and fixedAge 0.6 give 0.9, which is
        /// at least Recovery. BlastRecovery then plays from (0.6 − 0.733/1.5) × 1.5, about 0.167 s.
        /// </summary>
        private void SeekPose()
        {
            var animator = GetModelAnimator(); if (!animator) return;
            string state = CurrentPhase == Phase.Charge ? "BlastCharge" : recovering ? "BlastRecovery" : "BlastRelease";
            float localTime = recovering ? fixedAge - Recovery / Rate : fixedAge;
            animator.SetFloat("Blast.playbackRate", Rate); animator.PlayInFixedTime(state, animator.GetLayerIndex("BodyAction"), Mathf.Max(0f, localTime * Rate));
        }
        public override void OnEnter()
        {
            base.OnEnter();
            // Rate is sampled only when none was passed in. The release instance receives it from
            // the charge instance, so both phases share one rate.
            if (isAuthority) { if (Rate <= 0f) Rate = JakWeaponRules.SampleRate(attackSpeedStat); phaseBornAt = Run.FixedTimeStamp.now; }
            if (isAuthority) { var weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon"); if (weapon && weapon.state is DarkClaws) weapon.SetState(EntityStateCatalog.InstantiateState(ref weapon.mainStateType)); }
            PlayCrossfade("Gesture, Override", "Empty", .05f);
            SeekPose();
            if (CurrentPhase == Phase.Charge)
            {
                var hand = FindModelChild("HandR"); if (hand) { charge = JakEffectPlayer.Spawn("blast-charge", hand); chargeLease = charge.LeaseId; charge.Driven = true; }
                voice = JakAudio.Play("blast-charge", base.gameObject, null, true);
            }
            else if (fixedAge < .1f) JakAudio.Play("blast-swing", base.gameObject);
            StartAimMode(2f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); if (outer.HasPendingState()) return;
            StartAimMode(2f);
            if (!Valid) { StopCharge(); if (isAuthority) outer.SetNextStateToMain(); return; }
            if (characterDirection) characterDirection.forward = GetAimRay().direction;
            if (CurrentPhase == Phase.Charge)
            {
                // Releasing the special key on the authority hands off to a Release-phase instance
                // that carries the slot and Rate. It is kept in continuation so that OnExit can
                // pass on the jump.
                if (isAuthority && !inputBank.skill4.down) { continuation = new DarkBlast { activatorSkillSlot = activatorSkillSlot, CurrentPhase = Phase.Release, Rate = Rate }; outer.SetNextState(continuation); }
                return;
            }
            if (!recovering && fixedAge * Rate >= Recovery) { recovering = true; SeekPose(); }
            if (!isAuthority) return;
            // The launch happens at most once, because Launched is set before firing. The slot
            // must still hold a stock, and one is spent here.
            if (!Launched && JakBlast.CrossesLaunch(fixedAge, Rate))
            {
                if (!Valid || activatorSkillSlot.stock < 1) { outer.SetNextStateToMain(); return; }
                Launched = true;
                Ray ray = GetAimRay(); var hand = FindModelChild("HandR"); Vector3 origin = hand ? hand.position : characterBody.corePosition;
                // The projectile flies from the hand toward whatever the aim ray hits within 1000
                // units, or toward the point 1000 units along it. If that point coincides with the
                // hand, normalizing gives zero and the raw aim direction is used instead.
                Vector3 point = ray.GetPoint(1000f);
                if (Util.CharacterRaycast(gameObject, ray, out var hit, 1000f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore)) point = hit.point;
                Vector3 aim = (point - origin).normalized; if (aim.sqrMagnitude < .01f) aim = ray.direction;
                bool crit = RollCrit(); float damage = damageStat * 8f;
                activatorSkillSlot.DeductStock(1);
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = JakBlastProjectile.Prefab, position = origin, rotation = Util.QuaternionSafeLookRotation(aim), owner = gameObject, damage = damage, crit = crit, force = 0f, damageTypeOverride = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special) });
                characterBody.OnSkillActivated(activatorSkillSlot);
            }
            if (fixedAge * Rate >= Period) { continuation = new JakMain(); outer.SetNextState(continuation); }
        }
        private void StopCharge()
        {
            if (charge) charge.Release(chargeLease); charge = null; JakAudio.Stop(voice); voice = null;
        }
        public override void OnExit()
        {
            StopCharge();
            PlayCrossfade("BodyAction", "Empty", .08f);
            // Only the release and finish transitions that this state created receive the jump.
            // Exits to the main state by other paths leave continuation null.
            continuation?.ContinueJump(jump);
            base.OnExit();
        }
        /// <summary>
        /// PrioritySkill applies only in the release phase, before launch and before the scaled age
        /// reaches Launch. Otherwise the state uses Skill.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => CurrentPhase != Phase.Release || Launched || !(fixedAge * Rate < Launch) ? InterruptPriority.Skill : InterruptPriority.PrioritySkill;
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); SkillStateMethods.Serialize(this, skillLocator, writer); writer.Write((byte)CurrentPhase); writer.Write(Rate); Run.FixedTimeStamp.Serialize(writer, phaseBornAt); writer.Write(Launched); }
        /// <summary>
        /// fixedAge is rebuilt from the authority's phase timestamp, so this copy resumes at the
        /// same elapsed time. recovering is derived from that age so that SeekPose picks the same
        /// clip.
        /// </summary>
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); SkillStateMethods.Deserialize(this, skillLocator, reader); CurrentPhase = (Phase)reader.ReadByte(); Rate = reader.ReadSingle(); phaseBornAt = Run.FixedTimeStamp.Deserialize(reader); fixedAge = phaseBornAt.timeSinceClamped; Launched = reader.ReadBoolean(); recovering = CurrentPhase == Phase.Release && fixedAge * Rate >= Recovery; }
        public enum Phase : byte { Charge, Release }
    }

    public sealed class DarkBomb : BaseSkillState
    {
        internal enum Phase : byte { Windup, Falling, Landing }
        private const float Windup = .36666664f, Landing = .9f, SlamAcceleration = 120f;
        internal Phase CurrentPhase;
        internal float Rate;
        /// <summary>
        /// Position in the Bomb clip, in clip seconds. Windup runs from 0 to Windup, Falling holds
        /// at Windup, and Landing continues from Windup up to Landing. Example: Rate 1.2 at 0.3 s
        /// into Landing gives 0.367 + 0.36 = 0.727.
        /// </summary>
        internal float ClipTime => CurrentPhase == Phase.Falling ? Windup : Mathf.Min(CurrentPhase == Phase.Windup ? Windup : Landing, (CurrentPhase == Phase.Landing ? Windup : 0f) + phaseBornAt.timeSinceClamped * Rate);
        private Run.FixedTimeStamp phaseBornAt;
        private bool detonated, continuing;
        private Animator animator;
        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority) { if (Rate <= 0f) Rate = JakWeaponRules.SampleRate(attackSpeedStat); phaseBornAt = Run.FixedTimeStamp.now; }
            animator = GetModelAnimator();
            if (JakAnimator.HasWeaponAction(animator)) JakAnimator.StopWeaponAction(animator);
            PlayAnimation("FullBody, Override", "Bomb", "Bomb.playbackRate", .9f / Rate);
            if (animator)
            {
                // Seeks to ClipTime as a fraction of the clip's 0.9 length. In Falling the speed
                // is set to 0, so the last windup pose is held until landing.
                animator.Play("Bomb", animator.GetLayerIndex("FullBody, Override"), ClipTime / .9f);
                if (CurrentPhase == Phase.Falling) animator.SetFloat("Bomb.playbackRate", 0f);
            }
            if (CurrentPhase == Phase.Windup && phaseBornAt.timeSinceClamped < .1f) JakAudio.Play("bomb-charge", base.gameObject, "Play_imp_overlord_attack1_throw");
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); if (!isAuthority || outer.HasPendingState()) return;
            // Any ground the motor finds counts as grounded, in addition to the state's grounded
            // flag.
            bool grounded = isGrounded || characterMotor && characterMotor.Motor.GroundingStatus.FoundAnyGround;
            if (CurrentPhase == Phase.Windup && ClipTime >= Windup) Continue(grounded ? Phase.Landing : Phase.Falling);
            else if (CurrentPhase == Phase.Falling && grounded) Continue(Phase.Landing);
            if (characterMotor)
            {
                Vector3 velocity = characterMotor.velocity;
                // While airborne and before detonation, horizontal speed keeps 0.98 of itself per
                // 1/60 s, about 30% after one second. When grounded or after detonation it is
                // zeroed. Falling also adds 120 units/s² downward.
                float retain = grounded || detonated ? 0f : Mathf.Pow(.98f, GetDeltaTime() * 60f);
                velocity.x *= retain; velocity.z *= retain; if (CurrentPhase == Phase.Falling) velocity.y -= SlamAcceleration * GetDeltaTime();
                characterMotor.velocity = velocity;
            }
            // Detonation comes at clip time 0.45, about 0.083 clip seconds into Landing.
            if (!detonated && CurrentPhase == Phase.Landing && ClipTime >= .45f) Detonate();
            if (ClipTime >= Landing) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            if (animator && CurrentPhase == Phase.Falling) animator.SetFloat("Bomb.playbackRate", Rate);
            // An interrupted bomb still detonates on exit, unless it is moving to its next phase,
            // has already gone off, or the body is dead or being destroyed.
            if (isAuthority && !continuing && !detonated && !outer.destroying && healthComponent && healthComponent.alive) Detonate();
            base.OnExit();
        }
        private void Continue(Phase phase)
        {
            continuing = true;
            outer.SetNextState(new DarkBomb { CurrentPhase = phase, Rate = Rate });
        }
        private void Detonate()
        {
            detonated = true; Vector3 point = characterBody.corePosition;
            EffectManager.SpawnEffect(JakEffects.Get("bomb"), new EffectData { origin = point, scale = 14f }, true);
            new BlastAttack { attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(), position = point, radius = 14f, baseDamage = 8f * damageStat, baseForce = 1400f, procCoefficient = 1f, crit = RollCrit(), damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.Secondary), falloffModel = BlastAttack.FalloffModel.None, losType = BlastAttack.LoSType.NearestHit, attackerFiltering = AttackerFiltering.NeverHitSelf }.Fire();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        /// <summary>
        /// fixedAge is not rebuilt on deserialization. ClipTime reads phaseBornAt directly, so
        /// remote copies still seek the same clip position.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write((byte)CurrentPhase); writer.Write(Rate); Run.FixedTimeStamp.Serialize(writer, phaseBornAt); writer.Write(detonated); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); CurrentPhase = (Phase)reader.ReadByte(); Rate = reader.ReadSingle(); phaseBornAt = Run.FixedTimeStamp.Deserialize(reader); detonated = reader.ReadBoolean(); }
    }
}
