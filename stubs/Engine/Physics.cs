// Stand-in for Unity's physics and camera: colliders as world-aligned boxes, ray and sphere casts
// by layer mask, CharacterController that stands on colliders, Camera.main and viewport rays.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class Collider : Behaviour
    {
        public Vector3 center;
        internal virtual Vector3 LocalSize => Vector3.one;
        internal (Vector3 min, Vector3 max) Box
        {
            get
            {
                // The box spans the collider's extent along world axes and ignores rotation, so a
                // rotated box or a capsule's rounded ends are not shaped as in Unity, where
                // colliders turn with their transform.
                var c = transform.TransformPoint(center);
                var s = Vector3.Scale(transform.lossyScale, LocalSize) * 0.5f;
                s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
                return (c - s, c + s);
            }
        }
    }
    public partial class BoxCollider : Collider { public Vector3 size = Vector3.one; internal override Vector3 LocalSize => size; }
    public partial class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        internal override Vector3 LocalSize => new Vector3(radius * 2, height, radius * 2);
    }

    /// <summary>Moves its transform; lands on and stands on the top of other colliders below it.</summary>
    public partial class CharacterController : CapsuleCollider
    {
        public bool isGrounded { get; private set; }
        /// <summary>
        /// Nothing blocks this motion sideways or upward; only a downward move lands on a box top,
        /// and no CollisionFlags come back. Unity's CharacterController.Move slides along any
        /// collider in the way and returns those flags.
        /// </summary>
        public void Move(Vector3 motion)
        {
            var from = transform.position;
            var to = from + motion;
            float foot = center.y - height / 2f;
            isGrounded = false;
            if (motion.y <= 0)
                foreach (var col in Physics.Colliders(-1))
                {
                    if (col.transform.root == transform.root) continue;
                    var (min, max) = col.Box;
                    if (to.x < min.x || to.x > max.x || to.z < min.z || to.z > max.z) continue;
                    if (from.y + foot >= max.y - 0.05f && to.y + foot <= max.y + 0.01f) { to.y = max.y - foot; isGrounded = true; }
                }
            transform.position = to;
        }
    }

    public partial struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        internal static IEnumerable<Collider> Colliders(int mask) =>
            Scene.ActiveComponents<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0);

        /// <summary>Slab test of a ray against a box grown by radius; the hit's normal is the face it enters.</summary>
        static bool Cast(Vector3 o, Vector3 d, float radius, float maxDist, int mask, List<RaycastHit> hits, bool firstOnly)
        {
            d = d.normalized;
            foreach (var col in Colliders(mask))
            {
                var (min, max) = col.Box;
                min -= Vector3.one * radius; max += Vector3.one * radius;
                // Because tmin starts at 0, a ray whose origin lies inside a box hits it at
                // distance 0 with normal -d. Unity's Raycast does not report colliders the ray
                // starts inside.
                float tmin = 0, tmax = maxDist; int axis = -1;
                bool miss = false;
                for (int a = 0; a < 3 && !miss; a++)
                {
                    float oa = a == 0 ? o.x : a == 1 ? o.y : o.z, da = a == 0 ? d.x : a == 1 ? d.y : d.z;
                    float mn = a == 0 ? min.x : a == 1 ? min.y : min.z, mx = a == 0 ? max.x : a == 1 ? max.y : max.z;
                    if (Math.Abs(da) < 1e-8f) { if (oa < mn || oa > mx) miss = true; continue; }
                    float t1 = (mn - oa) / da, t2 = (mx - oa) / da;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tmin) { tmin = t1; axis = a; }
                    if (t2 < tmax) tmax = t2;
                    if (tmin > tmax) miss = true;
                }
                if (miss) continue;
                var n = Vector3.zero;
                if (axis == 0) n.x = -Math.Sign(d.x); else if (axis == 1) n.y = -Math.Sign(d.y); else if (axis == 2) n.z = -Math.Sign(d.z); else n = -d;
                hits.Add(new RaycastHit { point = o + d * tmin, normal = n, distance = tmin, collider = col });
            }
            if (firstOnly && hits.Count > 1) { var best = hits.OrderBy(h => h.distance).First(); hits.Clear(); hits.Add(best); }
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask = DefaultRaycastLayers)
        {
            var hits = new List<RaycastHit>();
            bool any = Cast(origin, direction, 0, maxDistance, layerMask, hits, true);
            hit = any ? hits[0] : default;
            return any;
        }
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask = DefaultRaycastLayers) => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            bool any = Cast(origin, direction, radius, maxDistance, layerMask, hits, true);
            hit = any ? hits[0] : default;
            return any;
        }
        /// <summary>Fills results with up to its length of hits, in no particular order.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            Cast(origin, direction, 0, maxDistance, layerMask, hits, false);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask) => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask);
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;
        public static Camera main => Scene.ActiveComponents<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public Ray ViewportPointToRay(Vector3 p)
        {
            float tan = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            var local = new Vector3((p.x * 2 - 1) * tan * aspect, (p.y * 2 - 1) * tan, 1);
            // The ray starts at the camera's position, not on its near plane as in Unity, and
            // aspect keeps its field value rather than following the screen size.
            return new Ray(transform.position, transform.rotation * local);
        }
    }
}
