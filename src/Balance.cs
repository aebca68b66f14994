namespace JakSurvivor
{
    /// <summary>Tuning of Dark Jak's claw combo.</summary>
    internal static class Balance
    {
        internal readonly struct ClawStep
        {
            /// <summary>Base seconds of the swing, before attack speed.</summary>
            internal readonly float Duration;
            /// <summary>Damage coefficient of the swing.</summary>
            internal readonly float Damage;
            internal readonly bool Finisher;
            /// <summary>Fraction of the duration before which the swing can't be interrupted by skills.</summary>
            internal readonly float HitEnd;

            internal ClawStep(float duration, float damage, bool finisher, float hitEnd)
            { Duration = duration; Damage = damage; Finisher = finisher; HitEnd = hitEnd; }
        }

        /// <summary>The three steps in order; the last is the finisher.</summary>
        internal static readonly ClawStep[] ClawCombo =
        {
            new ClawStep(0.5f, 3f, false, 0.5f),
            new ClawStep(0.5f, 3f, false, 0.5f),
            new ClawStep(0.75f, 6f, true, 0.55f)
        };
    }
}
