/*
 * Drives a selection mannequin's entrance. On enable, a coroutine waits a frame, finds the slot
 * controller, visuals and chest, then restarts the display animator at "Select0". Animator states
 * carrying JakSelectStep call EnterStep on entry and UpdateStep every frame. These play the step's
 * sound, or hand it to a preview callback, and switch the dark appearance inside the step's time
 * window. The first form change creates a point light, whose intensity LateUpdate eases toward the
 * current form. OnDisable stops the voice, restores the normal appearance and destroys the light.
 */
using System.Collections;
using RoR2;
using RoR2.SurvivorMannequins;
using UnityEngine;
using UnityEngine.Networking;

namespace JakSurvivor {
	/// <summary>Plays the selection entrance on a mannequin and lights its dark form.</summary>
	internal sealed class JakSelectDisplay : MonoBehaviour {
		private JakVisuals visuals;
		private bool preview;
		private System.Action<string, float> previewSound;
		private JakAudio.Voice voice;
		private IEnumerator PlayWhenReady() {
			// If either the mannequin or the visuals are missing after the wait, the entrance
			// never starts.
			yield return null;
			SurvivorMannequinSlotController mannequin = GetComponentInParent<SurvivorMannequinSlotController>();
			visuals = GetComponentInChildren<JakVisuals>();
			if (!mannequin || !visuals)
				yield break;
			ChildLocator locator = visuals.GetComponent<ChildLocator>();
			chest = locator ? locator.FindChild("Chest") : null;
			BeginEntrance();
		}
		/// <summary>
		/// Only the dark flag is cleared here. An existing light keeps its level, and LateUpdate
		/// fades it out.
		/// </summary>
		public void EndEntrance() {
			darkForm = false;
			preview = false;
			previewSound = null;
			JakAudio.Stop(voice);
			voice = null;
		}
		/// <summary>
		/// A non-null callback puts the display into preview mode, where step sounds go to the
		/// callback instead of JakAudio. This expects a JakVisuals child to exist.
		/// </summary>
		public void BeginEntrance(System.Action<string, float> sound = null) {
			EndEntrance();
			visuals = GetComponentInChildren<JakVisuals>();
			preview = sound != null;
			previewSound = sound;
			visuals.Animator.runtimeAnimatorController = JakAssets.Get<RuntimeAnimatorController>("animJakDisplay");
			visuals.Animator.speed = 1f;
			visuals.Animator.Play("Select0", 0, 0f);
		}
		public void EnterStep(string sound, float gain, bool gun, float darkFrom, float darkUntil) {
			if (!visuals)
				visuals = GetComponentInChildren<JakVisuals>();
			if (preview)
				previewSound?.Invoke(sound, gain);
			else
				PlaySound(sound, gain);
			UpdateStep(0f, gun, darkFrom, darkUntil);
		}
		public void UpdateStep(float elapsed, bool gun, float darkFrom, float darkUntil) {
			// The window is half-open. With darkFrom 0.5 and darkUntil 1.2, elapsed 0.8 is dark
			// and 1.2 is not. The infinite defaults on JakSelectStep never turn dark.
			bool dark = elapsed >= darkFrom && elapsed < darkUntil;
			if (visuals)
				visuals.SetSelectionAppearance(dark, gun);
			if (darkForm != dark)
				OnFormChanged(dark);
		}
		private void PlaySound(string key, float gain) {
			// An empty key plays nothing. Any earlier voice is stopped first so steps never
			// overlap, and only the local player's mannequin is audible.
			if (string.IsNullOrEmpty(key)) return;
			JakAudio.Stop(voice);
			voice = null;
			SurvivorMannequinSlotController mannequin = GetComponentInParent<SurvivorMannequinSlotController>();
			if (mannequin && mannequin.networkUser && mannequin.networkUser.isLocalPlayer)
				voice = JakAudio.Play(key, gameObject, null, false, gain, true, 0f, 1024f);
		}
		private void OnFormChanged(bool dark) {
			darkForm = dark;
			// The light is created once. Later changes only flip darkForm, and LateUpdate does the
			// rest.
			if (darkLight) return;
			darkLight = new GameObject("JakDarkLight").AddComponent<Light>();
			darkLight.transform.SetParent(transform, false);
			darkLight.type = LightType.Point;
			darkLight.color = JakContent.DarkBuff ? JakContent.DarkBuff.buffColor : new Color(0.64f, 0.24f, 0.94f);
			darkLight.range = DarkLightRange;
			darkLight.shadows = LightShadows.None;
			darkLight.renderMode = LightRenderMode.ForcePixel;
			darkLight.intensity = 0f;
		}
		private const float DarkLightIntensity = 2.5f;
		private const float DarkLightRange = 5f;
		private Transform chest;
		private Light darkLight;
		private bool darkForm;
		private float level;
		private Vector3 Center() => chest ? chest.position : transform.position + Vector3.up * 1.2f;
		private void LateUpdate() {
			if (!darkLight) return;
			float delta = Time.unscaledDeltaTime;
			// Unscaled time keeps this running when time scale is zero. Level rises fully in 0.25
			// s and falls in 0.5 s.
			level = Mathf.MoveTowards(level, darkForm ? 1f : 0f,
				delta / (darkForm ? 0.25f : 0.5f));
			// Intensity wobbles ±12% at 8 radians per second. The light is disabled below 0.01.
			float flicker = 1f + 0.12f * Mathf.Sin(Time.unscaledTime * 8f);
			darkLight.intensity = level * DarkLightIntensity * flicker;
			darkLight.enabled = darkLight.intensity > 0.01f;
			// The light sits 0.7 units in front of the chest, or 1.2 units above the root when no
			// chest was found.
			darkLight.transform.position = Center() + transform.forward * 0.7f;
		}
		private void OnDisable() {
			StopAllCoroutines();
			JakAudio.Stop(voice);
			voice = null;
			if (visuals)
				visuals.SetSelectionAppearance(value: false, showGun: true);
			if (darkLight)
				Destroy(darkLight.gameObject);
			darkLight = null;
			darkForm = false;
			level = 0f;
		}
private void OnEnable() {
			StartCoroutine(PlayWhenReady());
		}
	}
	/// <summary>Plays a selection step's sound and dark-form window from an animator state.</summary>
	internal sealed class JakSelectStep : StateMachineBehaviour {
		public string sound = "";
		public float gain;
		public bool gun;
		public float darkFrom = float.PositiveInfinity;
		public float darkUntil = float.PositiveInfinity;
		public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo,
				int layerIndex) {
			JakSelectDisplay display = animator.GetComponentInParent<JakSelectDisplay>();
			if (display) display.EnterStep(sound, gain, gun, darkFrom, darkUntil);
		}
		public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo,
				int layerIndex) {
			JakSelectDisplay display = animator.GetComponentInParent<JakSelectDisplay>();
			// Elapsed seconds are normalizedTime × length. Half-way through a 2 s state gives 1 s.
			if (display) display.UpdateStep(stateInfo.normalizedTime * stateInfo.length, gun,
				darkFrom, darkUntil);
		}
	}
}
