// Stand-in for the Unity engine's physics queries: box and sphere colliders (a mesh collider is
// tested as its box), ray casts against them, layers by name. Nothing moves; no simulation runs.
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;

        public Rigidbody rigidbody => collider == null ? null : collider.GetComponentInParent<Rigidbody>();
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Quaternion rot = transform.rotation;
            Quaternion inverse = Quaternion.Inverse(rot);
            Vector3 origin = inverse * (ray.origin - transform.position) - center;
            // A ray that starts inside the collider does not hit it, as in Unity.
            if (!LocalRaycast(origin, inverse * ray.direction, out float distance, out Vector3 normal) || distance > maxDistance)
                return false;
            hitInfo = new RaycastHit { point = ray.origin + ray.direction * distance, normal = rot * normal, distance = distance, collider = this };
            return true;
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            Quaternion rot = transform.rotation;
            Vector3 middle = transform.position + rot * center;
            return middle + rot * LocalClosest(Quaternion.Inverse(rot) * (position - middle));
        }

        protected abstract bool LocalRaycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal);
        protected abstract Vector3 LocalClosest(Vector3 p);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        protected override bool LocalRaycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            float near = 0f, far = float.MaxValue;
            normal = Vector3.zero;
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                float half = size[i] * 0.5f;
                if (Mathf.Abs(direction[i]) < 1e-8f)
                {
                    if (origin[i] < -half || origin[i] > half)
                        return false;
                    continue;
                }
                float enter = (-half - origin[i]) / direction[i];
                float exit = (half - origin[i]) / direction[i];
                float side = -1f;
                if (enter > exit)
                {
                    (enter, exit) = (exit, enter);
                    side = 1f;
                }
                if (enter > near)
                {
                    near = enter;
                    normal = Vector3.zero;
                    normal[i] = side;
                }
                far = Mathf.Min(far, exit);
                if (near > far)
                    return false;
            }
            distance = near;
            return normal.sqrMagnitude > 0f;
        }

        protected override Vector3 LocalClosest(Vector3 p)
        {
            for (int i = 0; i < 3; i++)
                p[i] = Mathf.Clamp(p[i], -size[i] * 0.5f, size[i] * 0.5f);
            return p;
        }
    }

    /// <summary>Tested as its box: set size to the mesh's bounds.</summary>
    public class MeshCollider : BoxCollider
    {
        public bool convex;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;

        protected override bool LocalRaycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            float b = Vector3.Dot(origin, direction);
            float c = origin.sqrMagnitude - radius * radius;
            if (c <= 0f || b * b - c < 0f)
                return false;
            distance = -b - Mathf.Sqrt(b * b - c);
            normal = (origin + direction * distance).normalized;
            return distance >= 0f;
        }

        protected override Vector3 LocalClosest(Vector3 p) => p.magnitude <= radius ? p : p.normalized * radius;
    }

    public class Rigidbody : Component { }

    public class Joint : Component { }

    public static class LayerMask
    {
        /// <summary>Unity's built-in layers; the host's part names the game's own.</summary>
        public static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI",
            null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => names[layer] ?? "";
    }

    public static class Physics
    {
        /// <summary>The nearest hit over the enabled colliders of active objects in the mask.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            var ray = new Ray(origin, direction);
            foreach (GameObject go in Engine.Objects)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
                    continue;
                foreach (Collider c in go.components.OfType<Collider>())
                {
                    // UseGlobal hits triggers the same way Collide does. This stub has no
                    // Physics.queriesHitTriggers setting, which is what Unity reads for UseGlobal
                    // and which is on by default.
                    if (!c.enabled || (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                        continue;
                    if (c.Raycast(ray, out RaycastHit hit, maxDistance) && (!found || hit.distance < hitInfo.distance))
                    {
                        hitInfo = hit;
                        found = true;
                    }
                }
            }
            return found;
        }
    }
}
