using JakSurvivor.States;
using RoR2;
using UnityEngine;

namespace JakSurvivor
{
    /// <summary>A weapon's shot: along the aim, or along the spin's heading while the spin owns the gun.</summary>
    internal readonly struct JakShot
    {
        internal readonly Ray Ray;
        internal readonly bool Spinning;

        internal JakShot(Ray ray, bool spinning) { Ray = ray; Spinning = spinning; }

        /// <summary>The Blaster's time between shots: the spin's volley interval while spinning.</summary>
        internal float Interval(float baseSeconds) => Spinning ? JakSpin.VolleyInterval : baseSeconds;
    }

    internal static class JakAim
    {
        internal static JakShot Shot(EntityStateMachine bodyMachine, Ray aim) =>
            bodyMachine && bodyMachine.state is SpinAttack spin && spin.TryAim(aim, out Ray shot) ? new JakShot(shot, true) : new JakShot(aim, false);

        internal static bool SpinOwnsGun(EntityStateMachine bodyMachine) =>
            bodyMachine && bodyMachine.state is SpinAttack spin && spin.Timeline.OwnsGun(spin.Age);
    }
}
