// Stand-in for the host: the Unity engine's Rigidbody. A non-kinematic body falls under
// Physics.gravity and moves by its velocity each fixed step (no collision response).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float mass = 1f;
        public float drag;
        public bool useGravity = true;
        public bool isKinematic;

        private static readonly List<Rigidbody> all = new List<Rigidbody>();

        static Rigidbody() { PlayerLoop.onFixedUpdate += StepAll; }
        public Rigidbody() { all.Add(this); }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 target) => transform.position = target;
        public void MoveRotation(Quaternion target) => transform.rotation = target;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.Force: velocity += force * (dt / mass); break;
                case ForceMode.Acceleration: velocity += force * dt; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.VelocityChange: velocity += force; break;
            }
        }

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
