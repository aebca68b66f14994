// Stand-in for the host: the game's physics layers (layer numbers, their masks and the common
// combined masks).
using UnityEngine;

namespace RoR2
{
    public partial struct LayerIndex
    {
        public readonly int intVal;
        public LayerIndex(int value) { intVal = value; }

        public LayerMask mask => intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0;

        public static readonly LayerIndex defaultLayer = new LayerIndex(0);
        public static readonly LayerIndex water = new LayerIndex(4);
        /// <summary>Character body capsules.</summary>
        public static readonly LayerIndex body = new LayerIndex(8);
        /// <summary>Hurt boxes: the colliders attacks look for.</summary>
        public static readonly LayerIndex entityPrecise = new LayerIndex(10);
        /// <summary>Level geometry: ground and walls.</summary>
        public static readonly LayerIndex world = new LayerIndex(11);

        public static class CommonMasks
        {
            public static readonly LayerMask characterBodiesOrDefault = body.mask | defaultLayer.mask;
        }

        public override string ToString() => "LayerIndex(" + intVal + ")";
    }
}

namespace RoR2
{
    /// <summary>Stand-in for the host: the game's network channel numbers (which QoS channel a component sends on).</summary>
    public partial struct QosChannelIndex
    {
        public readonly int intVal;
        public QosChannelIndex(int value) { intVal = value; }
        public static readonly QosChannelIndex defaultReliable = new QosChannelIndex(0);
    }
}
