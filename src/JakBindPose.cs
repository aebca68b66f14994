using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JakSurvivor
{
    // ModelLocator's automatic scale ratio uses lossy scales, so bone differences in the model's
    // rotation and position become scale errors. Meshes deformed by missing bone transforms keep
    // that scale in their bone matrices, which is the "18x Jak" bug; equipment displays need the
    // same effective scale to look like their normal Commando size. The model root supplies the
    // common skeletal scale and the bind poses below supply each bone's own rotation/position.
    internal sealed class JakBindPose
    {
        private readonly Transform root;
        private readonly Matrix4x4 units;
        private readonly Dictionary<Transform, Matrix4x4> bones = new Dictionary<Transform, Matrix4x4>();

        /// <summary>
        /// Keeps the first bind pose seen for a bone shared by several renderers; null bone slots
        /// are skipped.
        /// </summary>
        public JakBindPose(Transform root)
        {
            this.root = root;
            foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.sharedMesh))
            {
                var poses = renderer.sharedMesh.bindposes;
                for (var i = 0; i < poses.Length; i++)
                    if (renderer.bones[i] && !bones.ContainsKey(renderer.bones[i]))
                        bones.Add(renderer.bones[i], Local(renderer.transform) * poses[i].inverse);
            }
            // Uses the median ratio, so a few bones with odd rotation do not skew the common
            // scale. An empty skeleton leaves this array empty and the index below throws.
            var ratios = bones.Select(p => Local(p.Key).lossyScale.x / p.Value.lossyScale.x)
                .OrderBy(r => r).ToArray();
            units = Matrix4x4.Scale(Vector3.one * ratios[ratios.Length / 2]);
        }

        public bool IsBone(Transform node) => bones.ContainsKey(node);

        public Matrix4x4 this[Transform node]
        {
            get
            {
                // Walks up to the nearest bound ancestor, stopping at the root; nodes under no
                // bone fall back to their plain root-relative matrix.
                for (var current = node; current && current != root; current = current.parent)
                    if (bones.TryGetValue(current, out var bind))
                        return units * bind * current.worldToLocalMatrix * node.localToWorldMatrix;
                return Local(node);
            }
        }

        /// <summary>
        /// Renderer meshes get the same common scale as bones so displays match.
        /// </summary>
        public Matrix4x4 Mesh(Renderer renderer) => units * Local(renderer.transform);
        private Matrix4x4 Local(Transform node) => root.worldToLocalMatrix * node.localToWorldMatrix;
    }
}
