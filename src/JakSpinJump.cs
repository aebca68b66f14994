using RoR2;
using UnityEngine;

namespace JakSurvivor;

// The transition captured when an input arrives, not a level read later by a state method.
public enum JakSpinJump : byte { Normal, CancelSpin, Ignored }
