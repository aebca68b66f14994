// Stand-in for the host: the Unity engine's Rigidbody. A non-kinematic body falls under
// Physics.gravity and moves by its velocity each fixed step (no collision response).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        public Vector3 velocity;
        public float drag;
        public bool useGravity = true;
        public bool isKinematic;

        private static readonly List<Rigidbody> all = new List<Rigidbody>();

        static Rigidbody() { PlayerLoop.onFixedUpdate += StepAll; }
        public Rigidbody() { all.Add(this); }

        private static void StepAll()
        {
            all.RemoveAll(b => !b);
            float dt = Time.fixedDeltaTime;
            foreach (Rigidbody body in all.ToArray())
            {
                if (!body || body.isKinematic || !body.gameObject.activeInHierarchy) continue;
                if (body.useGravity) body.velocity += Physics.gravity * dt;
                if (body.drag > 0f) body.velocity *= Mathf.Clamp01(1f - body.drag * dt);
                body.transform.position += body.velocity * dt;
            }
        }
    }
}
