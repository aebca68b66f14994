// Stand-in for the host: the Unity engine's networking objects (UnityEngine.Networking
// NetworkIdentity, NetworkBehaviour, NetworkServer, ClientScene). This process
// is the server and holds authority over everything; net ids are handed out on spawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public bool IsEmpty() => Value == 0;
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public static readonly NetworkInstanceId Zero = new NetworkInstanceId(0);
        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    public partial class NetworkIdentity : MonoBehaviour
    {
        private NetworkInstanceId id;
        [NonSerialized] private NetworkIdentity idOwner;
        public bool localPlayerAuthority;

        /// <summary>The id this object is known by; handed out the first time it is needed
        /// (spawn, serialization or a lookup) on a live object.</summary>
        public NetworkInstanceId netId
        {
            get
            {
                // A clone carries its source's id field; it gets its own.
                if (idOwner != this || id.IsEmpty())
                {
                    idOwner = this;
                    id = NetworkServer.Register(this);
                }
                return id;
            }
        }

        internal NetworkInstanceId AssignedId => idOwner == this ? id : NetworkInstanceId.Zero;

        /// <summary>This process holds authority over every object.</summary>
        public bool hasAuthority => true;
        public bool isLocalPlayer { get; set; }

        private void OnDestroy() => NetworkServer.Unregister(this);
    }

    public partial class NetworkBehaviour : MonoBehaviour
    {
        private uint dirtyBits;

        public NetworkIdentity networkIdentity
        {
            get
            {
                NetworkIdentity identity = GetComponent<NetworkIdentity>();
                return identity ? identity : gameObject.AddComponent<NetworkIdentity>();
            }
        }
        public NetworkInstanceId netId => networkIdentity.netId;
        public void SetDirtyBit(uint dirtyBit) => dirtyBits |= dirtyBit;

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual int GetNetworkChannel() => 0;
        public virtual float GetNetworkSendInterval() => 0.1f;
    }

    public static partial class NetworkServer
    {
        /// <summary>This process is the server.</summary>
        public static bool active { get; set; } = true;

        private static uint next = 1;
        private static readonly Dictionary<NetworkInstanceId, NetworkIdentity> objects = new Dictionary<NetworkInstanceId, NetworkIdentity>();

        internal static NetworkInstanceId Register(NetworkIdentity identity)
        {
            var id = new NetworkInstanceId(next++);
            objects[id] = identity;
            return id;
        }
        internal static void Unregister(NetworkIdentity identity)
        {
            NetworkInstanceId id = identity.AssignedId;
            if (!id.IsEmpty() && objects.TryGetValue(id, out var found) && ReferenceEquals(found, identity)) objects.Remove(id);
        }

        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity) Unregister(identity);
            Object.Destroy(obj);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
            => objects.TryGetValue(netId, out var identity) && identity ? identity.gameObject : null;
    }

    public static partial class ClientScene
    {
        /// <summary>The local client shares the server's objects.</summary>
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

}
