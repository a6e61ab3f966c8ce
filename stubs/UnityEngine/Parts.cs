// Stand-in for Unity's physics, rendering, input and navigation members that the plug-in
// calls. Physics queries test collider bounds; NavMesh treats every point as walkable
// ground and keeps the links it is given; Input reports keys a host has pressed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum KeyCode { None = 0, E = 101, LeftShift = 304, LeftControl = 306, LeftAlt = 308 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>World bounds: a point at the transform unless a shape gives it size.</summary>
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        /// <summary>
        /// Both methods answer from the axis-aligned bounds in this stub, whereas Unity finds the
        /// nearest point on the collider's own shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) { return bounds.ClosestPoint(position); }
        public Vector3 ClosestPointOnBounds(Vector3 position) { return bounds.ClosestPoint(position); }
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }

        public override Bounds bounds
        {
            // These bounds ignore the transform's scale and rotation and the capsule's direction,
            // while Unity's world bounds take all of them into account.
            get { return new Bounds(transform.TransformPoint(center), new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f)); }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// The transform's scale is used here but its rotation is not, whereas Unity widens the
        /// world bounds of a rotated box.
        /// </summary>
        public override Bounds bounds { get { return new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size)); } }
    }

    /// <summary>
    /// With no bounds override, this collider is a point at its transform in this stub; in Unity
    /// its bounds cover the mesh.
    /// </summary>
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public class Collision
    {
        public Collider collider { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Live(Vector3 center, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            // Colliders are tested by their bounds rather than their real shapes. UseGlobal counts
            // triggers here just as Collide does, without reading any global setting as Unity
            // does.
            return Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c =>
                c.enabled && (triggers != QueryTriggerInteraction.Ignore || !c.isTrigger) &&
                (layerMask & (1 << c.gameObject.layer)) != 0 && c.bounds.SqrDistance(center) <= radius * radius);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            return Live(position, radius, layerMask, triggers).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in Live(position, radius, layerMask, triggers))
            {
                if (n >= results.Length) break;
                results[n++] = c;
            }
            return n;
        }

        /// <summary>Hits every collider whose bounds the segment enters (slab test).</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Live(origin + dir * (maxDistance * 0.5f), maxDistance, layerMask, triggers))
            {
                Bounds b = c.bounds;
                // Because tMin starts at 0, a collider that contains the origin is reported at
                // distance 0. Unity's raycasts do not detect colliders the ray starts inside.
                float tMin = 0f, tMax = maxDistance;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                    float d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                    float lo = axis == 0 ? b.min.x : axis == 1 ? b.min.y : b.min.z;
                    float hi = axis == 0 ? b.max.x : axis == 1 ? b.max.y : b.max.z;
                    if (Math.Abs(d) < 1e-8f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    tMin = Math.Max(tMin, Math.Min(t1, t2));
                    tMax = Math.Min(tMax, Math.Max(t1, t2));
                    miss = tMin > tMax;
                }
                if (!miss) hits.Add(new RaycastHit { collider = c, distance = tMin, point = origin + dir * tMin });
            }
            return hits.ToArray();
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds bounds { get { return new Bounds(transform.position, localSize); } }
        /// <summary>The size of what is drawn, set by whoever builds the object.</summary>
        public Vector3 localSize { get; set; }
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object { }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public class Animator : Behaviour
    {
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }

    public class Material : Object { }

    public class Sprite : Object { }

    public class Texture2D : Object { }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, int> DownFrame = new Dictionary<KeyCode, int>();

        /// <summary>The host presses or releases a key; a press counts as "down" for that frame.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && Held.Add(key)) DownFrame[key] = Time.frameCount;
            if (!held) Held.Remove(key);
        }

        public static bool GetKey(KeyCode key) { return Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return Held.Contains(key) && DownFrame.TryGetValue(key, out int f) && f == Time.frameCount; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal bool Loaded;

        public bool IsValid() { return Loaded; }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
        public float distance { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshLinkData
    {
        public Vector3 startPosition;
        public Vector3 endPosition;
        public float width;
        public float costModifier;
        public bool bidirectional;
        public int area;
        public int agentTypeID;
    }

    public struct NavMeshLinkInstance
    {
        internal int Id;

        public bool valid { get { return NavMesh.IsLinkValid(this); } }
    }

    /// <summary>Every point is walkable ground (sampling answers the point itself), unless a
    /// host lays down Ground points: then sampling answers the nearest of them within range.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        private static readonly Dictionary<int, NavMeshLinkData> Links = new Dictionary<int, NavMeshLinkData>();
        private static int _nextLink = 1;

        /// <summary>The walkable points a host has laid down; none means everywhere is walkable.</summary>
        public static readonly List<Vector3> Ground = new List<Vector3>();

        public static IReadOnlyCollection<NavMeshLinkData> ActiveLinks { get { return Links.Values; } }

        /// <summary>
        /// The areaMask argument is ignored here, while Unity only samples the areas it names.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true, distance = 0f };
            if (Ground.Count == 0) return true;
            hit = default(NavMeshHit);
            foreach (Vector3 p in Ground)
            {
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && (!hit.hit || d < hit.distance)) hit = new NavMeshHit { position = p, hit = true, distance = d };
            }
            return hit.hit;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            // Only the filter's areaMask is passed on, and agentTypeID is ignored.
            return SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
        }

        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            int id = _nextLink++;
            Links[id] = link;
            return new NavMeshLinkInstance { Id = id };
        }

        public static bool IsLinkValid(NavMeshLinkInstance instance) { return Links.ContainsKey(instance.Id); }

        public static void RemoveLink(NavMeshLinkInstance instance) { Links.Remove(instance.Id); }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _listeners = new List<Action>();

        public void AddListener(Action call) { _listeners.Add(call); }
        public void RemoveAllListeners() { _listeners.Clear(); }
        public void Invoke() { foreach (Action a in _listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class LayoutElement : Behaviour
    {
        public float flexibleHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public class Button : Behaviour
    {
        private UnityEvent _onClick = new UnityEvent();
        private Button _onClickOwner;
        /// <summary>Listeners added at run time are not copied by Instantiate: a clone starts with none.</summary>
        public UnityEvent onClick
        {
            get { if (!ReferenceEquals(_onClickOwner, this)) { _onClick = new UnityEvent(); _onClickOwner = this; } return _onClick; }
            set { _onClick = value; _onClickOwner = this; }
        }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
        public string oldName { get; }
    }
}
