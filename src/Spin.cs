/*
 * Declares spin forms, ground and air variants of each, and ordered spin phases.
 */
using UnityEngine;

namespace JakSurvivor;

public enum JakSpinForm : byte { Yellow, Blue }
public enum JakSpinVariant : byte { GroundYellow, GroundBlue, AirYellow, AirBlue }
public enum JakSpinPhase : byte { Active, Unwind, Recovery, Done }
