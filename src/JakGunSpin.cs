/*
 * Ramps Speed toward MaximumSpeed while held and back to zero otherwise, accelerating faster than
 * it slows down. Spin integrates Speed × dt, truncated and wrapped into the signed 16-bit range.
 */
using System;

namespace JakSurvivor
{
        internal sealed class JakGunSpin
        {
                public const float MaximumSpeed = 218453.33f;
                public float Spin { get; private set; }
                public float Speed { get; private set; }
                public float Normalized => Speed / MaximumSpeed;

                public void Step(bool held, float dt)
                {
                        float target = held ? MaximumSpeed : 0;
                        float rate = (held ? 145635.56f : 109226.664f) * dt;
                        Speed = Speed < target ? Math.Min(target, Speed + rate) : Math.Max(target, Speed - rate);
                        Spin = (short)(int)(Spin + Speed * dt);
                }
        }
}
