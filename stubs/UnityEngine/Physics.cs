// Stand-in for the Unity engine's physics queries (no simulation) and drawing data: colliders, rigidbodies, meshes, renderers and materials.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal virtual bool Cruza(Ray ray, out float distance) => bounds.IntersectRay(ray, out distance);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // The collider's box in its transform's space, seen from the world.
        public override Bounds bounds => Bounds.Through(new Bounds(center, size), transform.localToWorldMatrix);

        // The ray is tested against the turned box itself: in the box's space the distance along
        // the ray stays the same.
        internal override bool Cruza(Ray ray, out float distance)
        {
            Matrix4x4 inversa = transform.worldToLocalMatrix;
            Ray local = new Ray { origin = inversa.MultiplyPoint3x4(ray.origin), direction = inversa.MultiplyVector(ray.direction) };
            return new Bounds(center, size).IntersectRay(local, out distance);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public float mass = 1f;

        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        /// <summary>
        /// UseGlobal leaves triggers out in this stub, while Unity's default global setting lets
        /// queries hit them.
        /// </summary>
        static IEnumerable<Collider> Colliders(QueryTriggerInteraction triggers) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (!c.isTrigger || triggers == QueryTriggerInteraction.Collide));

        /// <summary>
        /// layerMask is ignored here, and a collider the ray starts inside is hit at distance 0;
        /// Unity filters by layer and misses colliders that contain the ray's origin.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var golpes = new List<RaycastHit>();
            foreach (Collider c in Colliders(queryTriggerInteraction))
            {
                if (c.Cruza(ray, out float d) && d <= maxDistance)
                {
                    golpes.Add(new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d) });
                }
            }
            return golpes.ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] golpes = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = golpes.OrderBy(g => g.distance).FirstOrDefault();
            return golpes.Length > 0;
        }

        // The turned box is tested through the world box around it.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Bounds caja = Bounds.Through(new Bounds(Vector3.zero, halfExtents * 2f), Matrix4x4.TRS(center, orientation, Vector3.one));
            return Colliders(queryTriggerInteraction).Where(c => caja.Intersects(c.bounds)).ToArray();
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];

        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                return Bounds.Through(mf.sharedMesh.bounds, transform.localToWorldMatrix);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Material : Object
    {
        readonly Dictionary<string, object> propiedades = new Dictionary<string, object>();

        // Only what the material's shader holds.
        internal Material(string name, params string[] properties)
        {
            this.name = name;
            foreach (string p in properties) propiedades[p] = p == "_Color" ? (object)new Color(0.5f, 0.5f, 0.5f) : 0f;
        }

        public bool HasProperty(string name) => propiedades.ContainsKey(name);
        public void SetFloat(string name, float value) { if (HasProperty(name)) propiedades[name] = value; }
        public float GetFloat(string name) => HasProperty(name) ? (float)propiedades[name] : 0f;

        public Color color
        {
            get => HasProperty("_Color") ? (Color)propiedades["_Color"] : default;
            set { if (HasProperty("_Color")) propiedades["_Color"] = value; }
        }
    }
}
