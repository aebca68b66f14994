// Stand-in for the host: the game's utility functions (sound playback — printed, since the
// game's sound engine is not here —, safe look rotation, authority, chance rolls, raycasts
// that skip the caster's own colliders) and surface definitions.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class Util
    {
        public static int soundsPlayed { get; private set; }
        public static string lastSoundPlayed { get; private set; }

        /// <summary>Starts a game sound event on the object (printed by the stand-in); returns an id.</summary>
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0;
            soundsPlayed++;
            lastSoundPlayed = soundString;
            System.Console.WriteLine($"[audio] game sound {soundString} on {(gameObject ? gameObject.name : "?")}");
            return (uint)soundsPlayed;
        }

        /// <summary>LookRotation that tolerates a zero vector (identity).</summary>
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
            => forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward) : Quaternion.identity;

        /// <summary>This process is the server: objects without a client authority are ours; otherwise the
        /// identity's authority decides.</summary>
        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            if (!gameObject) return false;
            var identity = gameObject.GetComponent<NetworkIdentity>();
            if (!identity) return NetworkServer.active;
            return NetworkServer.active || identity.hasAuthority;
        }

        /// <summary>Rolls a percent chance (0-100), e.g. crit chance.</summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master)
        {
            if (percentChance <= 0f) return false;
            if (percentChance >= 100f) return true;
            return UnityEngine.Random.Range(0f, 100f) < percentChance;
        }

        /// <summary>Raycast that ignores the body's own colliders and hurt boxes; nearest other hit.</summary>
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance,
            LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var buffer = new RaycastHit[64];
            int count = Physics.RaycastNonAlloc(ray, buffer, maxDistance, layerMask, queryTriggerInteraction);
            foreach (var hit in buffer.Take(count).OrderBy(h => h.distance))
            {
                if (!hit.collider) continue;
                var hurtBox = hit.collider.GetComponent<HurtBox>();
                var owner = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : hit.collider.gameObject;
                if (bodyObject && (owner == bodyObject || hit.collider.transform.IsChildOf(bodyObject.transform))) continue;
                hitInfo = hit;
                return true;
            }
            hitInfo = default;
            return false;
        }
    }

    /// <summary>A kind of surface (stone, dirt...), named after its asset.</summary>
    public partial class SurfaceDef : ScriptableObject
    {
    }

    /// <summary>Gives a collider's surface kind.</summary>
    public partial class SurfaceDefProvider : MonoBehaviour
    {
        public SurfaceDef surfaceDef;

        public static SurfaceDef GetObjectSurfaceDef(Collider collider, Vector3 position)
        {
            if (!collider) return null;
            var provider = collider.GetComponent<SurfaceDefProvider>();
            if (!provider) provider = collider.GetComponentInParent<SurfaceDefProvider>();
            return provider ? provider.surfaceDef : null;
        }
    }
}
