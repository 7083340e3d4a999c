// Stand-in for the Unity engine's physics (UnityEngine): colliders, bodies, layers and queries over box colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        // Queries walk these rather than every object.
        internal static readonly List<BoxCollider> boxes = new List<BoxCollider>();

        /// <summary>
        /// Only box colliders register here, so Raycast and CheckBox never see a MeshCollider or
        /// any other collider shape, unlike Unity, which queries every enabled collider.
        /// </summary>
        public BoxCollider()
        {
            boxes.Add(this);
        }

        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }

        // The box in world space: centre, unit axes and half extents.
        internal void World(out Vector3 middle, out Vector3[] axes, out Vector3 half)
        {
            Quaternion rotation = transform.rotation;
            middle = transform.TransformPoint(center);
            axes = new[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
            Vector3 scaled = Vector3.Scale(size, transform.lossyScale) * .5f;
            half = new Vector3(Math.Abs(scaled.x), Math.Abs(scaled.y), Math.Abs(scaled.z));
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Nothing simulates bodies in this stub: no step applies gravity or moves them, so
        /// isKinematic and useGravity are only stored, unlike Unity.
        /// </summary>
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Layer numbers come from this fixed table rather than from the project's layer settings;
        /// any other name gives -1, as Unity does for an undefined layer.
        /// </summary>
        static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "Props", 6 }, { "Room", 8 }, { "InteractableObject", 9 }, { "Colliders", 11 }, { "ScanNode", 22 }
        };

        public static int NameToLayer(string layerName) => Layers.TryGetValue(layerName, out int layer) ? layer : -1;
    }

    public static class Physics
    {
        /// <summary>
        /// UseGlobal is treated as Collide here, which matches Unity only while its global
        /// queriesHitTriggers setting stays on.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            direction.Normalize();
            bool found = false;
            foreach (BoxCollider box in Colliders(layerMask, queryTriggerInteraction))
            {
                box.World(out Vector3 middle, out Vector3[] axes, out Vector3 half);
                float[] extent = { half.x, half.y, half.z };
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                Vector3 normal = Vector3.zero;
                bool miss = false;
                // Slabs along each box axis; a ray that starts inside a box does not hit it, as in the engine.
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float offset = Vector3.Dot(origin - middle, axes[i]), speed = Vector3.Dot(direction, axes[i]);
                    if (Math.Abs(speed) < 1e-8f)
                    {
                        miss = Math.Abs(offset) > extent[i];
                        continue;
                    }
                    float near = (-extent[i] - offset) / speed, far = (extent[i] - offset) / speed;
                    if (near > far) (near, far) = (far, near);
                    if (near > enter)
                    {
                        enter = near;
                        normal = axes[i] * (speed > 0 ? -1 : 1);
                    }
                    exit = Math.Min(exit, far);
                }
                if (miss || enter > exit || enter < 0 || enter > maxDistance || found && enter >= hitInfo.distance) continue;
                hitInfo = new RaycastHit { point = origin + direction * enter, normal = normal, distance = enter, collider = box };
                found = true;
            }
            return found;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3[] own = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            foreach (BoxCollider box in Colliders(layerMask, queryTriggerInteraction))
            {
                box.World(out Vector3 middle, out Vector3[] axes, out Vector3 half);
                if (Overlap(center, own, halfExtents, middle, axes, half)) return true;
            }
            return false;
        }

        static IEnumerable<BoxCollider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (BoxCollider box in BoxCollider.boxes)
            {
                if (box.destroyed || !box.enabled || !box.gameObject.activeInHierarchy || (layerMask & (1 << box.gameObject.layer)) == 0 || box.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                yield return box;
            }
        }

        // Separating-axis test of two oriented boxes: the 3 + 3 face axes and their 9 cross products.
        static bool Overlap(Vector3 ca, Vector3[] a, Vector3 ha, Vector3 cb, Vector3[] b, Vector3 hb)
        {
            List<Vector3> tests = new List<Vector3>(a);
            tests.AddRange(b);
            foreach (Vector3 i in a)
                foreach (Vector3 j in b)
                {
                    Vector3 cross = Vector3.Cross(i, j);
                    if (cross.sqrMagnitude > 1e-8f) tests.Add(cross);
                }
            Vector3 gap = cb - ca;
            foreach (Vector3 axis in tests)
            {
                float reach = Radius(axis, a, ha) + Radius(axis, b, hb);
                if (Math.Abs(Vector3.Dot(gap, axis)) > reach + 1e-6f) return false;
            }
            return true;
        }

        static float Radius(Vector3 axis, Vector3[] axes, Vector3 half)
        {
            return Math.Abs(Vector3.Dot(axis, axes[0])) * half.x + Math.Abs(Vector3.Dot(axis, axes[1])) * half.y + Math.Abs(Vector3.Dot(axis, axes[2])) * half.z;
        }
    }
}
