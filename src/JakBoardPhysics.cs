/*
 * Engine-free math for a hover board's visual lift: a cushion that eases toward a height-dependent
 * target plus a damped shock spring kicked by the vertical speed lost on landing. Step takes the
 * previous immutable State and this frame's inputs and returns a new State, so callers must store
 * the returned value. Lift adds cushion and shock, floored at zero, and is zero when the phase is
 * Off. Dismounting ignores landings, eases the shock to zero and counts DismountAge until
 * GetOffFinished turns true.
 */
using System;

namespace JakSurvivor
{
    public static class JakBoardPhysics
    {
        /// <summary>
        /// Dismount length in seconds; GetOffFinished becomes true once DismountAge reaches it.
        /// </summary>
        public const float DismountSeconds = 0.3f;

        /// <summary>
        /// Bounce and BounceGain are set only on the frame the spring hits its lower stop hard
        /// enough.
        /// </summary>
        public readonly struct Spring
        {
            public readonly float Offset;
            public readonly float Velocity, BounceGain;
            public readonly bool Bounce;
            public Spring(float offset, float velocity, bool bounce = false, float bounceGain = 0)
            {
                Offset = offset; Velocity = velocity; Bounce = bounce; BounceGain = bounceGain;
            }
        }

        /// <summary>
        /// SecondsSinceLanding defaults to infinity, so the quick-jump window stays closed until a
        /// real landing.
        /// </summary>
        public readonly struct State
        {
            public readonly JakBoardPhase Phase;
            public readonly float Cushion;
            public readonly float Shock, ShockVelocity, VerticalSpeed;
            public readonly bool Grounded;
            public readonly float AirborneSeconds, SecondsSinceLanding;
            public readonly bool AirPose, LandingBounce;
            public readonly float LandingBounceGain;
            public readonly float DismountAge;
            public State(JakBoardPhase phase, float cushion = 0, float shock = 0,
                float shockVelocity = 0, bool grounded = false, float verticalSpeed = 0,
                float airborneSeconds = 0, float secondsSinceLanding = float.PositiveInfinity,
                bool airPose = false, bool landingBounce = false, float landingBounceGain = 0, float dismountAge = 0)
            {
                Phase = phase; Cushion = cushion; Shock = shock; ShockVelocity = shockVelocity;
                Grounded = grounded; VerticalSpeed = verticalSpeed;
                AirborneSeconds = airborneSeconds; SecondsSinceLanding = secondsSinceLanding;
                DismountAge = phase == JakBoardPhase.Dismounting ? dismountAge : 0;
                AirPose = airPose; LandingBounce = landingBounce; LandingBounceGain = landingBounceGain;
            }
            public float Lift => Phase == JakBoardPhase.Off ? 0 : Math.Max(0, Cushion + Shock);
            public bool GetOffFinished => Phase == JakBoardPhase.Dismounting && DismountAge >= DismountSeconds;
            public bool QuickJumpWindow => CanQuickJump(Phase, ShockVelocity, SecondsSinceLanding);
        }

        /// <summary>Applies one board render frame.</summary>
        public static State Step(State state, float seconds, JakBoardPhase phase, bool grounded,
            float height, float verticalSpeed, float horizontalSpeed = 0)
        {
            // Turning the board off discards every value, including the spring.
            if (phase == JakBoardPhase.Off) { return new State(phase); }
            // Entering from Off starts with the current grounded flag, so a body already standing
            // does not count as a fresh landing.
            if (state.Phase == JakBoardPhase.Off)
            {
                state = new State(phase, grounded: grounded, verticalSpeed: verticalSpeed);
            }

            float airborne = grounded ? 0 : state.AirborneSeconds + seconds;
            // Resets only on the frame grounded goes from false to true; otherwise it keeps
            // counting up.
            float landed = grounded && !state.Grounded ? 0 : state.SecondsSinceLanding + seconds;
            // The cushion moves at 2 units per second when riding on the ground and at 5
            // otherwise.
            float speed = phase == JakBoardPhase.Riding && grounded ? 2 : 5;
            float cushion = Seek(state.Cushion, CushionTarget(phase, grounded, height), speed * seconds);
            // On the ground the previous frame's vertical speed is taken as the speed before
            // impact, so a landing from -8 to 0 adds 0.5 × (-8 − 0) = -4 to the spring velocity;
            // in the air both speeds match and nothing is added.
            float preCollisionSpeed = grounded && seconds > 0 ? state.VerticalSpeed : verticalSpeed;
            Spring shock = phase == JakBoardPhase.Dismounting
                ? new Spring(Seek(state.Shock, 0, 5 * seconds), 0)
                : StepSpring(new Spring(state.Shock, state.ShockVelocity),
                    seconds, grounded, preCollisionSpeed, verticalSpeed, 0, horizontalSpeed);

            return new State(phase, cushion, shock.Offset, shock.Velocity, grounded, verticalSpeed,
                airborne, landed, phase == JakBoardPhase.Riding && UsesAirPose(grounded, airborne, height),
                shock.Bounce, shock.BounceGain,
                phase == JakBoardPhase.Dismounting ? state.DismountAge + seconds : 0);
        }

        /// <summary>Applies one render frame to the landing shock spring.</summary>
        public static Spring StepSpring(Spring state, float seconds, bool grounded,
            float preCollisionVerticalSpeed, float postCollisionVerticalSpeed, float gravity,
            float horizontalSpeed = 0)
        {
            // The velocity takes half the lost vertical speed, plus a spring pull of -10 × offset
            // (and half the gravity while grounded) over the frame.
            float velocity = state.Velocity
                + .5f * (preCollisionVerticalSpeed - postCollisionVerticalSpeed)
                + (-10 * state.Offset + (grounded ? .5f * gravity : 0)) * seconds;
            // The offset integrates only while grounded; in the air it only decays through
            // friction.
            float offset = state.Offset + (grounded ? velocity * seconds : 0);

            // Per-frame decay is 0.99 at rest, falling linearly to 0.98 at horizontal speed 7 or
            // more (0.985 at 3.5); raising it to 60 × seconds makes the decay per second
            // independent of frame rate.
            float friction = .99f + (1 - .99f) * -1 * Clamp(horizontalSpeed / 7, 0, 1);
            offset *= MathF.Pow(friction, 60 * seconds);

            bool bounce = false;
            float gain = 0;
            if (offset > 10)
            {
                offset = 10;
                velocity = 0;
            }
            else if (offset < -.75f)
            {
                bounce = velocity < -3;
                if (bounce) { gain = BounceGain(velocity); }
                offset = -.75f;
                velocity = 0;
            }

            return new Spring(offset, velocity, bounce, gain);
        }

        /// <summary>
        /// Riding on the ground aims for 1; in the air the target falls linearly to 0 at height 3
        /// (height 1.5 gives 0.5, an infinite height gives 0); every other phase aims for 0.
        /// </summary>
        public static float CushionTarget(JakBoardPhase phase, bool grounded, float height) =>
            phase == JakBoardPhase.Riding ? (grounded ? 1 : 1 - Clamp(height / 3, 0, 1)) : 0;

        /// <summary>
        /// The air pose needs more than 0.1 s airborne and more than 1 unit of clearance.
        /// </summary>
        public static bool UsesAirPose(bool grounded, float airborneSeconds, float height) =>
            !grounded && airborneSeconds >= .1f && height > 1;

        public static bool CanQuickJump(JakBoardPhase phase, float shockVelocity,
            float secondsSinceLanding) =>
            phase == JakBoardPhase.Riding && shockVelocity > 0 && secondsSinceLanding < .5f;

        /// <summary>
        /// The gain falls from 1 at velocity -10 or below to 0.3 at -3, so harder landings bounce
        /// louder.
        /// </summary>
        public static float BounceGain(float shockVelocity) =>
            1 + -.7f * Clamp((shockVelocity + 10) / 7, 0, 1);

        private static float Clamp(float value, float min, float max) =>
            MathF.Min(max, MathF.Max(min, value));

        /// <summary>
        /// Moves toward the target by at most the given distance without passing it.
        /// </summary>
        private static float Seek(float value, float target, float distance) =>
            value + Clamp(target - value, -distance, distance);
    }
}
