// Stand-in for the Unity engine (Physics, colliders, Rigidbody, LayerMask, RaycastHit): plain data holders.
// No physics solving: casts and overlaps find the enabled colliders (of active objects, in the layer mask) whose
// bounds the ray or shape crosses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public class Collider : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; }
        }

        /// <summary>Plain: the world box the collider takes, from its transform and size.</summary>
        public virtual Bounds bounds
        {
            // A collider type without its own override is a point at its transform here; Unity
            // gives the box of its real shape.
            get { return new Bounds(transform.position, Vector3.zero); }
        }

        /// <summary>Plain: the closest point of the collider's bounds.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            return bounds.ClosestPoint(position);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        public override Bounds bounds
        {
            get
            {
                float width = radius * 2f;
                float length = Mathf.Max(height, width);
                Vector3 size = new Vector3(direction == 0 ? length : width, direction == 1 ? length : width, direction == 2 ? length : width);
                // Rotation is left out, so a turned capsule or box keeps unrotated extents;
                // Unity's bounds enclose the rotated shape.
                return new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size));
            }
        }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;

        public override Bounds bounds
        {
            // Each axis scales on its own and no center is added; Unity's sphere radius uses the
            // largest absolute scale.
            get { return new Bounds(transform.position, Vector3.Scale(transform.lossyScale, Vector3.one * (radius * 2f))); }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get { return new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size)); }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public float mass = 1f;

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;

        public Transform transform
        {
            // Unity returns the hit rigidbody's transform when the collider has one; here it is
            // always the collider's own.
            get { return collider != null ? collider.transform : null; }
        }
    }

    public struct LayerMask
    {
        // Layer names: the engine's built-in ones; any other name gets the next free layer the first time it is asked for.
        private static readonly List<string> s_names = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI"
        };

        private int m_Mask;

        public int value
        {
            get { return m_Mask; }
            set { m_Mask = value; }
        }

        public static implicit operator int(LayerMask mask)
        {
            return mask.m_Mask;
        }

        public static implicit operator LayerMask(int intVal)
        {
            return new LayerMask { m_Mask = intVal };
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            lock (s_names)
            {
                int index = s_names.IndexOf(layerName);
                if (index >= 0)
                {
                    return index;
                }
                if (s_names.Count >= 32)
                {
                    return -1;
                }
                // Unity returns -1 for a name not defined in the project; it never adds one.
                s_names.Add(layerName);
                return s_names.Count - 1;
            }
        }

        public static string LayerToName(int layer)
        {
            lock (s_names)
            {
                return layer >= 0 && layer < s_names.Count ? s_names[layer] : "";
            }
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

    public static class Physics
    {
        /// <summary>The colliders whose bounds, grown by radius, the ray from origin crosses within maxDistance,
        /// nearest first; a ray that starts inside the bounds hits at distance 0.</summary>
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            float[] from = { origin.x, origin.y, origin.z };
            float[] way = { dir.x, dir.y, dir.z };
            foreach (Object live in Object.s_live.ToArray())
            {
                if (!(live is Collider collider) || !collider.enabled || !collider.gameObject.activeInHierarchy
                    || (layerMask & (1 << collider.gameObject.layer)) == 0)
                {
                    continue;
                }
                Vector3 grow = Vector3.one * radius;
                Vector3 min = collider.bounds.min - grow;
                Vector3 max = collider.bounds.max + grow;
                float[] low = { min.x, min.y, min.z };
                float[] high = { max.x, max.y, max.z };
                // Unity's raycasts skip a collider whose shape contains the origin; this start
                // value reports it.
                float enter = 0f;
                float exit = maxDistance;
                int face = -1;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    if (Mathf.Abs(way[axis]) < 1e-6f)
                    {
                        exit = from[axis] >= low[axis] && from[axis] <= high[axis] ? exit : -1f;
                        continue;
                    }
                    float near = ((way[axis] > 0f ? low[axis] : high[axis]) - from[axis]) / way[axis];
                    float far = ((way[axis] > 0f ? high[axis] : low[axis]) - from[axis]) / way[axis];
                    if (near > enter)
                    {
                        enter = near;
                        face = axis;
                    }
                    exit = Mathf.Min(exit, far);
                }
                if (enter > exit)
                {
                    continue;
                }
                float[] normal = new float[3];
                if (face >= 0)
                {
                    normal[face] = -Mathf.Sign(way[face]);
                }
                hits.Add(new RaycastHit
                {
                    point = origin + dir * enter,
                    normal = new Vector3(normal[0], normal[1], normal[2]),
                    distance = enter,
                    collider = collider
                });
            }
            // Unity gives RaycastAll results in no set order; here every cast is sorted.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            List<RaycastHit> hits = Cast(origin, direction, 0f, maxDistance, layerMask);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, layerMask);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, direction, 0f, maxDistance, layerMask).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(origin, direction, 0f, maxDistance, layerMask);
            int count = Mathf.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, direction, radius, maxDistance, layerMask).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            // Unity tests the real sphere; here a position inside the bounds grown by radius
            // counts, even near a corner farther than radius away.
            return Cast(position, Vector3.up, radius, 0f, layerMask).ConvertAll(hit => hit.collider).ToArray();
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(point0, point1 - point0, radius, Vector3.Distance(point0, point1), layerMask);
            int count = Mathf.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++)
            {
                results[i] = hits[i].collider;
            }
            return count;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask)
        {
            return Cast(start, end - start, radius, Vector3.Distance(start, end), layerMask).Count > 0;
        }
    }
}
