/*
 * Simulates one jagged beam between two moving endpoints, stepped in ticks and free of Unity
 * types. Restart loads a spec and sets the ends. Each Advance copies the current ends into Target,
 * periodically regenerates Target's interior by recursive midpoint displacement, and eases Line
 * toward it. Mode moves from Initial to Updating on the first step, then to Fading, or straight to
 * Dead, once Age reaches Duration. While Fading, the colors blend toward the spec's fade color.
 */
using System;

namespace JakSurvivor
{
    // Connected-shock kinematics. No Unity types.
    internal sealed class JakShockSimulation
    {
        internal struct V
        {
            internal float X;
            internal float Y;
            internal float Z;

            internal V(float x, float y, float z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public static V operator +(V a, V b)
            { return new V(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }

            public static V operator -(V a, V b)
            { return new V(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }

            public static V operator *(V a, float b)
            { return new V(a.X * b, a.Y * b, a.Z * b); }

            internal float Length
            { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
        }

        internal struct Rgba
        {
            internal byte R;
            internal byte G;
            internal byte B;
            internal byte A;

            internal Rgba(byte r, byte g, byte b, byte a)
            {
                R = r;
                G = g;
                B = b;
                A = a;
            }

            internal static Rgba Of(int[] c)
            { return new Rgba((byte)c[0], (byte)c[1], (byte)c[2], (byte)c[3]); }

            /// <summary>
            /// Byte casts truncate, so lerping 0 to 255 at t 0.5 gives 127.
            /// </summary>
            internal static Rgba Lerp(Rgba a, Rgba b, float t)
            {
                return new Rgba(
                    (byte)(a.R + (b.R - a.R) * t),
                    (byte)(a.G + (b.G - a.G) * t),
                    (byte)(a.B + (b.B - a.B) * t),
                    (byte)(a.A + (b.A - a.A) * t));
            }
        }

        /// <summary>
        /// Number of beam slots a bank holds.
        /// </summary>
        internal const int OwnerLimit = 64;

        private const int Dead = 0;
        private const int Initial = 1;
        private const int Updating = 2;
        private const int Fading = 3;
        internal JakShockSpec Spec
        {
            get;
            private set;
        }

        /// <summary>
        /// Fixed at 32 entries, so specs may have at most 32 points; Target holds the regenerated
        /// shape and Line the drawn shape easing toward it.
        /// </summary>
        internal readonly V[] Line = new V[32];
        internal readonly V[] Target = new V[32];
        private readonly Random random;
        private readonly Func<double> draw;
        private Rgba start;
        private Rgba end;
        private Rgba fadeTo;
        /// <summary>
        /// Counts Callback calls since Restart; only the second one acts.
        /// </summary>
        private int callbacks;

        internal int Points
        {
            get;
            private set;
        }

        internal int Duration
        {
            get;
            private set;
        }

        internal int Mode
        {
            get;
            private set;
        }

        internal float Age
        {
            get;
            private set;
        }

        /// <summary>
        /// While updating, ticks left until the next regeneration, counting down; while fading,
        /// ticks spent fading, counting up.
        /// </summary>
        internal float Counter
        {
            get;
            private set;
        }

        internal float BoxSize
        {
            get;
            private set;
        }

        internal Rgba StartColor
        {
            get;
            private set;
        }

        internal Rgba EndColor
        {
            get;
            private set;
        }

        internal bool Alive
        { get { return Mode != Dead; } }

        internal bool Drawn
        { get { return Mode == Updating || Mode == Fading; } }

        internal JakShockSimulation(JakShockSpec spec, Random random, V start, V end)
        {
            this.random = random;
            draw = random.NextDouble;
            Restart(spec, start, end);
        }

        /// <summary>
        /// Sets only Target's two ends; the interior and Line are filled on the first Update.
        /// Duration truncates: a base of 100, a range of 40 and a draw of 0.5 give 120 ticks.
        /// </summary>
        internal void Restart(JakShockSpec spec, V from, V to)
        {
            Spec = spec;
            Points = spec.numPoints;
            Duration = (int)(spec.duration + random.NextDouble() * spec.durationRand);
            BoxSize = spec.boxSize;
            start = Rgba.Of(spec.startColor);
            end = Rgba.Of(spec.endColor);
            fadeTo = Rgba.Of(spec.fadeToColor);
            StartColor = start;
            EndColor = end;
            Mode = Initial;
            Age = 0f;
            Counter = 0f;
            callbacks = 0;
            Target[0] = from;
            Target[Points - 1] = to;
        }

        /// <summary>
        /// Point 0 gets StartColor and the last point EndColor, with a linear blend between them.
        /// </summary>
        internal Rgba ColorAt(int point)
        { return Rgba.Lerp(StartColor, EndColor, point * (1f / (Points - 1))); }

        internal static bool AcceptProbe(bool hit, float distance, float range)
        { return hit && distance > 2f && distance <= range; }

        /// <summary>
        /// Returns the first free index; if there is none, the one with the greatest age, with ties
        /// keeping the lowest index.
        /// </summary>
        internal static int Slot(bool[] occupied, float[] ages)
        {
            int oldest = 0;
            for (int i = 0; i < occupied.Length; i++)
            {
                if (!occupied[i]) return i;
                if (ages[i] > ages[oldest]) oldest = i;
            }
            return oldest;
        }

        /// <summary>
        /// Sets the middle index to the ends' average plus a random offset in [-size/2, size/2) on
        /// each axis, then recurses on both halves with size times reduction. For indices 0 to 15
        /// the middle is 7, then 3 and 11, and so on until every interior index is set.
        /// </summary>
        internal static void Fractal(V[] points, int first, int last, float size, float reduction, Func<double> draw)
        {
            if (last - first <= 1) return;
            int middle = (first + last) / 2;
            points[middle] = (points[first] + points[last]) * 0.5f
                + new V((float)(draw() - 0.5) * size, (float)(draw() - 0.5) * size, (float)(draw() - 0.5) * size);
            Fractal(points, first, middle, size * reduction, reduction, draw);
            Fractal(points, middle, last, size * reduction, reduction, draw);
        }

        internal void Advance(float ticks, V from, V to)
        {
            // Zero or negative ticks change nothing, not even Age.
            if (Mode == Dead || ticks <= 0f)
                return;
            if (Mode != Fading)
            {
                // The step that reaches Duration still updates; the switch happens on the next
                // Advance.
                if (Age >= Duration)
                {
                    Mode = Spec.fadeTime > 0f ? Fading : Dead;
                    Counter = 0f;
                }
                else
                {
                    Callback();
                    Target[0] = from;
                    Target[Points - 1] = to;
                    Update(ticks);
                }
            }
            // Falls through, so fading starts in the same call that switched to it.
            if (Mode == Fading) Fade(ticks);
            Age += ticks;
        }

        /// <summary>
        /// On the second live step both colors become one random color: red and green equal at 64
        /// to 128, blue 128, alpha 32 to 64. Fade later blends from the spec colors saved in start
        /// and end, not from this color.
        /// </summary>
        private void Callback()
        {
            if (++callbacks != 2) return;
            byte value = (byte)random.Next(64, 129);
            var color = new Rgba(value, value, 128, (byte)random.Next(32, 65));
            EndColor = color;
            StartColor = color;
        }

        private void Update(float ticks)
        {
            int last = Points - 1;
            float speed = ticks * 0.2f;
            // A 30-unit beam with adjustDistance 10 gets three times boxSize; the scale is clamped
            // between 1 and 5.
            if (Spec.distanceScaling)
                BoxSize = Spec.boxSize * Math.Max(1f, Math.Min(5f,
                    (Target[0] - Target[last]).Length / Spec.adjustDistance));
            Counter = Math.Max(0f, Counter - speed);
            // The first update forces a regeneration and copies Target into Line, so the beam
            // appears fully shaped instead of easing in from zero.
            bool first = Mode == Initial;
            if (first)
            {
                Mode = Updating;
                Counter = 0f;
            }
            if (Counter <= 0f)
            {
                Fractal(Target, 0, last, BoxSize, Spec.reduction, draw);
                if (first) Array.Copy(Target, Line, Points);
                // Counter falls by 0.2 per tick, so a mergeCount of 10 regenerates every 50 ticks.
                Counter = Spec.mergeCount;
            }
            // Fraction of the remaining gap that Line closes this step; mergeFactor 0.5 at 5 ticks
            // moves each point halfway.
            float merge = Math.Max(0f, Math.Min(1f, Spec.mergeFactor * speed));
            for (int i = 0; i < Points; i++) Line[i] += (Target[i] - Line[i]) * merge;
        }

        /// <summary>
        /// The factor falls linearly from fadeStartFactor; with fadeTime 30 and factor 1, colors at
        /// Counter 15 sit halfway between the fade color and the spec colors. Mode turns Dead on
        /// the call after Counter reaches fadeTime.
        /// </summary>
        private void Fade(float ticks)
        {
            float duration = Spec.fadeTime;
            if (Counter >= duration)
            {
                Mode = Dead;
                return;
            }
            Counter += ticks;
            float factor = Math.Max(0f, Math.Min(1f, (1f - Counter / duration) * Spec.fadeStartFactor));
            StartColor = Rgba.Lerp(fadeTo, start, factor);
            EndColor = Rgba.Lerp(fadeTo, end, factor);
        }
    }
}
