/*
 * Declares a point-to-candidate visibility query and a two-integer focus record.
 */
using System.Runtime.Serialization.Json;
using System.Linq;
using System.Numerics;

namespace JakSurvivor;

internal interface IArcWorld { bool Visible(Vector3 from, int candidate); }
internal struct ArcFocus { internal int Health; internal int Box; }
