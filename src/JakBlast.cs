/*
 * Holds the dark blast's timing constants and the plain math for its growth, ground following,
 * wall sliding, impact tests and stall checks, along with the component that draws it. Begin hands
 * JakBlastPresentation a projectile. Each LateUpdate then follows the shot, orbits two leased lobe
 * effects around it, eases three jagged bolt paths between the lobes and emits a ground-level
 * trail. A camera pre-cull hook turns those paths into crossed ribbon meshes. When the shot or a
 * lobe is lost, Retire ends the sound and effects, the bolts fade over style.fade seconds, and the
 * object destroys itself.
 */
using System;
using EntityStates;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace JakSurvivor;

internal static class JakBlast
{
    internal const float SampleSeconds = 0.066666536f;
    internal const float LaunchTime = 0.46666574f;
    internal const float ReleaseTime = 0.7333319f;
    internal const float RecoveryTime = 0.59999883f;
    internal const float Speed = 60f, Lifetime = 4f, InitialRadius = 2f, MaxRadius = 6f, Growth = 6f;
    internal const float TrailStep = 0.016666668f;

    /// <summary>
    /// Grows at Growth per second from 2 up to 6: age 0.5 gives 5, age past about 0.67 gives 6, and
    /// a negative age counts as 0.
    /// </summary>
    internal static float Radius(float age) { return Math.Min(MaxRadius, InitialRadius + Growth * Math.Max(0f, age)); }
    /// <summary>
    /// Moves a velocity component toward zero by 20 per second without crossing it: at dt 0.1, 5
    /// becomes 3, 1 becomes 0 and -5 becomes -3.
    /// </summary>
    internal static float Flatten(float velocity, float dt) { return Math.Sign(velocity) * Math.Max(0f, Math.Abs(velocity) - 20f * dt); }
    /// <summary>
    /// Upward step toward half a radius above the ground, capped at 10 per second and never
    /// downward: ground 0, radius 4, height 1 and dt 0.05 give min(1, 0.5) = 0.5.
    /// </summary>
    internal static float Lift(float height, float ground, float radius, float dt) { return Math.Min(Math.Max(0f, ground + radius * .5f - height), 10f * dt); }
    internal static float SegmentFraction(float px, float py, float pz, float dx, float dy, float dz)
    {
        float length = dx * dx + dy * dy + dz * dz;
        // Projects p onto d as a fraction clamped to 0..1; a near-zero segment returns 0 instead
        // of dividing.
        return length <= 1e-8f ? 0f : Math.Max(0f, Math.Min(1f, (px * dx + py * dy + pz * dz) / length));
    }
    /// <summary>
    /// Age is scaled by the playback rate, so a faster windup reaches launch sooner.
    /// </summary>
    internal static bool CrossesLaunch(float age, float rate) { return age * rate >= LaunchTime; }

    // Deflects the velocity off the surface normal, keeping its speed; reports whether the hit was head-on.
    internal static bool Slide(ref float vx, ref float vy, ref float vz, float nx, float ny, float nz)
    {
        float speed = (float)Math.Sqrt(vx * vx + vy * vy + vz * vz);
        if (speed <= 1e-8f) return false;
        float dot = vx * nx + vy * ny + vz * nz;
        // Head-on means the velocity points into the surface with more than 0.3 of its speed.
        bool headOn = dot / speed < -.3f;
        // Reflecting with 1.2 instead of 2 cancels the normal part and adds only a slight push
        // back: v (0,0,-10) against n (0,0,1) gives dot -10 and r (0,0,2).
        float rx = vx - nx * 1.2f * dot, ry = vy - ny * 1.2f * dot, rz = vz - nz * 1.2f * dot;
        float reflectedSpeed = (float)Math.Sqrt(rx * rx + ry * ry + rz * rz);
        // The upward part is capped at 0.4 of the reflected direction and divided by 4096, so the
        // result is almost horizontal.
        float y = Math.Min(.4f, reflectedSpeed <= 1e-8f ? 0f : ry / reflectedSpeed) / 4096f;
        // Rescales to the incoming speed: in the example the factor is 10/2 = 5, giving (0,0,10).
        float factor = speed / (float)Math.Sqrt(rx * rx + y * y + rz * rz);
        // When no horizontal part is left, the whole speed goes straight up.
        if (float.IsInfinity(factor) || float.IsNaN(factor)) { vx = vz = 0f; vy = speed; return headOn; }
        vx = rx * factor; vy = y * factor; vz = rz * factor;
        return headOn;
    }

    internal static bool Impacts(bool flagged, float height, float fireHeight, float speed)
    {
        // Only a flagged shot can impact, and only once it is 1.5 away from its firing height or
        // has slowed to 4 or less.
        return flagged && (Math.Abs(height - fireHeight) >= 1.5f || speed <= 4f);
    }
    internal static float TrailFraction(float carried, float delta, int index)
    {
        // Places the index-th trail step within this frame: carried 0.01, delta 0.02 and index 0
        // give (0.0167 - 0.01)/0.02 ≈ 0.33. A delta of zero or less puts it at the end.
        return delta <= 0f ? 1f : Math.Max(0f, Math.Min(1f, ((index + 1) * TrailStep - carried) / delta));
    }
    /// <summary>
    /// Stores the last 16 distances as sixteenths, so the sum is their mean. The large seed keeps
    /// the sum high until 16 records arrive. After that it reports a stall when the mean is under
    /// 0.5 against a wall, or under 0.05 anywhere.
    /// </summary>
    internal sealed class Stall { private const float Seed = 999999f; private readonly float[] history = { Seed, Seed, Seed, Seed, Seed, Seed, Seed, Seed, Seed, Seed, Seed, Seed, Seed, Seed, Seed, Seed }; private int next; internal bool Record(float distance, bool touchingWall) { history[next] = .0625f * distance; next = (next + 1) & 15; float sum = 0f; foreach (float value in history) sum += value; return (touchingWall && sum < .5f) || sum < .05f; } }
}

/// <summary>Three-strip lightning drawn between two lobes orbiting the dark blast.</summary>
[DefaultExecutionOrder(10010)]
internal sealed class JakBlastPresentation : MonoBehaviour
{
    /// <summary>
    /// LateUpdate retires the presentation when a lobe is gone or no longer holds the lease stored
    /// in lobeLeases.
    /// </summary>
    private readonly JakEffectPlayer[] lobes = new JakEffectPlayer[2];
    private readonly uint[] lobeLeases = new uint[2];
    /// <summary>
    /// Three bolts, each drawn as two ribbons crossed at right angles, make six meshes.
    /// </summary>
    private readonly Mesh[] strips = new Mesh[6];
    /// <summary>
    /// World-space bolt points, 17 per bolt; the last one sits on the second lobe with zero offset.
    /// </summary>
    private readonly Vector3[][] points = { new Vector3[17], new Vector3[17], new Vector3[17] };
    /// <summary>
    /// retired is -1 while live and the retire time afterwards; generated is when the current
    /// target was picked, and nextBolt when the next one is due.
    /// </summary>
    private JakBlastProjectile shot; private JakBlastAppearance style; private JakEffectPlayer trail; private JakAudio.Voice loop; private float nextBolt, generated, emission, elapsed, retired = -1f;
    private bool sampled, trailed;
    private Vector3 trailFrom;
    /// <summary>
    /// current eases toward desired, and both are offsets from the straight line between the lobes.
    /// </summary>
    private readonly Vector3[][] current = { new Vector3[17], new Vector3[17], new Vector3[17] }, desired = { new Vector3[17], new Vector3[17], new Vector3[17] };
    private readonly Vector3[] vertices = new Vector3[34];
    private readonly Vector2[] uv = new Vector2[34];
    private readonly Color32[] colors = new Color32[34];
    private readonly int[] triangles = new int[96];

    internal void Begin(JakBlastProjectile projectile)
    {
        shot = projectile; style = JakEffects.Assets.blast; transform.position = projectile.transform.position;
        for (int i = 0; i < lobes.Length; i++)
        {
            lobes[i] = JakEffectPlayer.Spawn("blast-core", transform);
            lobeLeases[i] = lobes[i].LeaseId;
            lobes[i].Driven = true;
        }
        trail = JakEffectPlayer.CreateLauncher(gameObject.layer);
        loop = JakAudio.Play("blast-flight", gameObject, null, loop: true);
        // Builds 16 quads over 17 vertex pairs, two triangles each, for 96 indices; the layout
        // never changes, so it is filled once.
        for (int tri = 0; tri < 16; tri++) { int i = tri * 6, v = tri * 2; triangles[i] = v; triangles[i + 1] = v + 1; triangles[i + 2] = v + 2; triangles[i + 3] = v + 1; triangles[i + 4] = v + 3; triangles[i + 5] = v + 2; }
        for (int s = 0; s < strips.Length; s++) { strips[s] = new Mesh { name = "DarkBlastNativeBolt" + s }; strips[s].MarkDynamic(); }
        // Drawing happens per camera before culling, and OnDestroy removes the handler.
        Camera.onPreCull += Draw;
    }

    private void Midpoint(Vector3[] offsets, int first, int last, float scale)
    {
        // Recursive midpoint displacement: each midpoint is the mean of its ends plus a random
        // offset, and the offset shrinks by style.reduction per level. For 0..15 this fills every
        // index between them.
        if (last - first <= 1) return;
        int middle = (first + last) / 2;
        offsets[middle] = (offsets[first] + offsets[last]) * .5f + UnityEngine.Random.insideUnitSphere * scale;
        Midpoint(offsets, first, middle, scale * style.reduction);
        Midpoint(offsets, middle, last, scale * style.reduction);
    }

    private void LateUpdate()
    {
        // Once retired, the object only waits out the fade before destroying itself.
        if (retired >= 0f) { if (Time.time - retired >= style.fade) Destroy(gameObject); return; }
        for (int i = 0; i < lobes.Length; i++) if (!lobes[i] || !lobes[i].IsLease(lobeLeases[i])) { Retire(); return; }
        if (!shot) { Retire(); return; }
        transform.position = shot.transform.position;
        // The two lobes orbit the shot's axis.
        float angle = RoR2.Run.FixedTimeStamp.now.t * 8.377581f;
        // The lobes sit opposite each other in the horizontal plane, at three quarters of the
        // shot's current radius.
        Vector3 orbit = new Vector3(Mathf.Cos(angle), 0f, -Mathf.Sin(angle)) * (.75f * shot.Radius);
        lobes[0].transform.position = transform.position + orbit; lobes[1].transform.position = transform.position - orbit;

        float before = elapsed; elapsed += Time.deltaTime;
        // On the first frame or when the timer runs out, a new target is picked: random endpoint
        // offsets, interior points from Midpoint, and a random delay before the next one.
        if (!sampled || elapsed >= nextBolt) { generated = before; nextBolt = elapsed + UnityEngine.Random.Range(style.regenerateMin, style.regenerateMax);
            for (int s = 0; s < 3; s++) { Array.Copy(current[s], desired[s], 17); desired[s][0] = UnityEngine.Random.insideUnitSphere * style.endpointOffset; desired[s][15] = UnityEngine.Random.insideUnitSphere * style.endpointOffset; Midpoint(desired[s], 0, 15, style.innerOffset); desired[s][16] = Vector3.zero; } }
        float oldFraction = Mathf.Clamp01((before - generated) / style.travel), newFraction = Mathf.Clamp01((elapsed - generated) / style.travel);
        // blend is the share of the remaining gap covered this frame, so current reaches desired
        // just as style.travel seconds pass: old 0.5 and new 0.75 give blend 0.5, landing at 75%.
        float blend = oldFraction < 1f ? (newFraction - oldFraction) / (1f - oldFraction) : 0f;
        for (int s = 0; s < 3; s++) for (int i = 0; i < 17; i++) { current[s][i] = sampled ? Vector3.Lerp(current[s][i], desired[s][i], blend) : desired[s][i];
            // Min(i, 15) puts points 15 and 16 both at the second lobe; only 15 carries an offset.
            points[s][i] = Vector3.Lerp(lobes[0].transform.position, lobes[1].transform.position, Mathf.Min(i, 15) / 15f) + current[s][i]; }
        sampled = true;

        Vector3 origin = transform.position;
        // The trail runs 0.4 above ground found within 30 units below; with no ground there it
        // stays at the shot's height.
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 30f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) origin.y = hit.point.y + .4f;
        Vector3 heading = Vector3.ProjectOnPlane(shot.transform.forward, Vector3.up).normalized;
        Quaternion rotation = heading.sqrMagnitude > 0 ? Quaternion.LookRotation(heading) : Quaternion.identity;
        if (!trailed) { trailFrom = origin; trailed = true; }
        float carried = emission;
        emission += Time.deltaTime;
        // One launch per TrailStep of gathered time, spread along this frame's path: carried 0.01
        // and delta 0.03 give launches at about 0.22 and 0.78, with about 0.0067 carried over.
        for (int index = 0; emission >= JakBlast.TrailStep; index++) { trail.Launch(628, Vector3.Lerp(trailFrom, origin, JakBlast.TrailFraction(carried, Time.deltaTime, index)), rotation, 0f); emission -= JakBlast.TrailStep; }
        trailFrom = origin;
    }

    private void Draw(Camera camera)
    {
        // Skips cameras that don't render this layer, and frames before the first bolt exists.
        if (!sampled || !camera || (camera.cullingMask & (1 << gameObject.layer)) == 0) return;
        // 1 while live, then falls linearly to 0 over style.fade seconds after Retire.
        float fade = retired < 0f ? 1f : Mathf.Clamp01(1f - (Time.time - retired) / style.fade);
        for (int strip = 0; strip < 3; strip++) for (int side = 0; side < 2; side++)
        {
            float distance = 0f;
            for (int i = 0; i < 17; i++)
            {
                Vector3 point = points[strip][i];
                if (i > 0) distance += Vector3.Distance(point, points[strip][i - 1]);
                Vector3 tangent = points[strip][Mathf.Min(16, i + 1)] - points[strip][Mathf.Max(0, i - 1)];
                if (tangent.sqrMagnitude < .0001f) tangent = Vector3.right;
                // The first ribbon widens at right angles to both the bolt and the view direction,
                // so it faces the camera; the second is turned a quarter turn about the bolt.
                Vector3 spread = Vector3.Cross(tangent.normalized, camera.transform.forward).normalized;
                // When the bolt points along the view, the cross product vanishes and the camera's
                // up axis is used instead.
                if (spread.sqrMagnitude < .0001f) spread = camera.transform.up;
                if (side != 0) spread = Vector3.Cross(tangent.normalized, spread).normalized;
                spread *= style.width * .5f;
                vertices[i * 2] = point - spread; vertices[i * 2 + 1] = point + spread;
                // The texture repeats every uvRepeat units of bolt length and scrolls with time.
                float v = distance / style.uvRepeat + Time.time / style.uvSpeed;
                uv[i * 2] = new Vector2(0f, v); uv[i * 2 + 1] = new Vector2(1f, v);
                int offset = strip * 4;
                // style.colors holds four channels per bolt. Alpha also fades with retirement and
                // along the bolt, reaching 0 at 64 units.
                Color32 color = new Color32((byte)style.colors[offset], (byte)style.colors[offset + 1], (byte)style.colors[offset + 2], (byte)(style.colors[offset + 3] * fade * Mathf.Clamp01(1f - distance / 64f)));
                colors[i * 2] = colors[i * 2 + 1] = color;
            }
            Mesh mesh = strips[strip * 2 + side];
            mesh.vertices = vertices; mesh.uv = uv; mesh.colors32 = colors; mesh.triangles = triangles;
            mesh.RecalculateBounds();
            // Drawn for this camera only, resubmitted at each pre-cull, with no shadows.
            Graphics.DrawMesh(mesh, Matrix4x4.identity, JakShock.Material(style.texture, 0), gameObject.layer, camera, 0, null, ShadowCastingMode.Off, false);
        }
    }

    internal void Retire()
    {
        // Repeat calls do nothing. The bolts keep their last points while fading, but the lobes
        // and sound end at once.
        if (retired >= 0f) return; retired = Time.time; shot = null; ReleaseLobes(); JakAudio.Stop(loop); loop = null;
        // The trail gets 4.1 seconds to finish, and nulling it keeps OnDestroy from releasing it
        // as well.
        if (trail) { trail.Retire(4.1f); trail = null; }
    }
    /// <summary>
    /// Unsubscribes first, so Draw never touches destroyed meshes.
    /// </summary>
    private void OnDestroy() { Camera.onPreCull -= Draw; JakAudio.Stop(loop); ReleaseLobes(); foreach (Mesh mesh in strips) if (mesh) Destroy(mesh); if (trail) trail.Release(); }

    private void ReleaseLobes()
    {
        // Each lobe is released with the lease it was spawned with.
        for (int i = 0; i < lobes.Length; i++) { if (lobes[i]) lobes[i].Release(lobeLeases[i]); lobes[i] = null; }
    }
}
