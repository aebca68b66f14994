// Stand-in for the host: the game's run — its fixed-time clock (FixedTimeStamp) and the current
// run instance.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        /// <summary>Run time: the fixed time since the run began.</summary>
        public float fixedTime => Time.fixedTime - startTime;
        private float startTime;

        private void Awake() { instance = this; startTime = Time.fixedTime; }
        private void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>A point in run fixed time.</summary>
        [Serializable]
        public partial struct FixedTimeStamp : IEquatable<FixedTimeStamp>, IComparable<FixedTimeStamp>
        {
            public readonly float t;
            public FixedTimeStamp(float t) { this.t = t; }

            private static float tNow => instance ? instance.fixedTime : Time.fixedTime;
            public static FixedTimeStamp now => new FixedTimeStamp(tNow);
            public static readonly FixedTimeStamp negativeInfinity = new FixedTimeStamp(float.NegativeInfinity);

            public float timeSince => tNow - t;
            public float timeSinceClamped => Mathf.Max(timeSince, 0f);

            public bool Equals(FixedTimeStamp other) => t.Equals(other.t);
            public override bool Equals(object obj) => obj is FixedTimeStamp other && Equals(other);
            public override int GetHashCode() => t.GetHashCode();
            public int CompareTo(FixedTimeStamp other) => t.CompareTo(other.t);
            public override string ToString() => "FixedTimeStamp{ t=" + t + " }";

            public static void Serialize(NetworkWriter writer, FixedTimeStamp timeStamp) => writer.Write(timeStamp.t);
            public static FixedTimeStamp Deserialize(NetworkReader reader) => new FixedTimeStamp(reader.ReadSingle());
        }
    }
}
