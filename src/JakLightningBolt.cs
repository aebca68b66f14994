/*
 * Simulates a jittering lightning bolt along a path of up to 12 points, in integer ticks that
 * TickClock derives at 300 per second. Setup copies the path; each Update takes the current and
 * previous tick, runs fades, regenerates span offsets in Desired by random midpoint displacement
 * at random intervals, and eases Current toward them. Emit then lays Current along Starts and
 * writes two crossed ribbons into caller-supplied vertex arrays. Offsets live in a span-local
 * frame, x and y as sideways jitter and z as span index plus fraction, and only become world
 * lengths at emit time.
 */
using System;

namespace JakSurvivor
{
    // The SCPS1 lightning-bolt.c state machine, independent from rendering.
    internal sealed class JakLightningBolt
    {
        /// <summary>
        /// Broad bolts are 2 wide, regenerate every 10 to 20 ticks and travel in 25; narrow ones
        /// are 0.3 to 0.5 wide, regenerate every 50 to 75 ticks, travel in 150 and have more inner
        /// points per span.
        /// </summary>
        internal readonly struct Appearance
        {
            internal readonly float WidthMin, WidthMax, Offset;
            internal readonly int RegenerateMin, RegenerateMax, TravelTicks, InnerPoints, Points;
            internal Appearance(bool broad)
            {
                WidthMin = broad ? 2f : 0.3f;
                WidthMax = broad ? 2f : 0.5f;
                RegenerateMin = broad ? 10 : 50;
                RegenerateMax = broad ? 20 : 75;
                TravelTicks = broad ? 25 : 150;
                InnerPoints = broad ? 3 : 4;
                Points = broad ? 5 : 6;
                Offset = broad ? 1f : 2f;
            }
        }

        /// <summary>
        /// The upper bound (or lower, if reversed) is bumped by one so truncating a float from the
        /// half-open range reaches every integer inclusively: 10..20 becomes [10, 21) and casts to
        /// 10 through 20. Negative values are lowered by one because the cast truncates toward
        /// zero.
        /// </summary>
        internal static int IntRange(System.Random random, int min, int max)
        {
            if (min < max) max++; else min++;
            var value = FloatRange(random, min, max);
            if (value < 0f) value--;
            return (int)value;
        }
        /// <summary>
        /// Next() stays below int.MaxValue, so dropping 8 bits leaves at most 8388607 and the
        /// result lies in [0, 1) in steps of 2^-23.
        /// </summary>
        internal static float UnitRandom(System.Random random) => (random.Next() >> 8) * (1f / 8388608f);
        internal static float FloatRange(System.Random random, float min, float max) => min + (max - min) * UnitRandom(random);

        internal int FadeMode { get; private set; }
        internal float FadeScalar { get; private set; } = 1f;
        /// <summary>
        /// Setup needs paths of at most 12 points, since Array.Copy throws past this length.
        /// </summary>
        internal readonly JakArcRope.V[] Starts = new JakArcRope.V[12];
        internal readonly JakArcRope.V[] Current;
        internal readonly JakArcRope.V[] Desired;
        /// <summary>
        /// Per-span bits: bit 0 means the span has been generated at least once, bit 1 means it
        /// regenerates during this Update.
        /// </summary>
        internal readonly byte[] Flags = new byte[12];
        internal readonly Appearance Style;
        internal float RepeatDistance { get; private set; } = 64f;
        internal float Width { get; }
        internal float UVShift { get; private set; }
        internal int Capacity => 24 * Style.Points;
        // Test-visible count of Update calls.
        internal int UpdateCount { get; private set; }

        private readonly System.Random random;
        private int activeSpans, lastGenerate, generateInterval, fadeStart;
        /// <summary>
        /// About 0.354; each recursion level of Midpoint multiplies the jitter by this.
        /// </summary>
        internal static readonly float Reduction = 0.4f * (float)Math.Log(9d) / (float)Math.Log(12d);

        /// <summary>
        /// Floors accumulated seconds into ticks at 300 per second: Reset(0.5) gives 150, then
        /// Advance(0.1) gives Now 180 with Previous 150.
        /// </summary>
        internal sealed class TickClock
        {
            internal int Now { get; private set; }
            internal int Previous { get; private set; }
            private double time;
            internal void Reset(float initial) { time = initial; Now = Previous = (int)System.Math.Floor(time * 300d); }
            internal void Advance(float delta) { Previous = Now; time += delta; Now = (int)System.Math.Floor(time * 300d); }
        }

        internal JakLightningBolt(System.Random random, bool broad)
        {
            this.random = random;
            Style = new Appearance(broad);
            // Room for eleven spans of points plus one slot for the final endpoint.
            Current = new JakArcRope.V[Style.Points * 11 + 1];
            Desired = new JakArcRope.V[Current.Length];
            // Width and UV phase are rolled once per bolt; only the regeneration interval is
            // re-rolled later.
            generateInterval = IntRange(random, Style.RegenerateMin, Style.RegenerateMax);
            Width = FloatRange(random, Style.WidthMin, Style.WidthMax);
            UVShift = UnitRandom(random);
        }

        internal void Setup(JakArcRope.ArcPath path)
        {
            // One span fewer than the point count, capped at 11; a single-point path leaves none,
            // and Emit then draws nothing.
            activeSpans = Math.Min(11, path.Count - 1);
            RepeatDistance = path.RepeatDistance;
            Array.Copy(path.Points, Starts, path.Count);
        }

        // Endpoints keep their span index in z.
        private void Endpoint(int index, int span)
        {
            // Sideways jitter in [-0.5, 0.5); Current's z is set too so its endpoint sits on the
            // span boundary before easing.
            Desired[index] = new JakArcRope.V(UnitRandom(random) - 0.5f, UnitRandom(random) - 0.5f, span);
            Current[index].z = span;
        }

        internal void Fade(int mode, int tick)
        {
            // Repeating the current mode is ignored, so an in-progress fade keeps its start tick.
            if (FadeMode == mode) return;
            // Mode 0 shows fully, mode 2 starts fading out from full and mode 1 fades in from
            // zero; mode 3 hides the bolt and clears every generated bit, so all spans regenerate
            // when it shows again.
            if (mode == 0 || mode == 2) { FadeScalar = 1f; fadeStart = tick; }
            if (mode == 1) { FadeScalar = 0f; fadeStart = tick; }
            if (mode == 3)
                for (var i = 0; i < 12; i++) Flags[i] &= 0xFE;
            FadeMode = mode;
        }

        // Recursive midpoint displacement, shrinking by Reduction at each level.
        internal void Midpoint(int first, int last, float scale)
        {
            // Works on indices: a span of size 5 recursing over (0, 5) fills 2, then 1, then 3 and
            // 4.
            if (last - first <= 1) return;
            var middle = (first + last) / 2;
            // z is averaged, not jittered, so inner points keep z between the two endpoints' span
            // indices.
            Desired[middle] = new JakArcRope.V(
                (Desired[first].x + Desired[last].x) * 0.5f + scale * (UnitRandom(random) - 0.5f),
                (Desired[first].y + Desired[last].y) * 0.5f + scale * (UnitRandom(random) - 0.5f),
                (Desired[first].z + Desired[last].z) * 0.5f);
            Midpoint(first, middle, scale * Reduction);
            Midpoint(middle, last, scale * Reduction);
        }

        // SCPS travel interpolation is independent of the 300/sec emitter rate.
        internal static float Interpolation(int previous, int now, int generated, int travel)
        {
            float Clamp(int value) => JakArcRope.Clamp((float)(value - generated) / travel);
            var before = Clamp(previous);
            var after = Clamp(now);
            // Returns the share of the remaining gap to close this step, so repeated lerps track a
            // linear path however ticks are grouped: generated 0, travel 150, previous 75 and now
            // 90 give before 0.5, after 0.6 and a result of 0.2. Once the window has passed it
            // returns 0.
            return !(before < 1f) ? 0f : (after - before) / (1f - before);
        }

        // Fades, regenerates marked spans once the interval elapses, eases Current toward Desired
        // and scrolls the UV shift.
        internal void Update(int tick, int previous)
        {
            UpdateCount++;
            // Fading out over 90 ticks switches to mode 3 at zero; fading in switches to mode 0 at
            // full.
            if (FadeMode == 2)
            { FadeScalar = 1f - JakArcRope.Clamp((tick - fadeStart) / 90f); if (FadeScalar <= 0f) Fade(3, tick); }
            else if (FadeMode == 1)
            { FadeScalar = JakArcRope.Clamp((tick - fadeStart) / 90f); if (FadeScalar >= 1f) Fade(0, tick); }
            if (FadeMode == 3) return;
            if (FadeMode == 0) FadeScalar = 1f;

            // Spans past the active count lose their generated bit so they regenerate if a later
            // Setup activates them.
            for (var span = activeSpans; span < 12; span++) Flags[span] &= 0xFE;
            var mark = tick - lastGenerate >= generateInterval;
            var size = Style.InnerPoints + 1;
            for (var span = 0; span < activeSpans; span++)
            {
                // A span regenerates when the interval has elapsed or it has never been generated.
                Flags[span] = (byte)(mark || (Flags[span] & 1) == 0 ? Flags[span] | 2 : Flags[span] & 0xFD);
                // Current snaps to the old targets before new ones are drawn, so easing starts
                // from where the previous cycle aimed.
                if ((Flags[span] & 2) != 0) { var start = span * size; Array.Copy(Desired, start, Current, start, size); Endpoint(start, span); }
            }
            if (mark)
            {
                // The path's final endpoint only changes on interval ticks and jumps there at once
                // instead of easing.
                Endpoint(activeSpans * size, activeSpans);
                Current[activeSpans * size] = Desired[activeSpans * size];
                lastGenerate = tick;
                generateInterval = IntRange(random, Style.RegenerateMin, Style.RegenerateMax);
            }
            for (var span = 0; span < activeSpans; span++)
                if ((Flags[span] & 2) != 0) Midpoint(span * size, (span + 1) * size, 1f);
            var a = Interpolation(previous, tick, lastGenerate, Style.TravelTicks);
            // Easing stops once the previous tick is past the travel window.
            if (previous - lastGenerate < Style.TravelTicks)
                for (var i = 0; i <= activeSpans * size; i++)
                {
                    Current[i].x += (Desired[i].x - Current[i].x) * a;
                    Current[i].y += (Desired[i].y - Current[i].y) * a;
                    // z is copied rather than eased, so each point's span index stays exact.
                    Current[i].z = Desired[i].z;
                }
            // Every active span now counts as generated, so only interval ticks regenerate them
            // from here on.
            for (var span = 0; span < activeSpans; span++) Flags[span] |= 1;
            // Scrolls by 1 per 150 ticks and wraps into (0, 1]: 0.1 minus 30 ticks' 0.2 gives
            // -0.1, which wraps to 0.9.
            UVShift += (tick - previous) / -150f;
            UVShift -= (int)UVShift;
            if (UVShift <= 0f) UVShift += 1f;
        }

        internal struct Vertex { internal JakArcRope.V Position; internal float U, V; internal byte Alpha; internal float Distance;
            internal Vertex(JakArcRope.V p, float u, float v, byte a, float d) { Position = p; U = u; V = v; Alpha = a; Distance = d; } }

        /// <summary>
        /// Maps a point in the span's (right, up, forward) frame to a world offset.
        /// </summary>
        private static JakArcRope.V Transform(JakArcRope.V p, JakArcRope.V right, JakArcRope.V up, JakArcRope.V forward) =>
            right * p.x + up * p.y + forward * p.z;

        // Active spans are emitted along Starts, offset by Current.
        internal void Emit(JakArcRope.V cameraUp, Vertex[] strip1, Vertex[] strip2, out int count1, out int count2)
        {
            count1 = count2 = 0;
            if (FadeMode == 3 || activeSpans == 0) return;
            float distance = 0f;
            var previousV = 0f;
            var size = Style.InnerPoints + 1;
            var previousTangent = new JakArcRope.V();
            for (var span = 0; span < activeSpans; span++)
            {
                var delta = Starts[span + 1] - Starts[span];
                var forward = delta.Unit;
                var length = delta.Length;
                // The frame reference switches to the x axis when the segment is nearly vertical,
                // where the y axis would be almost parallel to it.
                JakArcRope.V.Frame(forward, forward.x * forward.x + forward.z * forward.z < 0.01f ? new JakArcRope.V(1, 0, 0) : new JakArcRope.V(0, 1, 0), out var right, out var up);
                var start = span * size;
                for (var p = 0; p < size; p++)
                {
                    // Only the bolt's very first point is unjittered, pinning it to Starts[0].
                    var scale = p == 0 && span == 0 ? 0f : Style.Offset;
                    // The fractional part of z times the segment length places the point along the
                    // span.
                    var point = Current[start + p]; point.x *= scale; point.y *= scale; point.z = (point.z - span) * length;
                    // A span's first point takes a forward difference, later points a backward
                    // one.
                    var index = p == 0 ? start : start + p - 1;
                    var next = p == 0 ? start + 1 : start + p;
                    var tangent = Current[next] - Current[index]; tangent.x *= scale; tangent.y *= scale; tangent.z *= length;
                    tangent = Transform(tangent, right, up, forward);
                    // Distance adds the point's full offset length, sideways part included, and
                    // drives alpha and texture coordinate.
                    Pair(Starts[span] + Transform(point, right, up, forward), distance + point.Length, tangent, cameraUp, strip1, strip2, ref count1, ref count2, ref previousV);
                    previousTangent = tangent;
                }
                distance += length;
            }
            var final = (Starts[activeSpans] - Starts[activeSpans - 1]).Unit;
            JakArcRope.V.Frame(final, final.x * final.x + final.z * final.z < 0.01f ? new JakArcRope.V(1, 0, 0) : new JakArcRope.V(0, 1, 0), out var right2, out var up2);
            // The final endpoint drops its sideways offset, so the bolt ends exactly on the last
            // path point, and it reuses the last tangent.
            var endPoint = Current[activeSpans * size]; endPoint.x = endPoint.y = 0; endPoint.z -= activeSpans;
            Pair(Starts[activeSpans] + Transform(endPoint, right2, up2, final), distance, previousTangent, cameraUp, strip1, strip2, ref count1, ref count2, ref previousV);
        }

        internal byte Alpha(float distance)
        {
            // Falls linearly from 128 at the start to 0 at RepeatDistance, scaled by fade:
            // distance 32 over 64 at full fade gives 64.
            return (byte)(int)(128f * (1f - JakArcRope.Clamp(distance / RepeatDistance)) * FadeScalar);
        }

        private void Pair(JakArcRope.V position, float distance, JakArcRope.V tangent, JakArcRope.V cameraUp, Vertex[] one, Vertex[] two, ref int n1, ref int n2, ref float previousV)
        {
            // Two ribbons at right angles, one spread along right and one along up, both
            // perpendicular to the tangent.
            JakArcRope.V.Frame(tangent.Unit, cameraUp, out var right, out var up);
            var horizontalLeft = position + right * (Width / 2f); var horizontalRight = position - right * (Width / 2f);
            var verticalLeft = position + up * (Width / 2f); var verticalRight = position - up * (Width / 2f);
            // The texture coordinate repeats every 42 distance units, phase-shifted by UVShift.
            var v = distance / 7f % 6f + UVShift;
            var alpha = Alpha(distance);
            // When v wraps, the strip is cut where the unwrapped coordinate reaches 6 + UVShift:
            // two vertices close the old tile at v 6 and two at the same spots open the next at v
            // 0. This needs two earlier vertices in each strip.
            if (v < previousV && n1 >= 2 && n2 >= 2)
            {
                // Unwrapped, the new v is v + 6; t is where 6 + UVShift falls between previousV
                // and that.
                var t = (6f + UVShift - previousV) / (6f + v - previousV);
                var a = JakArcRope.V.Lerp(one[n1 - 2].Position, horizontalLeft, t); var b = JakArcRope.V.Lerp(one[n1 - 1].Position, horizontalRight, t);
                var c = JakArcRope.V.Lerp(two[n2 - 2].Position, verticalLeft, t); var d = JakArcRope.V.Lerp(two[n2 - 1].Position, verticalRight, t);
                var dist = one[n1 - 1].Distance + (distance - one[n1 - 1].Distance) * t;
                Add(one, ref n1, a, 0, 6, alpha, dist); Add(one, ref n1, b, 1, 6, alpha, dist); Add(one, ref n1, a, 0, 0, alpha, dist); Add(one, ref n1, b, 1, 0, alpha, dist);
                Add(two, ref n2, c, 1, 6, alpha, dist); Add(two, ref n2, d, 0, 6, alpha, dist); Add(two, ref n2, c, 1, 0, alpha, dist); Add(two, ref n2, d, 0, 0, alpha, dist);
            }
            Add(one, ref n1, horizontalLeft, 0, v, alpha, distance); Add(one, ref n1, horizontalRight, 1, v, alpha, distance);
            Add(two, ref n2, verticalLeft, 1, v, alpha, distance); Add(two, ref n2, verticalRight, 0, v, alpha, distance);
            previousV = v;
        }

        // Strips never grow past Capacity or their own length.
        private void Add(Vertex[] strip, ref int count, JakArcRope.V p, float u, float v, byte alpha, float distance)
        {
            if (count < Math.Min(Capacity, strip.Length))
                strip[count++] = new Vertex(p, u, v, alpha, distance);
        }

    }
}
