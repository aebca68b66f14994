/*
 * Drives a character's facial blend shapes and two rendered eye textures from whichever animation
 * clip its Animator is playing. Awake builds the lookups from the face data. Tracks are keyed by
 * name, each clip gets a binding to a source face track with a time trim, time scale and flags,
 * and each mesh blend shape is mapped to a simulation target index parsed from its name. Each
 * LateUpdate, or an explicit Apply, samples the Animator for the strongest bound clip, turns its
 * time into a track frame and passes it to JakFaceSimulation, which fills the shared weights and
 * eye states. RenderFace then writes changed weights to the meshes and blits the eye compositor
 * into per-eye textures, but only when something is visible or rendering is forced; a camera
 * pre-cull hook renders at most once per frame if LateUpdate has not.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JakSurvivor
{
        /// <summary>
        /// Order 200 makes this component's callbacks run after those of scripts with a lower
        /// execution order value.
        /// </summary>
        [DefaultExecutionOrder(200)]
        public sealed class JakFace : MonoBehaviour
        {
                /// <summary>
                /// Cached property ID, set on each eye renderer's property block so the eye uses
                /// its composited texture.
                /// </summary>
                private static readonly int MainTex = Shader.PropertyToID("_MainTex");
                /// <summary>
                /// One slot per simulation target. Evaluate clears and refills it on every Apply,
                /// and RenderFace reads it through targets.
                /// </summary>
                private readonly float[] weights = new float[JakFaceSimulation.TargetCount];
                /// <summary>
                /// Reused for every layer query in SampleAnimator and cleared before each one.
                /// </summary>
                private readonly List<AnimatorClipInfo> clips = new List<AnimatorClipInfo>(32);
                /// <summary>
                /// Reused by PrepareCamera for each camera's six frustum planes.
                /// </summary>
                private readonly Plane[] frustum = new Plane[6];
                /// <summary>
                /// Time.frameCount of the last RenderFace, or -1 when none has happened since
                /// enabling; PrepareCamera compares against it so the face is rendered at most once
                /// per frame.
                /// </summary>
                private int renderedFrame = -1;
                public JakFaceData data;
                public SkinnedMeshRenderer[] renderers;
                public Renderer leftEye;
                public Renderer rightEye;
                public Transform horns;
                /// <summary>
                /// Any nonzero value here, in GogglesInterp or in DarkInterp makes Evaluate replace
                /// the clip's blend weights with fixed costume weights.
                /// </summary>
                public float ScarfInterp;
                public float GogglesInterp;
                private JakVisuals visuals;
                private JakFaceSimulation simulation;
                /// <summary>
                /// Only clips whose source name has a track get an entry, and SampleAnimator
                /// ignores every clip without one.
                /// </summary>
                private Dictionary<AnimationClip, Binding> bindings;
                private Dictionary<string, JakFaceTrack> tracks;
                /// <summary>
                /// targets[renderer][shape] is the simulation target index driving that blend
                /// shape.
                /// </summary>
                private int[][] targets;
                /// <summary>
                /// Last weight sent to each blend shape. NaN compares unequal to every value, so a
                /// NaN entry forces the next write.
                /// </summary>
                private float[][] appliedWeights;
                /// <summary>
                /// Eye and lid vectors last blitted for each eye, so RenderEye can skip the blit
                /// when nothing changed; Valid false forces one.
                /// </summary>
                private EyeRenderState leftRendered;
                private EyeRenderState rightRendered;
                private RenderTexture leftTexture;
                private RenderTexture rightTexture;
                private Material compositor;
                private MaterialPropertyBlock properties;
                /// <summary>
                /// Fed back as the previous value into DarkInterpolation on each Apply, which lets
                /// it decay over time once dark mode ends.
                /// </summary>
                public float DarkInterp { get; private set; }
                public string CurrentClip { get; private set; }
                public float CurrentFrame { get; private set; }
                public JakEyeState Left => simulation.Left;
                public JakEyeState Right => simulation.Right;

                /// <summary>
                /// Body drives blend weights and the current frame, while Eyes is the track the eye
                /// pose is taken from. Trim is seconds added to the clip time and TimeScale
                /// multiplies that time, where a negative scale runs backward and is wrapped.
                /// FreezeEyes samples the eye track at time 0, and Held pins the time to Trim.
                /// </summary>
                private struct Binding
                {
                        public JakFaceTrack Body;
                        public JakFaceTrack Eyes;
                        public float Trim;
                        public float TimeScale;
                        public bool FreezeEyes;
                        public bool Held;
                }

                private struct EyeRenderState
                {
                        internal bool Valid;
                        internal Vector4 Eye;
                        internal Vector4 Lid;
                }

                /// <summary>
                /// Both dictionaries use Add, so a duplicate track name or duplicate clip in data
                /// throws here.
                /// </summary>
                private void Awake()
                {
                        visuals = GetComponent<JakVisuals>();
                        simulation = new JakFaceSimulation((uint)GetInstanceID());
                        // Ordinal comparison means track names must match clip-derived names
                        // exactly, including case.
                        tracks = new Dictionary<string, JakFaceTrack>(StringComparer.Ordinal);
                        foreach (JakFaceTrack track in data.tracks) tracks.Add(track.name, track);
                        bindings = new Dictionary<AnimationClip, Binding>();
                        foreach (AnimationClip clip in data.clips)
                        {
                                // SourceClip maps a clip name to its track name and gives a
                                // default trim in seconds.
                                string source = SourceClip(clip.name, out float trim);
                                // A clip whose source has no track is left unbound.
                                if (!tracks.TryGetValue(source, out JakFaceTrack body)) continue;
                                // The red fire variants get their trim from the plain source
                                // clip's length, the track's frame count and a per-variant offset:
                                // 10 for @release, 5 for @charge-loop and 0 otherwise. This
                                // requires the plain source clip to be present in data.clips.
                                if (source == "jakb-gun-red-fire-2" && clip.name != source)
                                {
                                        float sequenceTrim = clip.name.EndsWith("@release", StringComparison.Ordinal) ? 10 :
                                                clip.name.EndsWith("@charge-loop", StringComparison.Ordinal) ? 5 : 0;
                                        trim = JakAnimator.Weapon.FrameTime(
                                                Array.Find(data.clips, c => c.name == source).length, body.frames, sequenceTrim);
                                }
                                // Eyes default to the body track; armed and arc variants take
                                // their eye pose from gun stance or jump tracks instead.
                                JakFaceTrack eyes = body;
                                bool armed = clip.name.EndsWith("@armed", StringComparison.Ordinal);
                                bool fall = clip.name == "jakb-jump-fall@armed";
                                if (armed) eyes = tracks[fall ? "jakb-gun-stance-yellow" : "jakb-gun-front-jump"];
                                bool arc = clip.name.EndsWith("@arc", StringComparison.Ordinal);
                                if (arc) eyes = tracks["jakb-gun-stance-blue"];
                                // The release clip stretches the rest of the source clip over its
                                // own length. For example, a 2 s source, a 0.5 s trim and a 0.75 s
                                // release give a scale of 2, so normalized 0..1 maps to 0.5..2.0 s
                                // of the source.
                                float timeScale = clip.name == "jakb-gun-red-fire-2@release"
                                        ? (Array.Find(data.clips, c => c.name == source).length - trim) / clip.length : 1;
                                // These clips start half way through and run backward, and
                                // SampleAnimator wraps the result. For a 1 s clip, normalized 0.2
                                // gives 0.5 - 0.2 = 0.3 s, and 0.8 gives -0.3, which wraps to 0.7
                                // s.
                                if (clip.name.StartsWith("jakb-gun-front-run@back", StringComparison.Ordinal))
                                {
                                        trim = clip.length * 0.5f;
                                        timeScale = -1;
                                }
                                // Held fall clips ignore playback time and always sample their
                                // trim point.
                                bindings.Add(clip, new Binding
                                {
                                        Body = body,
                                        Eyes = eyes,
                                        Trim = trim,
                                        TimeScale = timeScale,
                                        FreezeEyes = fall || arc,
                                        Held = clip.name == "jakb-jump-fall@armed" ||
                                                clip.name == "jakb-jump-fall@arc" ||
                                                clip.name == "jakb-darkjak-jump-fall" ||
                                                clip.name == "jakb-board-jump-fall"
                                });
                        }
                        // One target map and one weight cache per skinned renderer, sized by its
                        // mesh's blend shape count.
                        targets = new int[renderers.Length][];
                        appliedWeights = new float[renderers.Length][];
                        for (int renderer = 0; renderer < renderers.Length; ++renderer)
                        {
                                Mesh mesh = renderers[renderer].sharedMesh;
                                targets[renderer] = new int[mesh.blendShapeCount];
                                appliedWeights[renderer] = new float[targets[renderer].Length];
                                for (int shape = 0; shape < targets[renderer].Length; ++shape)
                                {
                                        // Every blend shape name must be "Jak3Target_" followed by
                                        // an integer, or int.Parse throws. The number must also be
                                        // below TargetCount for RenderFace's lookup into weights.
                                        targets[renderer][shape] = int.Parse(mesh.GetBlendShapeName(shape).Substring("Jak3Target_".Length));
                                        // NaN ensures the first RenderFace writes every shape.
                                        appliedWeights[renderer][shape] = float.NaN;
                                }
                        }
                }

                /// <summary>
                /// Creates the compositor and both eye textures lazily on the first render, so
                /// Awake makes no GPU resources. An existing compositor marks them as already
                /// created.
                /// </summary>
                private void EnsureEyeResources()
                {
                        if (compositor) return;
                        properties = new MaterialPropertyBlock();
                        // The per-eye SetVector calls go to this copy, not to the shared
                        // data.compositor asset.
                        compositor = new Material(data.compositor);
                        compositor.SetTexture("_Iris", data.iris);
                        compositor.SetTexture("_Pupil", data.pupil);
                        compositor.SetTexture("_Lid", data.lid);
                        leftTexture = CreateEye("JakLeftEye");
                        rightTexture = CreateEye("JakRightEye");
                }

                private static RenderTexture CreateEye(string name)
                {
                        // A 32x32 sRGB colour target with no depth buffer, clamped and
                        // bilinear-filtered, without mipmaps.
                        RenderTexture texture = new RenderTexture(32, 32, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = name };
                        texture.wrapMode = TextureWrapMode.Clamp;
                        texture.filterMode = FilterMode.Bilinear;
                        texture.useMipMap = false;
                        texture.Create();
                        return texture;
                }

                /// <summary>
                /// The per-frame path renders only when a face or eye renderer is visible.
                /// </summary>
                private void LateUpdate() => Apply(Time.deltaTime, false);

                /// <summary>
                /// Uses the caller's elapsed time and renders regardless of visibility.
                /// </summary>
                public void Apply(float elapsed) => Apply(elapsed, true);

                private void Apply(float elapsed, bool forceRender)
                {
                        // Does nothing before Awake has created the simulation or while there is
                        // no Animator.
                        if (simulation == null || !visuals.Animator) return;
                        Animator animator = visuals.Animator;
                        // The body pose skips the gesture override layer, while the second sample
                        // includes it and supplies the eye track.
                        SampleAnimator(animator, false, out Binding body, out float bodyTime);
                        SampleAnimator(animator, true, out Binding gesture, out float gestureTime);
                        JakFaceTrack current = body.Body;
                        // An empty name, frame 0 and artist frame 0 stand for no bound clip.
                        CurrentClip = current == null ? "" : current.name;
                        CurrentFrame = Frame(current, bodyTime);
                        // Converts the track frame into the artist numbering that
                        // DarkInterpolation's frame thresholds use: base + frame × step.
                        float artistFrame = current == null ? 0 : current.artistBase + CurrentFrame * current.artistStep;
                        // DarkInterp must be updated before Evaluate, which reads it.
                        DarkInterp = JakFaceSimulation.DarkInterpolation(CurrentClip, artistFrame, visuals.IsDark, DarkInterp, elapsed);
                        // Frame never returns NaN, so Evaluate always takes the eye pose from
                        // gesture.Eyes rather than from the body track.
                        simulation.Evaluate(current, CurrentFrame, DarkInterp, ScarfInterp, GogglesInterp, elapsed, weights,
                                gesture.Eyes, Frame(gesture.Eyes, gesture.FreezeEyes ? 0 : gestureTime));
                        // Horns scale with DarkInterp, reaching zero size at 0 and full size at 1.
                        if (horns) horns.localScale = Vector3.one * DarkInterp;

                        // With no graphics device nothing is drawn, so the simulation still runs
                        // but blend shapes and eyes are not touched.
                        if (UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
                        // && binds tighter than ||, so each eye counts only if it exists and is
                        // visible.
                        bool visible = leftEye && leftEye.isVisible || rightEye && rightEye.isVisible;
                        for (int index = 0; index < renderers.Length; ++index) visible |= renderers[index] && renderers[index].isVisible;
                        if (forceRender || visible) RenderFace();
                }

                /// <summary>
                /// Assigns renderedFrame first, which stops PrepareCamera from rendering again this
                /// frame.
                /// </summary>
                private void RenderFace()
                {
                        if (UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
                        renderedFrame = Time.frameCount;
                        for (int renderer = 0; renderer < renderers.Length; ++renderer)
                                for (int shape = 0; shape < targets[renderer].Length; ++shape)
                                {
                                        // Simulation weights are scaled by 100 into the blend
                                        // shape range, so 0.35 becomes 35.
                                        float weight = weights[targets[renderer][shape]] * 100;
                                        // Only changed values reach SetBlendShapeWeight.
                                        if (appliedWeights[renderer][shape] != weight)
                                        {
                                                renderers[renderer].SetBlendShapeWeight(shape, weight);
                                                appliedWeights[renderer][shape] = weight;
                                        }
                                }
                        // Eye resources must exist before RenderEye uses the compositor and
                        // textures.
                        EnsureEyeResources();
                        RenderEye(leftEye, leftTexture, simulation.Left, false, ref leftRendered);
                        // The right eye passes mirror true, which is carried in the lid vector.
                        RenderEye(rightEye, rightTexture, simulation.Right, true, ref rightRendered);
                }

                private void OnEnable()
                {
                        // Camera.onPreCull is a static event, so every subscription here is
                        // removed in OnDisable and OnDestroy.
                        Camera.onPreCull += PrepareCamera;
                        // Resetting the frame marker and both caches forces a full rewrite of
                        // blend shapes and eye textures on the next render after enabling.
                        renderedFrame = -1;
                        leftRendered.Valid = rightRendered.Valid = false;
                        if (appliedWeights != null) foreach (float[] row in appliedWeights)
                                        for (int index = 0; index < row.Length; ++index) row[index] = float.NaN;
                }

                private void OnDisable() => Camera.onPreCull -= PrepareCamera;

                /// <summary>
                /// Fallback for cameras that see the body before LateUpdate has rendered it this
                /// frame; the first in-frustum renderer on a layer the camera renders triggers one render.
                /// </summary>
                private void PrepareCamera(Camera camera)
                {
                        // Skips the work when this frame was already rendered, by LateUpdate or an
                        // earlier camera.
                        if (renderedFrame == Time.frameCount || simulation == null || !camera) return;
                        GeometryUtility.CalculateFrustumPlanes(camera, frustum);
                        for (int index = 0; index < renderers.Length; ++index)
                        {
                                Renderer renderer = renderers[index];
                                // A renderer qualifies only if it is active, on a layer in the
                                // camera's culling mask, and its bounds intersect the frustum.
                                if (renderer && renderer.gameObject.activeInHierarchy && (camera.cullingMask & (1 << renderer.gameObject.layer)) != 0 &&
                                    GeometryUtility.TestPlanesAABB(frustum, renderer.bounds))
                                {
                                        RenderFace();
                                        return;
                                }
                        }
                }

                /// <summary>
                /// Converts seconds to track frames at 60 per second times the track speed, capped
                /// at the last frame. For example, 0.5 s at speed 0.5 gives 15, which is capped at
                /// 9 for a 10-frame track.
                /// </summary>
                private static float Frame(JakFaceTrack track, float time)
                        => track == null ? 0 : Mathf.Min(time * track.speed * 60, track.frames - 1);

                /// <summary>
                /// Walks JakAnimator.PoseLayers in order and stops at the first layer that yields a
                /// bound clip. Within that layer it picks the bound clip with the highest weight; a
                /// tie keeps the earlier clip because the comparison is &lt;=. Default output is no
                /// binding and time 0.
                /// </summary>
                private void SampleAnimator(Animator animator, bool includeGesture, out Binding binding, out float time)
                {
                        binding = default;
                        time = 0;
                        foreach (string name in JakAnimator.PoseLayers)
                        {
                                if (binding.Body != null) break;
                                if (!includeGesture && name == "Gesture, Override") continue;
                                int layer = animator.GetLayerIndex(name);
                                if (layer < 0) continue;
                                bool transition = animator.IsInTransition(layer);
                                clips.Clear();
                                // During a transition the destination state's clips are used,
                                // falling back to the current clips when the destination has none.
                                if (transition) animator.GetNextAnimatorClipInfo(layer, clips);
                                else animator.GetCurrentAnimatorClipInfo(layer, clips);
                                if (transition && clips.Count == 0)
                                {
                                        transition = false;
                                        animator.GetCurrentAnimatorClipInfo(layer, clips);
                                }

                                // Starting below zero lets even a zero-weight bound clip be
                                // chosen.
                                float weight = -1;
                                for (int index = 0; index < clips.Count; ++index)
                                {
                                        AnimationClip clip = clips[index].clip;
                                        if (!bindings.TryGetValue(clip, out Binding candidate) || clips[index].weight <= weight) continue;
                                        weight = clips[index].weight;
                                        binding = candidate;
                                        // State info comes from the same state, next or current,
                                        // that the clip info came from.
                                        AnimatorStateInfo state = transition ? animator.GetNextAnimatorStateInfo(layer) : animator.GetCurrentAnimatorStateInfo(layer);
                                        // A looping clip keeps only the fractional cycle, so
                                        // normalized 2.3 becomes 0.3; other clips are clamped to
                                        // 0..1.
                                        float normalized = clip.isLooping ? state.normalizedTime - Mathf.Floor(state.normalizedTime)
                                                : Mathf.Clamp01(state.normalizedTime);
                                        time = candidate.Held ? candidate.Trim
                                                : (normalized * clip.length * candidate.TimeScale) + candidate.Trim;
                                        // A backward-running binding is wrapped into
                                        // 0..clip.length.
                                        if (candidate.TimeScale < 0) time = Mathf.Repeat(time, clip.length);
                                        if (clip.name == "jakb-darkjak-bomb@sequence")
                                        {
                                                JakFaceTrack charge = tracks["jakb-darkjak-bomb"];
                                                JakFaceTrack land = tracks["jakb-darkjak-bomb-land"];
                                                // Each track's duration in seconds is (frames - 1) /
                                                // (speed × 60); for example, 31 frames at speed 0.5
                                                // last 1 s.
                                                JakAnimator.Bomb.Sample(time, (charge.frames - 1) / (charge.speed * 60), (land.frames - 1) / (land.speed * 60),
                                                        out float chargeTime, out float landTime, out float phase);
                                                // Below phase 0.5 both body and eyes use the charge
                                                // track, and otherwise the land track, each at its
                                                // own sampled time.
                                                binding.Body = binding.Eyes = phase < 0.5f ? charge : land;
                                                time = phase < 0.5f ? chargeTime : landTime;
                                        }
                                }
                        }
                }

                /// <summary>
                /// Maps a runtime clip name to the face track it was built from, with a trim in
                /// seconds written as 30ths. Checks run in order: the front-run prefix, spin
                /// recipes, arc locomotion names, red fire variants and a fixed table, and any
                /// other name is returned unchanged with no trim.
                /// </summary>
                private static string SourceClip(string name, out float trim)
                {
                        trim = 0;
                        if (name.StartsWith("jakb-gun-front-run@", StringComparison.Ordinal)) return "jakb-gun-front-run";
                        if (JakSpinRecipe.TryFaceSource(name, out string source)) return source;
                        foreach (string direction in JakAnimator.Weapon.ArcLocomotion)
                                if (name == JakAnimator.Weapon.ArcClip(direction)) return SourceClip(direction, out trim);
                        if (name == "jakb-gun-red-fire-2@charge-start" || name == "jakb-gun-red-fire-2@charge-loop" || name == "jakb-gun-red-fire-2@release")
                                return "jakb-gun-red-fire-2";
                        switch (name)
                        {
                                case "jakb-jump@armed": return "jakb-jump";
                                case "jakb-jump-forward@armed": return "jakb-jump-forward";
                                // 10/30 s is about 0.333 s into the source track.
                                case "jakb-jump-fall@armed": trim = 10f / 30f; return "jakb-jump";
                                case "jakb-jump-double@armed": trim = 2.5f / 30f; return "jakb-jump";
                                case "jakb-jump-forward-double@armed": trim = 2.5f / 30f; return "jakb-jump-forward";
                                case "jakb-darkjak-jump-double": trim = 3.5f / 30f; return "jakb-darkjak-jump";
                                case "jakb-darkjak-jump@takeoff": return "jakb-darkjak-jump";
                                case "jakb-board-jump@takeoff": return "jakb-board-jump";
                                case "jakb-darkjak-jump-fall": trim = 10f / 30f; return "jakb-darkjak-jump";
                                case "jakb-board-jump-fall": trim = 7.5f / 30f; return "jakb-board-jump";
                                case "jakb-darkjak-bomb@sequence": return "jakb-darkjak-bomb";
                                case "jakb-darkjak-attack-combo1@strike": return "jakb-darkjak-attack-combo1";
                                case "jakb-darkjak-attack-combo2@strike": return "jakb-darkjak-attack-combo2";
                                case "jakb-darkjak-attack-combo3c@strike": return "jakb-darkjak-attack-combo3c";
                                default: return name;
                        }
                }

                /// <summary>
                /// Packs the eye position with the iris and pupil scales, and the lid value with
                /// the lid scale and mirror flag. The eye is blitted again only when the texture
                /// was lost or these vectors changed, and in every case the texture is assigned to
                /// the renderer.
                /// </summary>
                private void RenderEye(Renderer renderer, RenderTexture texture, JakEyeState eye, bool mirror, ref EyeRenderState rendered)
                {
                        if (!renderer) return;
                        Vector4 eyeState = new Vector4(eye.X, eye.Y, eye.IrisScale, eye.PupilScale);
                        Vector4 lidState = new Vector4(eye.Lid, simulation.Left.LidScale, mirror ? 1 : 0, 0);
                        // IsCreated turns false when the texture's GPU contents are lost, so the
                        // cache alone cannot be trusted.
                        if (!rendered.Valid || !texture.IsCreated() || !rendered.Eye.Equals(eyeState) || !rendered.Lid.Equals(lidState))
                        {
                                if (!texture.IsCreated()) texture.Create();
                                compositor.SetVector("_Eye", eyeState);
                                compositor.SetVector("_LidState", lidState);
                                bool previousSRGBWrite = GL.sRGBWrite;
                                RenderTexture previous = RenderTexture.active;
                                try
                                {
                                        // sRGB writes are enabled only in linear colour space; the
                                        // previous setting and active render target are restored
                                        // in finally because Blit changes the active target.
                                        GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
                                        Graphics.Blit(null, texture, compositor);
                                }
                                finally
                                {
                                        GL.sRGBWrite = previousSRGBWrite;
                                        RenderTexture.active = previous;
                                }
                                rendered.Eye = eyeState;
                                rendered.Lid = lidState;
                                rendered.Valid = true;
                        }
                        // Reading the existing block first keeps any other per-renderer properties
                        // while replacing _MainTex.
                        renderer.GetPropertyBlock(properties);
                        properties.SetTexture(MainTex, texture);
                        renderer.SetPropertyBlock(properties);
                }

                /// <summary>
                /// Unsubscribes from the static camera event and frees the textures and material
                /// copy that EnsureEyeResources created.
                /// </summary>
                private void OnDestroy()
                {
                        Camera.onPreCull -= PrepareCamera;
                        if (leftTexture) { leftTexture.Release(); Destroy(leftTexture); }
                        if (rightTexture) { rightTexture.Release(); Destroy(rightTexture); }
                        if (compositor) Destroy(compositor);
                }
        }
}
