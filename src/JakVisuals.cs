/*
 * Keeps Jak's model in step with dark form, board phase and weapon mode, and drives the locomotion
 * blend. ApplyAppearance is the one place that sets the animator's form value, shows or hides the
 * gun and board, re-enables the horns and swaps body materials. It runs in Start, whenever
 * JakBoardRig raises PhaseChanged, whenever a skin is applied and after every SetDark call. Update
 * feeds the movement blend from the body's input, taken relative to its facing. Awake subscribes
 * to a JakBoardRig on the same object without a null check, so the model must carry one.
 */
using JakSurvivor.States;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace JakSurvivor
{
    /// <summary>Owns Jak's visual state: form, board, gun, materials and locomotion blend parameters.</summary>
    [DefaultExecutionOrder(100)]
    public sealed class JakVisuals : MonoBehaviour
    {
        public Renderer[] bodyRenderers;
        public Renderer[] hornRenderers;
        public Material[] armedMaterials;
        public Material[] darkMaterials;
        public GameObject gun;
        public GameObject board;
        private Animator animator;
        private CharacterModel model;
        private ModelSkinController skinController;
        private JakBoardRig rig;
        private JakFace face;
        private bool dark;
        private JakWeaponMode weaponMode;
        private bool locomotionDirectionInitialized;
        public bool IsDark => dark;
        public JakWeaponMode WeaponMode => weaponMode;
        /// <summary>
        /// The mode is stored even without an animator. It is only written when the controller has
        /// a "Gun" layer, as the enum's number cast to float.
        /// </summary>
        public void SetWeaponMode(JakWeaponMode mode)
        {
            weaponMode = mode;
            if (Animator && Animator.GetLayerIndex("Gun") >= 0) Animator.SetFloat("weaponMode", (float)mode);
        }
        /// <summary>
        /// Resolves the Animator lazily so members still work when called before Awake. A destroyed
        /// Animator tests false under Unity's operator and is looked up again.
        /// </summary>
        public Animator Animator => animator ? animator : animator = GetComponent<Animator>();
        /// <summary>
        /// Yields 0 when there is no animator or no controller.
        /// </summary>
        public int ExtractedClipCount => Animator && Animator.runtimeAnimatorController ? Animator.runtimeAnimatorController.animationClips.Length : 0;
        public string CurrentAnimation
        {
            get
            {
                if (!Animator) return "";
                // The highest-weight clip of the first pose layer that plays anything is the visible animation.
                string[] layers = JakAnimator.PoseLayers;
                for (int index = 0; index < layers.Length; index++)
                {
                    int layer = Animator.GetLayerIndex(layers[index]);
                    if (layer < 0) continue;
                    var clips = Animator.GetCurrentAnimatorClipInfo(layer);
                    if (clips.Length == 0) continue;
                    // On equal weights the earlier clip wins. For weights 0.4 and 0.6 the second
                    // clip's name is returned.
                    AnimatorClipInfo selected = clips[0];
                    for (int candidateIndex = 1; candidateIndex < clips.Length; candidateIndex++)
                        if (clips[candidateIndex].weight > selected.weight) selected = clips[candidateIndex];
                    return selected.clip.name;
                }
                return "";
            }
        }
        /// <summary>Finds the Claw slash locator for the given combo step.</summary>
        public Transform ClawSlashAnchor(int step)
        {
            // Looks for a child named by the step, for example step 2 gives "JakClawSlash2".
            // Returns null when no such child exists.
            return transform.Find($"JakClawSlash{step}");
        }
        public static JakVisuals Find(Transform model)
        {
            // Returns null for a null or destroyed model transform instead of throwing.
            return model ? model.GetComponent<JakVisuals>() : null;
        }
        private void Awake()
        {
            animator = GetComponent<Animator>();
            model = GetComponent<CharacterModel>();
            rig = GetComponent<JakBoardRig>();
            face = GetComponent<JakFace>();
            // Matched by the unsubscribe in OnDestroy so the rig keeps no reference to a destroyed
            // component.
            rig.PhaseChanged += ApplyAppearance;
            skinController = GetComponent<ModelSkinController>();
            if (skinController) skinController.onSkinApplied += OnSkinApplied;
        }
        private void Start() => ApplyAppearance();
        private void Update() => UpdateLocomotionDirection(Time.deltaTime);
        /// <summary>Feeds the movement blend tree from the body's input direction.</summary>
        internal void UpdateLocomotionDirection(float deltaTime = 0f)
        {
            var anyAnimator = Animator;
            // Models whose controller has no "Gun" layer get no locomotion blend values.
            if (!anyAnimator || anyAnimator.GetLayerIndex("Gun") < 0) return;
            // Fetches CharacterModel again in case this runs before Awake has cached it.
            var body = (model ? model : model = GetComponent<CharacterModel>()) ? model.body : null;

            Vector2 direction;
            if (body && body.inputBank)
            {
                var forward = body.characterDirection ? body.characterDirection.animatorForward : transform.forward;
                var move = body.inputBank.moveVector;
                // Projects the move vector onto the right axis, Cross(up, forward), and onto
                // forward. With forward +Z, right is +X, so a move of (1,0,0) gives (1,0), a pure
                // strafe to the right.
                direction = new Vector2(Vector3.Dot(move, Vector3.Cross(Vector3.up, forward)),
                                        Vector3.Dot(move, forward));
            }
            else
            {
                // Without an input bank, the animator's own speed parameters stand in for the
                // input direction.
                direction = new Vector2(anyAnimator.GetFloat("rightSpeed"), anyAnimator.GetFloat("forwardSpeed"));
            }
            // A squared length under 0.0001 means a speed below 0.01 counts as standing still.
            if (direction.sqrMagnitude < 0.0001f)
            {
                // Keep the last direction while standing still; start facing forward.
                if (locomotionDirectionInitialized) return;
                direction = Vector2.up;
            }
            else direction.Normalize();
            // The first write, and any call with no elapsed time, snaps the values. Later calls
            // damp toward the target over 0.12 s.
            if (!locomotionDirectionInitialized || deltaTime <= 0f)
            {
                anyAnimator.SetFloat("moveRight", direction.x);
                anyAnimator.SetFloat("moveForward", direction.y);
            }
            else
            {
                anyAnimator.SetFloat("moveRight", direction.x, 0.12f, deltaTime);
                anyAnimator.SetFloat("moveForward", direction.y, 0.12f, deltaTime);
            }
            locomotionDirectionInitialized = true;
        }
        private void OnSkinApplied(int index) => ApplyAppearance();
        public void SetDark(bool value)
        {
            // Computed before dark is overwritten. Only a living body leaving dark form plays an
            // exit animation, so dying in dark form plays none.
            bool leavingDark = dark && !value && model && model.body && model.body.healthComponent.alive;
            dark = value;
            // Entering dark form stops any running weapon action animation.
            if (value && JakAnimator.HasWeaponAction(Animator)) JakAnimator.StopWeaponAction(Animator);
            ApplyAppearance();
            if (leavingDark && Animator)
            {
                string exitPose = JakFaceSimulation.ExitAnimation(face.CurrentClip);
                // When this exit pose is reported, no exit crossfade is started.
                if (exitPose == "jakb-darkjak-get-on-fast") return;
                // Resets the transformation playback rate, then crossfades over 0.1 s on the
                // "Transformation, Override" layer. The bomb end pose picks DarkExitBomb; every
                // other pose picks DarkExit.
                Animator.SetFloat("Transform.playbackRate", 1f);
                Animator.CrossFadeInFixedTime(exitPose == "jakb-darkjak-bomb-end" ? "DarkExitBomb" : "DarkExit", 0.1f, Animator.GetLayerIndex("Transformation, Override"));
            }
        }
        public void SetSelectionAppearance(bool value, bool showGun)
        {
            SetDark(value);
            // Runs after SetDark's ApplyAppearance and overrides its gun choice. The gun shows
            // only when asked for and the board phase is Off, even in dark form.
            if (gun) gun.SetActive(showGun && rig.Phase == JakBoardPhase.Off);
        }
        private void ApplyAppearance()
        {
            // Any board phase other than Off counts as riding here.
            bool riding = rig.Phase != JakBoardPhase.Off;
            if (riding && JakAnimator.HasWeaponAction(Animator)) JakAnimator.StopWeaponAction(Animator);
            // Sends the stored weapon mode to the animator again on every appearance pass.
            SetWeaponMode(weaponMode);
            // Checks that "form" exists before setting it, because Unity warns on a missing
            // parameter. Riding gives 2 and takes priority over dark (1); otherwise the value is
            // 0.
            if (Animator)
                foreach (var parameter in Animator.parameters)
                    if (parameter.name == "form") { Animator.SetFloat("form", riding ? 2f : (dark ? 1f : 0f)); break; }
            if (gun) gun.SetActive(!dark && !riding);
            if (board) board.SetActive(riding);
            if (hornRenderers != null)
                foreach (Renderer renderer in hornRenderers) if (renderer) renderer.gameObject.SetActive(true);
            Material[] materials = dark ? darkMaterials : armedMaterials;
            // Pairs renderers with materials by index, up to the shorter array. A null renderer or
            // material leaves that slot's current material in place.
            if (bodyRenderers != null && materials != null)
                for (int index = 0; index < bodyRenderers.Length && index < materials.Length; index++)
                    if (bodyRenderers[index] && materials[index])
                    {
                        bodyRenderers[index].sharedMaterial = materials[index];
                        // CharacterModel caches renderer materials, so its cached RendererInfo is updated as well.
                        if (model) JakModel.SetMaterial(model.baseRendererInfos, bodyRenderers[index], materials[index]);
                    }
            // Makes CharacterModel rebuild its rendering from the updated renderer infos.
            if (model) model.forceUpdate = true;
        }
        private void OnDisable()
        {
            // Stops a weapon action only while the animator is active and enabled.
            if (Animator && Animator.isActiveAndEnabled && JakAnimator.HasWeaponAction(Animator)) JakAnimator.StopWeaponAction(Animator);
        }
        private void OnDestroy()
        {
            if (skinController) skinController.onSkinApplied -= OnSkinApplied;
            if (rig) rig.PhaseChanged -= ApplyAppearance;
        }
    }
}
