/*
 * Serialized inputs for the face: a ScriptableObject bundling face tracks, the clips they serve,
 * eye textures and the compositor material. Each JakFaceTrack stores blend weights frame by frame,
 * 13 per frame, and packed eye data, 12 ints per eye frame with six for each eye.
 */
using System;
using UnityEngine;

namespace JakSurvivor
{
        public sealed class JakFaceData : ScriptableObject
        {
                public JakFaceTrack[] tracks;
                public AnimationClip[] clips;
                public Texture2D iris;
                public Texture2D pupil;
                public Texture2D lid;
                public Material compositor;
        }

        [Serializable]
        public sealed class JakFaceTrack
        {
                public string name;
                public int frames;
                public int eyeFrames;
                public float speed;
                public float artistBase;
                public float artistStep;
                public float[] blendWeights = Array.Empty<float>();
                public int[] eyes = Array.Empty<int>();
        }
}
