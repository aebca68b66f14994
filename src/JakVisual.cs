/*
 * Declares integer enums for dark-event kinds and board phases, effect-format version and clock
 * constants, and a six-float eye pose.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Numerics;

namespace JakSurvivor;

public enum JakDarkEventKind : int { Sparkle, Probe, Between, DarkTint, ShockTint, End }
public enum JakBoardPhase : int { Off, Riding, Dismounting }

internal static class JakEffectsFormat
{
  internal const int Version = 4, ClockHz = 300;
}

public struct JakEyeState { public float X, Y, Lid, IrisScale, PupilScale, LidScale; }
