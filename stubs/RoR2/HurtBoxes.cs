// Stand-in for the host: the game's hurt boxes (colliders on the hurt-box layer that take hits
// for a health component), their groups, the network reference to one, and melee hit boxes.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak }

        public HealthComponent healthComponent;
        public DamageModifier damageModifier;
        public short indexInGroup = -1;
        private Collider _collider;

        public Collider collider { get { if (!_collider) _collider = GetComponent<Collider>(); return _collider; } }

        public TeamIndex teamIndex
        {
            get
            {
                if (!healthComponent) return TeamIndex.None;
                return healthComponent.body && healthComponent.body.teamComponent
                    ? healthComponent.body.teamComponent.teamIndex : TeamComponent.GetObjectTeam(healthComponent.gameObject);
            }
        }

        private void Awake()
        {
            _collider = GetComponent<Collider>();
            if (!healthComponent) healthComponent = GetComponentInParent<HealthComponent>();
        }
    }

    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;

        private void Awake()
        {
            for (short i = 0; i < hurtBoxes.Length; i++)
                if (hurtBoxes[i]) { hurtBoxes[i].indexInGroup = i; }
        }
    }

    /// <summary>A hurt box sent over the network: the root object's id and the box's index in its group plus one.</summary>
    public partial struct HurtBoxReference
    {
        public NetworkInstanceId rootObjectId;
        public byte hurtBoxIndexPlusOne;

        public static HurtBoxReference FromHurtBox(HurtBox hurtBox)
        {
            if (!hurtBox || !hurtBox.healthComponent) return default;
            var identity = hurtBox.healthComponent.GetComponent<NetworkIdentity>();
            return new HurtBoxReference
            {
                rootObjectId = identity ? identity.netId : NetworkInstanceId.Invalid,
                hurtBoxIndexPlusOne = (byte)(hurtBox.indexInGroup + 1)
            };
        }

        public GameObject ResolveGameObject()
        {
            if (rootObjectId == NetworkInstanceId.Invalid) return null;
            return NetworkServer.active ? NetworkServer.FindLocalObject(rootObjectId) : ClientScene.FindLocalObject(rootObjectId);
        }

        public HurtBox ResolveHurtBox()
        {
            if (hurtBoxIndexPlusOne == 0) return null;
            var root = ResolveGameObject();
            if (!root) return null;
            var locator = root.GetComponent<ModelLocator>();
            var group = locator && locator.modelTransform ? locator.modelTransform.GetComponent<HurtBoxGroup>() : null;
            int index = hurtBoxIndexPlusOne - 1;
            return group && index < group.hurtBoxes.Length ? group.hurtBoxes[index] : null;
        }

        public void Write(NetworkWriter writer)
        {
            writer.Write(rootObjectId);
            writer.Write(hurtBoxIndexPlusOne);
        }

        public void Read(NetworkReader reader)
        {
            rootObjectId = reader.ReadNetworkId();
            hurtBoxIndexPlusOne = reader.ReadByte();
        }
    }

    /// <summary>A melee hit volume: the unit cube scaled and placed by its transform.</summary>
    public partial class HitBox : MonoBehaviour
    {
        public Vector3 halfExtents => Vector3.Scale(transform.lossyScale, new Vector3(0.5f, 0.5f, 0.5f));

        /// <summary>True if the world point lies inside this box.</summary>
        public bool Contains(Vector3 point)
        {
            Vector3 scale = transform.lossyScale;
            Vector3 local = Quaternion.Inverse(transform.rotation) * (point - transform.position);
            local = new Vector3(scale.x != 0f ? local.x / scale.x : 0f, scale.y != 0f ? local.y / scale.y : 0f, scale.z != 0f ? local.z / scale.z : 0f);
            return Mathf.Abs(local.x) <= 0.5f + 1e-4f && Mathf.Abs(local.y) <= 0.5f + 1e-4f && Mathf.Abs(local.z) <= 0.5f + 1e-4f;
        }
    }

    public partial class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = Array.Empty<HitBox>();
    }
}
