/*
 * Spins the gun's cylinder and barrel-tip bones by an externally set amount without letting the
 * rotation build up. LateUpdate multiplies an extra rotation onto their current local rotation,
 * and the next Update, or disabling, multiplies its inverse back off. Execution order 10000 puts
 * these callbacks after those of scripts with lower order values.
 */
using UnityEngine;

namespace JakSurvivor
{
        [DefaultExecutionOrder(10000)]
        internal sealed class JakGunBarrel : MonoBehaviour
        {
                private Transform cylinders;
                private Transform tip;
                private bool twisted;
                private float spin;
                private Quaternion applied = Quaternion.identity;

                private void Awake()
                {
                        // Bones are found by exact name among all children, inactive ones
                        // included, and a missing bone is skipped.
                        foreach (Transform candidate in GetComponentsInChildren<Transform>(true))
                        {
                                if (candidate.name == "Jak3Bone_gun_8_cylinders") cylinders = candidate;
                                if (candidate.name == "Jak3Bone_gun_10_barrelTip") tip = candidate;
                        }
                }

                public void SetSpin(float spinUnits) => spin = spinUnits;

                private void Update() => RemoveTwist();

                private void LateUpdate()
                {
                        // 32768 spin units equal 180 degrees, applied negatively around local up;
                        // 16384 gives -90 degrees.
                        applied = Quaternion.AngleAxis(-spin / 32768f * 180f, Vector3.up);
                        if (cylinders) cylinders.localRotation = applied * cylinders.localRotation;
                        if (tip) tip.localRotation = applied * tip.localRotation;
                        twisted = true;
                }

                private void RemoveTwist()
                {
                        // The twisted flag ensures the inverse is removed only once for each
                        // rotation added.
                        if (!twisted) return;
                        Quaternion inverse = Quaternion.Inverse(applied);
                        if (cylinders) cylinders.localRotation = inverse * cylinders.localRotation;
                        if (tip) tip.localRotation = inverse * tip.localRotation;
                        twisted = false;
                }

                private void OnDisable() => RemoveTwist();
        }
}
