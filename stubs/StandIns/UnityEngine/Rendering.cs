// Stand-in for UnityEngine's rendering and physics pieces (materials, renderers, meshes,
// textures, colliders and ray casts): plain data plus box-collider geometry, no drawing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>
        /// Never returns null, unlike Unity's Shader.Find, which returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        readonly HashSet<string> m_keywords = new HashSet<string>();
        public Shader shader;

        /// <summary>A material with the colour properties named (a lit material has _Color and _EmissionColor).</summary>
        public Material(Shader shader, params string[] colorProperties)
        {
            // Unity takes a material's properties from its shader; here only _Color (white) and
            // the names passed in (black) exist, and SetColor ignores any other name.
            this.shader = shader;
            name = shader?.name ?? "";
            m_colors["_Color"] = Color.white;
            foreach (var p in colorProperties) m_colors[p] = Color.black;
        }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.m_colors) m_colors[kv.Key] = kv.Value;
            m_keywords.UnionWith(source.m_keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string property) => m_colors.ContainsKey(property);
        public Color GetColor(string property) => m_colors.TryGetValue(property, out var c) ? c : Color.black;
        public void SetColor(string property, Color value) { if (m_colors.ContainsKey(property)) m_colors[property] = value; }
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        bool m_instanced;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;

        /// <summary>Per-renderer copies of the shared materials, made on first access.</summary>
        public Material[] materials
        {
            get
            {
                if (!m_instanced) { sharedMaterials = sharedMaterials.Select(m => m == null ? null : new Material(m)).ToArray(); m_instanced = true; }
                return sharedMaterials.ToArray();
            }
            set { sharedMaterials = value?.ToArray() ?? Array.Empty<Material>(); m_instanced = true; }
        }
        public Material material
        {
            get => materials.FirstOrDefault();
            set => materials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = Array.Empty<Vector3>();
        public bool useWorldSpace = true, loop;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Vector3[] normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public int[] triangles = Array.Empty<int>();
        /// <summary>
        /// Unity derives normals from the triangles; this points each normal horizontally away from
        /// the y axis through its vertex.
        /// </summary>
        public void RecalculateNormals() => normals = vertices.Select(v => new Vector3(v.x, 0, v.z).normalized).ToArray();
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        Color[] m_pixels;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }
        public void SetPixels(Color[] colors) => m_pixels = colors.ToArray();
        /// <summary>
        /// Empty, unlike Unity, where Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        /// <summary>
        /// Unity returns a point on the collider itself; this base version returns the object's
        /// position, and only BoxCollider overrides it.
        /// </summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;
        internal virtual bool Raycast(Ray ray, float maxDistance, out float distance) { distance = 0; return false; }
    }

    /// <summary>An axis-aligned box around the object's position.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>
        /// Unlike Unity's BoxCollider, the box ignores the transform's rotation and scale.
        /// </summary>
        Vector3 Min => transform.position + center - size * 0.5f;
        Vector3 Max => transform.position + center + size * 0.5f;

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 a = Min, b = Max;
            return new Vector3(Mathf.Clamp(p.x, a.x, b.x), Mathf.Clamp(p.y, a.y, b.y), Mathf.Clamp(p.z, a.z, b.z));
        }

        internal override bool Raycast(Ray ray, float maxDistance, out float distance)
        {
            distance = 0;
            // With tMin starting at 0, a ray whose origin is inside the box hits at distance 0,
            // while Unity's ray casts miss colliders that contain the ray's origin.
            float tMin = 0, tMax = maxDistance;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
            Vector3 a = Min, b = Max;
            float[] lo = { a.x, a.y, a.z }, hi = { b.x, b.y, b.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
                if (tMin > tMax) return false;
            }
            distance = tMin;
            return true;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public static class Physics
    {
        /// <summary>The nearest enabled collider on an active object that the ray meets within maxDistance.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            float best = float.MaxValue;
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || !c.Raycast(ray, maxDistance, out float d) || d >= best) continue;
                best = d;
                hitInfo = new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d) };
            }
            return hitInfo.collider != null;
        }
    }

    public class CanvasGroup : Behaviour
    {
        public bool blocksRaycasts = true, interactable = true;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>A list of listeners; copied (listeners included) when its object is instantiated.</summary>
    public class UnityEvent : ICloneOnInstantiate
    {
        List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void RemoveAllListeners() => m_listeners.Clear();
        public void Invoke() { foreach (var l in m_listeners.ToList()) l(); }
        object ICloneOnInstantiate.CloneForInstantiate()
        {
            // Listeners added with AddListener are copied too, unlike Unity, where only persistent
            // listeners survive instantiation.
            var copy = (UnityEvent)MemberwiseClone();
            copy.m_listeners = m_listeners.ToList();
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic { }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}
