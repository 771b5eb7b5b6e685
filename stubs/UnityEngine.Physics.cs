// Stand-in for the engine's physics (UnityEngine.PhysicsModule): colliders and layer masks, and
// ray casts / sphere checks done for real against the enabled colliders of active objects (box,
// sphere, capsule as its bounding box, mesh per triangle). No rigid-body simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers ray casts and overlap queries by scanning the enabled colliders of active objects,
    /// filtered by layer and trigger setting, and testing each one geometrically: boxes and
    /// capsules as oriented boxes, spheres exactly, and meshes triangle by triangle. Single-hit
    /// queries keep the nearest of all hits, and the NonAlloc forms copy as many hits as fit.
    /// Bodies never move on their own; only a character controller's Move changes a position.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        private static readonly string[] names = new string[32];

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        /// <summary>Stand-in setup: names a layer (the game's project settings do this).</summary>
        public static void SetLayerName(int layer, string name) => names[layer] = name;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public int triangleIndex { get; set; }
        public Vector2 textureCoord { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
    }

    public class PhysicMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public PhysicMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>World-space ray test; distance along the normalized direction.</summary>
        internal virtual bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            return false;
        }

        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) =>
            Cast(ray.origin, ray.direction.normalized, maxDistance, out hitInfo);

        /// <summary>An oriented box test shared by the box-like colliders.</summary>
        internal bool CastBox(Vector3 localCenter, Vector3 localSize, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var t = transform;
            var rotation = t.rotation;
            var scale = t.lossyScale;
            var center = t.TransformPoint(localCenter);
            var half = new Vector3(Mathf.Abs(localSize.x * scale.x), Mathf.Abs(localSize.y * scale.y), Mathf.Abs(localSize.z * scale.z)) * 0.5f;
            var inv = Quaternion.Inverse(rotation);
            var o = inv * (origin - center);
            var d = inv * direction;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axisMin = -1;
            float signMin = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < -half[i] || o[i] > half[i]) return false;
                    continue;
                }
                float t1 = (-half[i] - o[i]) / d[i];
                float t2 = (half[i] - o[i]) / d[i];
                float sign = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    sign = 1f;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    axisMin = i;
                    signMin = sign;
                }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            // A ray starting inside the box does not hit it (as the engine's casts).
            if (tMin < 0f || tMin > maxDistance || axisMin < 0) return false;
            var n = Vector3.zero;
            n[axisMin] = signMin;
            hit = new RaycastHit { point = origin + direction * tMin, normal = rotation * n, distance = tMin, collider = this };
            return true;
        }

        internal Vector3 ClosestOnBox(Vector3 localCenter, Vector3 localSize, Vector3 position)
        {
            var t = transform;
            var scale = t.lossyScale;
            var center = t.TransformPoint(localCenter);
            var half = new Vector3(Mathf.Abs(localSize.x * scale.x), Mathf.Abs(localSize.y * scale.y), Mathf.Abs(localSize.z * scale.z)) * 0.5f;
            var local = Quaternion.Inverse(t.rotation) * (position - center);
            local = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return center + t.rotation * local;
        }

        internal Bounds BoxBounds(Vector3 localCenter, Vector3 localSize)
        {
            var t = transform;
            var b = new Bounds(t.TransformPoint(localCenter + Vector3.Scale(localSize, new Vector3(-0.5f, -0.5f, -0.5f))), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                b.Encapsulate(t.TransformPoint(localCenter + Vector3.Scale(localSize, corner)));
            }
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => BoxBounds(center, size);
        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit) =>
            CastBox(center, size, origin, direction, maxDistance, out hit);
        public override Vector3 ClosestPoint(Vector3 position) => ClosestOnBox(center, size, position);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get
            {
                var s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (WorldRadius * 2f));

        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var c = transform.TransformPoint(center);
            float r = WorldRadius;
            var oc = origin - c;
            float b = Vector3.Dot(oc, direction);
            float q = oc.sqrMagnitude - r * r;
            if (q <= 0f) return false;
            float disc = b * b - q;
            if (disc < 0f) return false;
            float t = -b - Mathf.Sqrt(disc);
            if (t < 0f || t > maxDistance) return false;
            var p = origin + direction * t;
            hit = new RaycastHit { point = p, normal = (p - c).normalized, distance = t, collider = this };
            return true;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var c = transform.TransformPoint(center);
            var d = position - c;
            float r = WorldRadius;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        /// <summary>
        /// Hits, bounds and closest points all use this box, so rays and overlaps can touch the
        /// corner regions beyond the rounded ends, which Unity's true capsule shape would miss.
        /// </summary>
        private Vector3 BoxSize
        {
            get
            {
                var s = Vector3.one * (radius * 2f);
                s[direction] = Mathf.Max(height, radius * 2f);
                return s;
            }
        }

        public override Bounds bounds => BoxBounds(center, BoxSize);
        internal override bool Cast(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit) =>
            CastBox(center, BoxSize, origin, dir, maxDistance, out hit);
        public override Vector3 ClosestPoint(Vector3 position) => ClosestOnBox(center, BoxSize, position);
    }

    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// <summary>The player's capsule; its velocity and grounded state are what the last move left (set by the host's part).</summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 velocity { get; set; }
        public bool isGrounded { get; set; } = true;

        private Vector3 BoxSize => new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f);

        /// <summary>
        /// The motion is applied in full with no sweep against other colliders, the result is
        /// always None, and isGrounded is left as it was. Unity's Move stops at colliders in the
        /// way, reports the sides touched, and updates isGrounded.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
            return CollisionFlags.None;
        }

        public override Bounds bounds => BoxBounds(center, BoxSize);
        internal override bool Cast(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit) =>
            CastBox(center, BoxSize, origin, dir, maxDistance, out hit);
        public override Vector3 ClosestPoint(Vector3 position) => ClosestOnBox(center, BoxSize, position);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null) return base.bounds;
                var mb = sharedMesh.bounds;
                return BoxBounds(mb.center, mb.size);
            }
        }

        /// <summary>
        /// The convex flag is ignored here: the mesh is always tested triangle by triangle,
        /// one-sided. Unity instead tests a convex mesh collider against its convex hull.
        /// </summary>
        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (sharedMesh == null) return false;
            var vertices = sharedMesh.vertices;
            var triangles = sharedMesh.triangles;
            var uv = sharedMesh.uv;
            var t = transform;
            bool found = false;
            float best = maxDistance;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                var a = t.TransformPoint(vertices[triangles[i]]);
                var b = t.TransformPoint(vertices[triangles[i + 1]]);
                var c = t.TransformPoint(vertices[triangles[i + 2]]);
                var e1 = b - a;
                var e2 = c - a;
                var p = Vector3.Cross(direction, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-9f) continue;
                var normal = Vector3.Cross(e1, e2).normalized;
                // One-sided, as the engine's mesh colliders: only faces turned toward the ray.
                if (Vector3.Dot(normal, direction) >= 0f) continue;
                float inv = 1f / det;
                var s = origin - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                var q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(direction, q) * inv;
                if (v < 0f || u + v > 1f) continue;
                float dist = Vector3.Dot(e2, q) * inv;
                if (dist < 0f || dist > best) continue;
                best = dist;
                found = true;
                var bary = new Vector3(1f - u - v, u, v);
                var tex = uv.Length == vertices.Length
                    ? uv[triangles[i]] * bary.x + uv[triangles[i + 1]] * bary.y + uv[triangles[i + 2]] * bary.z
                    : Vector2.zero;
                hit = new RaycastHit
                {
                    point = origin + direction * dist, normal = normal, distance = dist, collider = this,
                    triangleIndex = i / 3, barycentricCoordinate = bary, textureCoord = tex,
                };
            }
            return found;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static bool queriesHitTriggers { get; set; } = true;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>The enabled colliders of active objects that a query with this mask may hit.</summary>
        internal static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide
                || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var go in GameObject.all.ToArray())
            {
                if (!go || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.components)
                {
                    if (c is Collider collider && collider && collider.enabled && (hitTriggers || !collider.isTrigger)) yield return collider;
                }
            }
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (c.Cast(origin, dir, maxDistance, out var hit)) hits.Add(hit);
            }
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            int n = Mathf.Min(hits.Length, results.Length);
            Array.Copy(hits, results, n);
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (var hit in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!found || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Mathf.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        /// <summary>
        /// A collider counts only when its nearest point to the box centre lies inside the box. A
        /// collider that touches a long box away from that point is missed. For example, with
        /// half-extents (10, 0.1, 0.1) and a unit sphere at (9, 1.05, 0), the sphere overlaps the
        /// box, but its nearest point is about (8.0, 0.93, 0), which is outside. Unity's overlap
        /// test is exact.
        /// </summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            var inv = Quaternion.Inverse(orientation);
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                var local = inv * (c.ClosestPoint(center) - center);
                if (Mathf.Abs(local.x) <= halfExtents.x && Mathf.Abs(local.y) <= halfExtents.y && Mathf.Abs(local.z) <= halfExtents.z) results[n++] = c;
            }
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
    }
}

namespace UnityEngine
{
    public struct QueryParameters
    {
        public int layerMask;
        public bool hitMultipleFaces;
        public QueryTriggerInteraction hitTriggers;
        public bool hitBackfaces;

        public QueryParameters(int layerMask = Physics.DefaultRaycastLayers, bool hitMultipleFaces = false,
            QueryTriggerInteraction hitTriggers = QueryTriggerInteraction.UseGlobal, bool hitBackfaces = false)
        {
            this.layerMask = layerMask;
            this.hitMultipleFaces = hitMultipleFaces;
            this.hitTriggers = hitTriggers;
            this.hitBackfaces = hitBackfaces;
        }
    }

    /// <summary>A batched ray cast; the stand-in casts the whole batch when it is scheduled.</summary>
    public struct RaycastCommand
    {
        public Vector3 from;
        public Vector3 direction;
        public float distance;
        public QueryParameters queryParameters;

        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance = float.MaxValue)
        {
            this.from = from;
            this.direction = direction;
            this.queryParameters = queryParameters;
            this.distance = distance;
        }

        /// <summary>
        /// hitBackfaces and hitMultipleFaces are ignored, so mesh hits stay one-sided and each
        /// command gets only its nearest hit. minCommandsPerJob and dependsOn have no effect. A
        /// command that hits nothing leaves a default hit, whose collider is null.
        /// </summary>
        public static Unity.Jobs.JobHandle ScheduleBatch(Unity.Collections.NativeArray<RaycastCommand> commands,
            Unity.Collections.NativeArray<RaycastHit> results, int minCommandsPerJob, Unity.Jobs.JobHandle dependsOn = default)
        {
            var colliders = new Dictionary<(int, QueryTriggerInteraction), List<Collider>>();
            for (int i = 0; i < commands.Length; i++)
            {
                var c = commands[i];
                var key = (c.queryParameters.layerMask, c.queryParameters.hitTriggers);
                if (!colliders.TryGetValue(key, out var list)) colliders[key] = list = Physics.Candidates(key.Item1, key.Item2).ToList();
                var dir = c.direction.normalized;
                RaycastHit best = default;
                bool found = false;
                foreach (var collider in list)
                {
                    if (collider.Cast(c.from, dir, c.distance, out var hit) && (!found || hit.distance < best.distance))
                    {
                        best = hit;
                        found = true;
                    }
                }
                results[i] = best;
            }
            return default;
        }
    }
}
