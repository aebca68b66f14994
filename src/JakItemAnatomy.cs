/*
 * Builds an orientation for a named body anchor from point positions the caller supplies. Each
 * anchor maps to a root and tip pair whose difference is its forward axis. Up is the cross product
 * of the left-to-right spread of arms and thighs with pelvis-to-head, projected off forward. Base
 * returns identity, and Root and Axis accept only keys in Axes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JakSurvivor
{
        internal static class JakItemAnatomy
        {
                public const string Base = "Base";
                public const string Core = "Core";

                private static readonly Dictionary<string, (string, string)> Axes = new Dictionary<string, (string, string)>
                {
                        // Head, chest and pelvis share the pelvis-to-head axis, while hands and
                        // feet reuse their forearm or calf segment.
                        ["Head"] = ("Pelvis", "Head"),
                        ["Chest"] = ("Pelvis", "Head"),
                        ["Pelvis"] = ("Pelvis", "Head"),
                        ["UpperArmL"] = ("UpperArmL", "LowerArmL"),
                        ["UpperArmR"] = ("UpperArmR", "LowerArmR"),
                        ["LowerArmL"] = ("LowerArmL", "HandL"),
                        ["LowerArmR"] = ("LowerArmR", "HandR"),
                        ["HandL"] = ("LowerArmL", "HandL"),
                        ["HandR"] = ("LowerArmR", "HandR"),
                        ["ThighL"] = ("ThighL", "CalfL"),
                        ["ThighR"] = ("ThighR", "CalfR"),
                        ["CalfL"] = ("CalfL", "FootL"),
                        ["CalfR"] = ("CalfR", "FootR"),
                        ["FootL"] = ("CalfL", "FootL"),
                        ["FootR"] = ("CalfR", "FootR")
                };

                public static IEnumerable<string> Anchors => Axes.Keys;

                /// <summary>
                /// at must return a position for every bone name used here: the anchor's pair plus
                /// both upper arms, both thighs, Head and Pelvis.
                /// </summary>
                public static Quaternion Frame(string anchor, Func<string, Vector3> at)
                {
                        if (anchor == Base) return Quaternion.identity;
                        Vector3 forward = Axis(anchor, at);
                        // Right minus left for the arms and thighs, summed.
                        Vector3 across = at("UpperArmR") - at("UpperArmL") + at("ThighR") - at("ThighL");
                        // The up hint is made perpendicular to forward before LookRotation uses
                        // it.
                        return Quaternion.LookRotation(forward, Vector3.ProjectOnPlane(Vector3.Cross(across, at("Head") - at("Pelvis")), forward));
                }

                public static string Root(string anchor) => Axes[anchor].Item1;

                public static Vector3 Axis(string anchor, Func<string, Vector3> at)
                {
                        var (root, point) = Axes[anchor];
                        return at(point) - at(root);
                }
        }
}
