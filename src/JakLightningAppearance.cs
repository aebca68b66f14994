/*
 * Holds plain serializable settings for one lightning look; nothing in this file reads, checks or
 * limits the values.
 */
using UnityEngine;

namespace JakSurvivor
{
    [System.Serializable]
    internal sealed class JakLightningAppearance
    {
        public string name = ""; public string texture = "";
        public int strands, innerPoints;
        public float jitter, widthMin, widthMax, regenerateMin, regenerateMax, uvRepeat, uvSpeed, fade;
    }
}
