// Stand-in for the Unity engine's physics queries (UnityEngine.dll can't be had here).
// Computes for real over the enabled box colliders of active objects, oriented and scaled by their transforms.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            return transform.position;
        }

        /// <summary>The world box that holds a box of this size at center in t's space.</summary>
        protected static Bounds WorldBounds(Transform t, Vector3 center, Vector3 size)
        {
            Bounds result = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sign = new Vector3((corner & 1) == 0 ? -0.5f : 0.5f, (corner & 2) == 0 ? -0.5f : 0.5f, (corner & 4) == 0 ? -0.5f : 0.5f);
                result.Encapsulate(t.TransformPoint(center + Vector3.Scale(sign, size)));
            }
            return result;
        }

        internal virtual bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            return false;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = new Vector3(1f, 1f, 1f);

        public override Bounds bounds { get { return WorldBounds(transform, center, size); } }

        /// <summary>The point itself when inside the box, else the nearest point on its surface.</summary>
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position) - center;
            Vector3 half = size * 0.5f;
            Vector3 clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return transform.TransformPoint(center + clamped);
        }

        /// <summary>Slab test in the box's own space; a ray that starts inside the box does not hit it, as in Unity.</summary>
        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            float[] localOrigin = ToArray(transform.InverseTransformPoint(origin) - center);
            float[] localDirection = ToArray(transform.InverseTransformVector(direction));
            float[] half = ToArray(size * 0.5f);

            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            int enterAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(localDirection[axis]) < 1e-9f)
                {
                    if (Math.Abs(localOrigin[axis]) > half[axis])
                    {
                        return false;
                    }
                    continue;
                }

                float near = (-Math.Sign(localDirection[axis]) * half[axis] - localOrigin[axis]) / localDirection[axis];
                float far = (Math.Sign(localDirection[axis]) * half[axis] - localOrigin[axis]) / localDirection[axis];
                if (near > enter)
                {
                    enter = near;
                    enterAxis = axis;
                }
                exit = Math.Min(exit, far);
            }

            if (enterAxis < 0 || enter < 0f || enter > exit || enter > maxDistance)
            {
                return false;
            }

            float[] localNormal = new float[3];
            localNormal[enterAxis] = -Math.Sign(localDirection[enterAxis]);
            hit.point = origin + direction * enter;
            hit.normal = transform.TransformDirection(new Vector3(localNormal[0], localNormal[1], localNormal[2])).normalized;
            hit.distance = enter;
            hit.collider = this;
            return true;
        }

        private static float[] ToArray(Vector3 v)
        {
            return new[] { v.x, v.y, v.z };
        }
    }

    /// <summary>Has no shape here: queries pass through it. Its bounds hold its mesh's bounds.</summary>
    public sealed class MeshCollider : Collider
    {
        public bool convex;
        public Mesh sharedMesh;

        public override Bounds bounds
        {
            get { return sharedMesh != null ? WorldBounds(transform, sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds; }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>
        /// Raycast picks its nearest hit from at most these 64 hits, which come in no order, so
        /// with more colliders on the ray the nearest can be left out. Unity's Physics.Raycast has
        /// no such cap.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[64];

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            bool found = false;
            int count = RaycastNonAlloc(origin, direction, s_hits, maxDistance, layerMask);
            for (int i = 0; i < count; i++)
            {
                if (!found || s_hits[i].distance < hitInfo.distance)
                {
                    hitInfo = s_hits[i];
                    found = true;
                }
            }

            return found;
        }

        /// <summary>Every hit along the ray, in no particular order.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
        {
            Vector3 unitDirection = direction.normalized;
            int count = 0;
            foreach (Collider collider in QueriedColliders(layerMask))
            {
                RaycastHit hit;
                if (count < results.Length && collider.Raycast(origin, unitDirection, maxDistance, out hit))
                {
                    results[count++] = hit;
                }
            }

            return count;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int count = 0;
            foreach (Collider collider in QueriedColliders(layerMask))
            {
                // Only box colliders are reported here, so a mesh collider never overlaps the
                // sphere. Unity's overlap query reports colliders of any shape.
                if (count < results.Length && collider is BoxCollider && Vector3.Distance(collider.ClosestPoint(position), position) <= radius)
                {
                    results[count++] = collider;
                }
            }

            return count;
        }

        private static System.Collections.Generic.IEnumerable<Collider> QueriedColliders(int layerMask)
        {
            foreach (Collider collider in GameObject.FindActiveComponents<Collider>())
            {
                if (collider.enabled && (layerMask & (1 << collider.gameObject.layer)) != 0)
                {
                    yield return collider;
                }
            }
        }
    }

    public static class LayerMask
    {
        private static readonly string[] s_layerNames = new string[32];

        static LayerMask()
        {
            s_layerNames[0] = "Default";
            s_layerNames[4] = "Water";
            s_layerNames[5] = "UI";
            s_layerNames[9] = "character";
            s_layerNames[10] = "piece";
            s_layerNames[11] = "terrain";
            s_layerNames[13] = "ghost";
            s_layerNames[15] = "static_solid";
            s_layerNames[16] = "piece_nonsolid";
        }

        public static int NameToLayer(string layerName)
        {
            return Array.IndexOf(s_layerNames, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }

            return mask;
        }
    }
}
