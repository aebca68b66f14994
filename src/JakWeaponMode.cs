/*
 * Declares the three weapon modes as integer enum values, Blaster first.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Numerics;
using RoR2;

namespace JakSurvivor;

public enum JakWeaponMode : int { Blaster, ArcWielder, WaveConcussor }
