// Stand-in for Unity's physics (LayerMask, Collider, Rigidbody, Physics queries): colliders are
// spheres and capsules in the world; Raycast and OverlapSphereNonAlloc look at those on the
// layers asked for, within the distance asked for. Layer names are Valheim's.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64 }

    public struct LayerMask
    {
        private static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            s_names[0] = "Default"; s_names[9] = "character"; s_names[10] = "piece"; s_names[11] = "terrain";
            s_names[12] = "item"; s_names[15] = "static_solid"; s_names[16] = "piece_nonsolid"; s_names[20] = "Default_small";
        }
        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public RigidbodyConstraints constraints;
        public Vector3 linearVelocity, angularVelocity;
    }

    public abstract class Collider : Component
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal abstract float Reach { get; }
        internal Vector3 WorldCenter => transform.TransformPoint(center);

        private void OnEnable() => Physics.s_colliders.Add(this);
        private void OnDisable() => Physics.s_colliders.Remove(this);
    }

    public class SphereCollider : Collider
    {
        internal override float Reach => radius;
    }

    public class CapsuleCollider : Collider
    {
        public float height = 2f;
        /// <summary>
        /// A capsule is treated as a sphere of this reach in both queries, while Unity tests the
        /// true capsule shape.
        /// </summary>
        internal override float Reach => Mathf.Max(radius, height * 0.5f);
    }

    public static class Physics
    {
        internal static readonly List<Collider> s_colliders = new List<Collider>();

        private static bool OnMask(Collider c, int mask) => c && (mask & (1 << c.gameObject.layer)) != 0;

        /// <summary>
        /// A ray that starts inside a collider counts as a hit here, while Unity's Raycast does not
        /// detect colliders that contain the ray's origin.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            direction = direction.normalized;
            foreach (var c in s_colliders)
            {
                if (!OnMask(c, layerMask)) continue;
                Vector3 to = c.WorldCenter - origin;
                float along = Vector3.Dot(to, direction);
                float miss2 = to.sqrMagnitude - along * along, r = c.Reach;
                if (miss2 > r * r) continue;
                float enter = along - Mathf.Sqrt(r * r - miss2);
                if (enter <= maxDistance && along + Mathf.Sqrt(r * r - miss2) >= 0f) return true;
            }
            return false;
        }

        /// <summary>
        /// queryTriggerInteraction is ignored, while Unity uses it to decide whether trigger
        /// colliders are returned.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (var c in s_colliders)
            {
                if (n >= results.Length) break;
                if (!OnMask(c, layerMask)) continue;
                if (Vector3.Distance(position, c.WorldCenter) <= radius + c.Reach) results[n++] = c;
            }
            return n;
        }
    }
}
