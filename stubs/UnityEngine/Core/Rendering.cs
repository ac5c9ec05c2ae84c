// Stand-in of the engine's rendering objects (meshes, materials, shaders, textures, renderers, camera), written from the plug-in's callers (not the real engine).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum ShaderPropertyType { Color, Float, Range, Texture }
}

namespace UnityEngine
{
    /// <summary>
    /// Unity's enums here also have Trilinear filtering and Mirror and MirrorOnce wrapping.
    /// </summary>
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32, ARGB32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, sRGB }

    public partial class Mesh : Object
    {
        internal readonly List<Vector3> vertices = new List<Vector3>();
        internal readonly List<Vector3> normals = new List<Vector3>();
        internal readonly List<Vector2> uv = new List<Vector2>();
        internal readonly List<int> triangles = new List<int>();
        internal Bounds bounds;

        public Mesh() { }
        public void SetVertices(List<Vector3> v) { vertices.Clear(); vertices.AddRange(v); }
        public void SetNormals(List<Vector3> n) { normals.Clear(); normals.AddRange(n); }
        /// <summary>
        /// The channel is ignored: every call replaces the one UV list, where Unity keeps each
        /// channel apart.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { uv.Clear(); uv.AddRange(u); }
        /// <summary>
        /// The submesh index is ignored, so the triangles of all submeshes share one list and each
        /// call replaces it.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) { triangles.Clear(); triangles.AddRange(t); RecalculateBounds(); }

        public void RecalculateBounds()
        {
            if (vertices.Count == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Count];
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var f = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            normals.Clear();
            normals.AddRange(n.Select(v => v.normalized));
        }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        internal (string name, ShaderPropertyType type)[] props = Array.Empty<(string, ShaderPropertyType)>();

        // The shaders a lit scene has, with the properties materials read and write.
        static readonly Dictionary<string, (string, ShaderPropertyType)[]> table = new Dictionary<string, (string, ShaderPropertyType)[]>
        {
            ["Standard"] = new[] { ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_Metallic", ShaderPropertyType.Range), ("_Glossiness", ShaderPropertyType.Range), ("_EmissionColor", ShaderPropertyType.Color) },
            ["Universal Render Pipeline/Lit"] = new[] { ("_BaseColor", ShaderPropertyType.Color), ("_BaseMap", ShaderPropertyType.Texture), ("_Metallic", ShaderPropertyType.Range), ("_Smoothness", ShaderPropertyType.Range), ("_EmissionColor", ShaderPropertyType.Color), ("_SpecularHighlights", ShaderPropertyType.Float), ("_EnvironmentReflections", ShaderPropertyType.Float) },
            ["Universal Render Pipeline/Simple Lit"] = new[] { ("_BaseColor", ShaderPropertyType.Color), ("_BaseMap", ShaderPropertyType.Texture), ("_Smoothness", ShaderPropertyType.Range), ("_EmissionColor", ShaderPropertyType.Color) },
        };

        public static Shader Find(string name)
        {
            if (name is null) return null;
            if (known.TryGetValue(name, out var s) && s) return s;
            // Names outside the table give null here, while Unity finds any shader included in the
            // build.
            if (!table.TryGetValue(name, out var p)) return null;
            return known[name] = new Shader { name = name, props = p };
        }

        public int GetPropertyCount() => props.Length;
        public string GetPropertyName(int i) => props[i].name;
        public ShaderPropertyType GetPropertyType(int i) => props[i].type;
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; }
        /// <summary>
        /// Always 2000 and read-only here; Unity returns the shader's queue unless the material
        /// overrides it, and lets it be set.
        /// </summary>
        public int renderQueue => 2000;

        string ColorProp => HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
        public Color color { get => GetColor(ColorProp); set => SetColor(ColorProp, value); }

        /// <summary>
        /// Any name set once counts here, so HasProperty turns true after SetColor on a property
        /// the shader lacks; Unity asks only the shader.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name) || (shader is not null && shader.props.Any(p => p.name == name));
        public void SetColor(string name, Color value) => values[name] = value;
        /// <summary>
        /// An unset color reads as white here, where Unity gives the shader's default value.
        /// </summary>
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public partial class Texture : Object
    {
        internal Color[] pixels = Array.Empty<Color>();
        internal int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int width, int height) { w = Math.Max(0, width); h = Math.Max(0, height); pixels = new Color[w * h]; }
    }

    public partial class Texture2D : Texture
    {
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); format = textureFormat; }

        internal TextureFormat format;

        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                Array.Fill(white.pixels, Color.white);
                return white;
            }
        }

        /// <summary>
        /// Out-of-range coordinates are dropped here; Unity clamps or repeats them by the texture's
        /// wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = c; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }

        // Copies a block of the active render texture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            // With no active render texture Unity reads from the screen; this stub copies nothing.
            if (src is null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < 0 || sy < 0 || sx >= src.w || sy >= src.h) continue;
                    SetPixel(destX + x, destY + y, src.pixels[sy * src.w + sx]);
                }
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // A fresh texture every call, ignoring depth, format and read/write; Unity hands back
            // pooled ones.
            var rt = new RenderTexture();
            rt.Resize(width, height);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static partial class Graphics
    {
        // Scales the source into the destination (nearest texel).
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source is null || dest is null || source.w == 0 || source.h == 0) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.pixels[y * dest.w + x] = source.pixels[(y * source.h / dest.h) * source.w + x * source.w / dest.w];
        }
    }

    public partial class Sprite : Object
    {
        // Settable so the game stand-in can make sprites.
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
    }

    public partial class Font : Object { }

    public partial class Renderer : Component
    {
        Material[] shared = Array.Empty<Material>();
        bool instanced;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { shared = value is null ? Array.Empty<Material>() : new[] { value }; instanced = false; }
        }

        public Material[] sharedMaterials => (Material[])shared.Clone();

        // Reading material/materials gives this renderer its own copies (once).
        public Material[] materials
        {
            get
            {
                if (!instanced) { shared = shared.Select(m => m is null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); instanced = true; }
                return (Material[])shared.Clone();
            }
        }

        public Material material
        {
            get => materials.FirstOrDefault();
            set { sharedMaterial = value; instanced = true; }
        }

        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh is null || mesh.vertices.Count == 0) return new Bounds(transform.position, Vector3.zero);
                return Collider.Box(transform, mesh.bounds.min, mesh.bounds.max);
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        public bool forceRenderingOff { get; set; }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
    }

    public partial class LineRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Animator : Behaviour
    {
        public bool isHuman { get; set; }
        List<(Transform bone, Vector3 position, Quaternion rotation)> pose;

        // The engine's animation pass (after Update, before LateUpdate): the skinned bones below each animator take their pose again.
        internal static void StandInAnimateAll()
        {
            foreach (var a in FindObjectsOfType<Animator>())
            {
                if (!a.isActiveAndEnabled) continue;
                // No clip is played: bone poses captured on the first pass are put back on each
                // later one, where Unity evaluates the controller.
                a.pose ??= a.GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(r => r.bones).Where(b => b != null)
                    .Select(b => (b, b.localPosition, b.localRotation)).ToList();
                foreach (var (bone, position, rotation) in a.pose)
                    if (bone != null) { bone.localPosition = position; bone.localRotation = rotation; }
            }
        }
    }

    public partial class Camera : Behaviour
    {
        /// <summary>
        /// The MainCamera tag is not checked here; Unity's main is the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
        public float fieldOfView { get; set; } = 60f;

        // Perspective projection to pixels (origin bottom-left, z = distance along the view).
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float f = Screen.height / 2f / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            if (Math.Abs(v.z) < 1e-6f) return new Vector3(Screen.width / 2f, Screen.height / 2f, v.z);
            return new Vector3(Screen.width / 2f + v.x * f / v.z, Screen.height / 2f + v.y * f / v.z, v.z);
        }
    }

    // The engine's terrain layer asset (reached by reflection on the game's layer settings).
    public partial class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
        public Vector4 diffuseRemapMax { get; set; } = new Vector4(1f, 1f, 1f, 1f);
    }
}
