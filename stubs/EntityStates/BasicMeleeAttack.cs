// Stand-in for the host: the game's basic melee attack state (a swing that fires an overlap attack
// through a named hit box group while its hit window is open, with hit pause on a hit).
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public partial class BasicMeleeAttack : BaseState
    {
        public float baseDuration = 1f;
        public float damageCoefficient = 1f;
        public string hitBoxGroupName;
        public string mecanimHitboxActiveParameter;
        public GameObject hitEffectPrefab;
        public float procCoefficient = 1f;
        public float pushAwayForce;
        public Vector3 forceVector;
        public DamageTypeCombo damageType;
        public float hitPauseDuration;
        public bool scaleHitPauseDurationAndVelocityWithAttackSpeed;
        public GameObject swingEffectPrefab;
        public string swingEffectMuzzleString;
        public string beginSwingSoundString;

        /// <summary>When the model's controller has no hit-box parameter (the stand-in animator carries no
        /// clip curves), the hit box is open over this share of the swing instead.</summary>
        public float fallbackHitWindowStart = 0.25f, fallbackHitWindowEnd = 0.6f;

        protected float duration;
        protected Animator animator;
        protected OverlapAttack overlapAttack;
        protected bool authorityHitThisFixedUpdate;
        protected bool authorityInHitPause => hitPauseTimer > 0f;
        protected virtual bool allowExitFire => true;

        private float swingStopwatch;
        private float hitPauseTimer;
        private Vector3 storedVelocity;
        private bool swingEffectSpawned;
        private bool hasFired;
        private bool hasParameter;
        private readonly List<HurtBox> hitResults = new List<HurtBox>();

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / Mathf.Max(0.01f, attackSpeedStat);
            animator = GetModelAnimator();
            hasParameter = false;
            if (animator && !string.IsNullOrEmpty(mecanimHitboxActiveParameter))
                foreach (var parameter in animator.parameters)
                    if (parameter.name == mecanimHitboxActiveParameter) { hasParameter = true; break; }
            if (animator && hasParameter) animator.SetFloat(mecanimHitboxActiveParameter, 0f);
            overlapAttack = new OverlapAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                damage = damageCoefficient * damageStat,
                procCoefficient = procCoefficient,
                hitEffectPrefab = hitEffectPrefab,
                forceVector = forceVector,
                pushAwayForce = pushAwayForce,
                hitBoxGroup = FindHitBoxGroup(hitBoxGroupName),
                isCrit = RollCrit(),
                damageType = damageType,
            };
            if (!overlapAttack.hitBoxGroup) Debug.LogWarning("BasicMeleeAttack: no hit box group named " + hitBoxGroupName);
            PlayAnimation();
            if (!string.IsNullOrEmpty(beginSwingSoundString)) Util.PlaySound(beginSwingSoundString, gameObject);
            StartAimMode(2f, false);
        }

        /// <summary>Plays the swing; the attack's subclass picks the clip.</summary>
        protected virtual void PlayAnimation() { }

        private bool HitBoxActive()
        {
            if (hasParameter) return animator && animator.GetFloat(mecanimHitboxActiveParameter) > 0.5f;
            return swingStopwatch >= fallbackHitWindowStart * duration && swingStopwatch <= fallbackHitWindowEnd * duration;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            authorityHitThisFixedUpdate = false;
            if (hitPauseTimer > 0f)
            {
                hitPauseTimer -= GetDeltaTime();
                if (characterMotor) characterMotor.velocity = Vector3.zero;
                if (hitPauseTimer <= 0f) ExitHitPause();
                return;
            }
            swingStopwatch += GetDeltaTime();
            if (HitBoxActive())
            {
                if (!swingEffectSpawned) { swingEffectSpawned = true; BeginMeleeAttackEffect(); }
                if (isAuthority) AuthorityFireAttack();
            }
            if (isAuthority && swingStopwatch >= duration) outer.SetNextStateToMain();
        }

        protected virtual void BeginMeleeAttackEffect()
        {
            if (!swingEffectPrefab) return;
            var muzzle = FindModelChild(swingEffectMuzzleString);
            var at = muzzle ? muzzle : transform;
            EffectManager.SpawnEffect(swingEffectPrefab, new EffectData { origin = at.position, rotation = at.rotation }, false);
        }

        private void AuthorityFireAttack()
        {
            hasFired = true;
            hitResults.Clear();
            if (overlapAttack.Fire(hitResults))
            {
                authorityHitThisFixedUpdate = true;
                OnMeleeHitAuthority();
            }
        }

        /// <summary>A hit freezes the swing (motor and animation) for the hit pause.</summary>
        protected virtual void OnMeleeHitAuthority()
        {
            float pause = scaleHitPauseDurationAndVelocityWithAttackSpeed ? hitPauseDuration / Mathf.Max(0.01f, attackSpeedStat) : hitPauseDuration;
            if (pause <= 0f || hitPauseTimer > 0f) return;
            hitPauseTimer = pause;
            if (characterMotor) { storedVelocity = characterMotor.velocity; characterMotor.velocity = Vector3.zero; }
            if (animator) animator.speed = 0f;
        }

        private void ExitHitPause()
        {
            hitPauseTimer = 0f;
            if (characterMotor) characterMotor.velocity = storedVelocity;
            if (animator) animator.speed = 1f;
        }

        public override void OnExit()
        {
            if (hitPauseTimer > 0f) ExitHitPause();
            if (allowExitFire && isAuthority && !hasFired && overlapAttack != null && outer && !outer.destroying) AuthorityFireAttack();
            if (animator && hasParameter) animator.SetFloat(mecanimHitboxActiveParameter, 0f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
