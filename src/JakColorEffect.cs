/*
 * Tints a character's renderers only while cameras render, restoring their property blocks
 * afterward, so materials are never changed permanently. Dark and Shock set a colour multiplier,
 * an added flash colour and an expiry time; Update ends them and redraws the shock flicker at 60
 * samples per second. Camera callbacks keep a stack of passes: BeginCamera on pre-cull pushes one,
 * PrepareCamera applies the tint when the scene camera for that same camera pre-renders, and
 * EndCamera restores and pops, re-applying an outer pass that a nested camera interrupted. Update
 * unwinds passes left open, and OnDisable unsubscribes and clears.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace JakSurvivor
{
    /// <summary>
    /// Applies a per-camera colour multiplier and flash colour to the model's renderers.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class JakColorEffect : MonoBehaviour
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int FlashId = Shader.PropertyToID("_FlashColor");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int EmTexId = Shader.PropertyToID("_EmTex");
        private static readonly int EmColorId = Shader.PropertyToID("_EmColor");
        private static readonly int EmPowerId = Shader.PropertyToID("_EmPower");
        private enum Effect { None, Dark, Shock }
        /// <summary>
        /// Holds a renderer with its property block as it stood before Apply changed it.
        /// </summary>
        private sealed class SavedRenderer
        {
            public Renderer Renderer;
            public readonly MaterialPropertyBlock Original = new MaterialPropertyBlock();
        }
        /// <summary>
        /// One per open camera; Prepared marks that PrepareCamera ran, Applied that blocks were
        /// written, and Count how many reused Renderers entries are in use.
        /// </summary>
        private sealed class RenderPass
        {
            public Camera Camera;
            public bool Prepared;
            public bool Applied;
            public int Count;
            public readonly List<SavedRenderer> Renderers = new List<SavedRenderer>();
        }

        private readonly System.Random random = new System.Random();
        private readonly List<RenderPass> passes = new List<RenderPass>();
        /// <summary>
        /// Scratch block reused for every renderer.
        /// </summary>
        private MaterialPropertyBlock working;
        private CharacterModel model;
        private JakVisuals visuals;
        private Effect effect;
        private Color multiplier = Color.white;
        private Color emissive = Color.clear;
        private float expires;
        private float nextShockFrame;
        /// <summary>
        /// Number of open passes; entries of passes beyond it are kept only for reuse.
        /// </summary>
        private int depth;

        /// <summary>
        /// Returns null for a missing or destroyed model; otherwise reuses the existing component
        /// or adds one.
        /// </summary>
        public static JakColorEffect For(CharacterModel value)
        {
            if (!value)
            {
                return null;
            }

            JakColorEffect effect = value.GetComponent<JakColorEffect>();
            return effect ? effect : value.gameObject.AddComponent<JakColorEffect>();
        }

        /// <summary>
        /// Each call rolls an amount from 0.2 to 1 and restarts the duration; amount 0.5 gives
        /// multiplier (1, 0.5, 1) and flash (0.15, 0, 0.15).
        /// </summary>
        public void Dark(float duration = .2f)
        {
            float amount = .2f + (float)random.NextDouble() * .8f;
            effect = Effect.Dark;
            multiplier = new Color(1, 1 - amount, 1, 1);
            emissive = new Color(.3f * amount, 0, .3f * amount, 0);
            expires = Time.time + duration;
        }

        /// <summary>
        /// A new shock samples at once, while a repeated call only extends the expiry and leaves
        /// the flicker timing alone.
        /// </summary>
        public void Shock(float duration = .2f)
        {
            if (effect != Effect.Shock)
            {
                SampleShock();
                nextShockFrame = Time.time + 1 / 60f;
            }

            effect = Effect.Shock;
            expires = Time.time + duration;
        }

        public void Clear()
        {
            effect = Effect.None;
            for (int i = depth - 1; i >= 0; i--)
            {
                Restore(passes[i]);
            }
        }

        private void Awake()
        {
            working = new MaterialPropertyBlock();
            model = GetComponent<CharacterModel>();
            visuals = GetComponent<JakVisuals>();
        }

        private void OnEnable()
        {
            // Runs CharacterModel's static constructor now, so its static initialisation happens
            // before these handlers are added.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(
                typeof(CharacterModel).TypeHandle);
            Camera.onPreCull += BeginCamera;
            SceneCamera.onSceneCameraPreRender += PrepareCamera;
            Camera.onPostRender += EndCamera;
        }

        private void Update()
        {
            // Passes whose EndCamera never arrived are restored here so no tint outlives the
            // frame.
            if (depth != 0)
            {
                for (int i = depth - 1; i >= 0; i--)
                {
                    Restore(passes[i]);
                }

                depth = 0;
            }

            if (effect == Effect.None)
            {
                return;
            }

            if (Time.time >= expires)
            {
                Clear();
                return;
            }

            if (effect == Effect.Shock)
            {
                const float frame = 1 / 60f;
                int sequenceFrames = 0;
                // Catches up at most 12 missed samples per update; if still behind, as after a
                // long hitch, the schedule restarts from now instead of replaying the backlog.
                while (Time.time >= nextShockFrame && sequenceFrames++ < 12)
                {
                    SampleShock();
                    nextShockFrame += frame;
                }

                if (Time.time >= nextShockFrame)
                {
                    nextShockFrame = Time.time + frame;
                }
            }
        }

        private void SampleShock()
        {
            // Amount runs from 0.5 to 2, with blue getting an extra 0.5, so channels can exceed 1.
            float amount = .5f + (float)random.NextDouble() * 1.5f;
            multiplier = new Color(amount, amount, amount + .5f, 1);
            emissive = Color.clear;
        }

        private void BeginCamera(Camera camera)
        {
            // With no effect and no open pass nothing is pushed; once a pass is open, nested
            // cameras push too, so EndCamera calls still pair with their BeginCamera.
            if (depth == 0 && (effect == Effect.None || !model))
            {
                return;
            }

            // The outer pass is restored first so the nested camera starts from the original
            // blocks.
            if (depth > 0)
            {
                Restore(passes[depth - 1]);
            }

            if (depth == passes.Count)
            {
                passes.Add(new RenderPass());
            }

            RenderPass pass = passes[depth++];
            pass.Camera = camera;
            pass.Prepared = pass.Applied = false;
            pass.Count = 0;
        }

        private void PrepareCamera(SceneCamera camera)
        {
            // Applies only when the scene camera is the innermost open camera.
            if (depth == 0 || passes[depth - 1].Camera != camera.camera)
            {
                return;
            }

            RenderPass pass = passes[depth - 1];
            pass.Prepared = true;
            Apply(pass);
        }

        private void Apply(RenderPass pass)
        {
            // An expired or absent effect leaves the pass unapplied, so Restore has nothing to
            // undo.
            if (!model || effect == Effect.None || Time.time >= expires)
            {
                return;
            }

            CharacterModel.RendererInfo[] renderers = model.baseRendererInfos;
            pass.Applied = true;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i].renderer;
                Material material = renderers[i].defaultMaterial;
                if (renderer && material && material.HasProperty(ColorId))
                {
                    if (pass.Count == pass.Renderers.Count)
                    {
                        pass.Renderers.Add(new SavedRenderer());
                    }

                    SavedRenderer saved = pass.Renderers[pass.Count++];
                    saved.Renderer = renderer;
                    // The untouched block is saved before working is filled and changed.
                    renderer.GetPropertyBlock(saved.Original);
                    renderer.GetPropertyBlock(working);
                    Color source = working.HasProperty(ColorId)
                        ? working.GetColor(ColorId) : material.GetColor(ColorId);
                    Color flash = working.HasProperty(FlashId)
                        ? working.GetColor(FlashId)
                        : material.HasProperty(FlashId) ? material.GetColor(FlashId) : Color.clear;
                    // The shock emission path is used only for materials listed in JakVisuals that
                    // have every emission property.
                    bool applyShockShader = effect == Effect.Shock
                        && OwnMaterial(material) && material.HasProperty(MainTexId)
                        && material.HasProperty(EmTexId) && material.HasProperty(EmColorId)
                        && material.HasProperty(EmPowerId);
                    Color colorScale = multiplier;
                    if (applyShockShader)
                    {
                        // Channels above 1 move into emission and the main colour is capped at 1;
                        // multiplier (1.5, 1.5, 2) gives scale (1, 1, 1) and boost (0.5, 0.5, 1),
                        // applied with the main texture as emission texture.
                        Color boost = new Color(
                            Mathf.Max(0, multiplier.r - 1), Mathf.Max(0, multiplier.g - 1),
                            Mathf.Max(0, multiplier.b - 1), 0);
                        colorScale = new Color(Mathf.Min(1, multiplier.r),
                            Mathf.Min(1, multiplier.g), Mathf.Min(1, multiplier.b), 1);
                        Texture main = working.HasProperty(MainTexId)
                            ? working.GetTexture(MainTexId) : material.GetTexture(MainTexId);
                        working.SetTexture(EmTexId, main);
                        working.SetColor(EmColorId, source * boost);
                        working.SetFloat(EmPowerId, 1);
                    }

                    working.SetColor(ColorId, source * colorScale);
                    working.SetColor(FlashId, flash + emissive);
                    renderer.SetPropertyBlock(working);
                }
            }
        }

        private bool OwnMaterial(Material material)
        {
            if (!visuals)
            {
                return false;
            }

            return Contains(visuals.armedMaterials, material) || Contains(visuals.darkMaterials, material);
        }

        private static bool Contains(Material[] materials, Material material)
        {
            if (materials != null)
            {
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == material)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Renderers are restored in reverse, so if one was saved twice its first, untouched block
        /// is written last; an empty saved block clears the renderer's override.
        /// </summary>
        private static void Restore(RenderPass pass)
        {
            if (!pass.Applied)
            {
                return;
            }

            for (int i = pass.Count - 1; i >= 0; i--)
            {
                SavedRenderer saved = pass.Renderers[i];
                if (saved.Renderer)
                {
                    saved.Renderer.SetPropertyBlock(
                        saved.Original.isEmpty ? null : saved.Original);
                }
            }

            pass.Count = 0;
            pass.Applied = false;
        }

        private void EndCamera(Camera camera)
        {
            // Only the innermost pass, and only for its own camera, is popped.
            if (depth == 0 || passes[depth - 1].Camera != camera)
            {
                return;
            }

            Restore(passes[--depth]);
            // The outer pass is re-tinted only if its scene camera had already prepared it.
            if (depth > 0 && passes[depth - 1].Prepared)
            {
                Apply(passes[depth - 1]);
            }
        }

        private void OnDisable()
        {
            Camera.onPreCull -= BeginCamera;
            SceneCamera.onSceneCameraPreRender -= PrepareCamera;
            Camera.onPostRender -= EndCamera;
            // Clear restores any open passes before depth is zeroed.
            Clear();
            depth = 0;
        }
    }
}
