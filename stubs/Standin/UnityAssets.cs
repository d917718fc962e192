// Stand-in for the Unity engine's asset types (Mesh, CombineInstance, Material, Shader, Texture, Texture2D,
// RenderTexture, Sprite): a plain stand-in, not the real engine. Meshes keep their data and textures their
// pixels; nothing is ever rendered, so render textures hold no pixels and read back as transparent black.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public partial class Mesh : Object
    {
        private Vector3[] vertexData = new Vector3[0];
        private Vector3[] normalData;
        private Color[] colorData;
        private readonly Vector2[][] uvData = new Vector2[8][];
        private List<int[]> subMeshes = new() { new int[0] };

        public IndexFormat indexFormat { get; set; }
        // Like Unity the arrays are copied in and out, so editing a returned array changes nothing.
        public Vector3[] vertices { get => (Vector3[])vertexData.Clone(); set => vertexData = Copy(value) ?? new Vector3[0]; }
        public Vector3[] normals { get => Copy(normalData) ?? new Vector3[0]; set => normalData = Copy(value); }
        public Color[] colors { get => Copy(colorData) ?? new Color[0]; set => colorData = Copy(value); }
        public Vector2[] uv { get => Copy(uvData[0]) ?? new Vector2[0]; set => uvData[0] = Copy(value); }
        // All sub-meshes in order; assigning makes a single sub-mesh.
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            // Triangle indices are not checked against the vertex count here, unlike Unity, which
            // rejects triangles that reference vertices out of bounds.
            set { subMeshes = new() { Copy(value) ?? new int[0] }; RecalculateBounds(); }
        }
        public int vertexCount => vertexData.Length;
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1); while (subMeshes.Count < value) subMeshes.Add(new int[0]); }
        }
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (vertexData.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertexData[0], Vector3.zero);
            foreach (Vector3 v in vertexData) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed per vertex; clockwise triangles face the viewer as in Unity.
        public void RecalculateNormals()
        {
            var n = new Vector3[vertexData.Length];
            foreach (int[] t in subMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = vertexData[t[i]], face = Vector3.Cross(vertexData[t[i + 1]] - a, vertexData[t[i + 2]] - a);
                    n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normalData = n;
        }

        // Out-of-range sub-mesh indices throw here (Unity logs an error and ignores the call).
        public void SetTriangles(int[] triangles, int submesh) { subMeshes[submesh] = Copy(triangles); RecalculateBounds(); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetVertices(List<Vector3> inVertices) => vertexData = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => uvData[channel] = uvs.ToArray();

        // Unity's defaults: one merged sub-mesh, each part's sub-mesh 0, the part's matrix applied to
        // positions and (by its inverse transpose) to normals. Channels some parts lack are filled in.
        public void CombineMeshes(CombineInstance[] combine)
        {
            var parts = combine.Where(c => c.mesh != null).ToArray();
            var verts = new List<Vector3>();
            var tris = new List<int>();
            bool withNormals = parts.Any(p => p.mesh.normalData != null), withColors = parts.Any(p => p.mesh.colorData != null);
            var norms = new List<Vector3>();
            var cols = new List<Color>();
            var uvs = new List<Vector2>[8];
            for (int ch = 0; ch < 8; ch++) if (parts.Any(p => p.mesh.uvData[ch] != null)) uvs[ch] = new List<Vector2>();
            foreach (CombineInstance part in parts)
            {
                Mesh m = part.mesh;
                Matrix4x4 t = part.transform;
                int start = verts.Count, count = m.vertexData.Length;
                foreach (Vector3 v in m.vertexData) verts.Add(t.MultiplyPoint3x4(v));
                foreach (int i in m.subMeshes[0]) tris.Add(start + i);
                if (withNormals)
                {
                    Vector3 c0 = new(t.m00, t.m10, t.m20), c1 = new(t.m01, t.m11, t.m21), c2 = new(t.m02, t.m12, t.m22);
                    Vector3 x = Vector3.Cross(c1, c2), y = Vector3.Cross(c2, c0), z = Vector3.Cross(c0, c1);
                    float sign = Vector3.Dot(c0, x) < 0f ? -1f : 1f;
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 n = m.normalData != null && i < m.normalData.Length ? m.normalData[i] : Vector3.zero;
                        norms.Add((x * n.x + y * n.y + z * n.z).normalized * sign);
                    }
                }
                if (withColors)
                    for (int i = 0; i < count; i++) cols.Add(m.colorData != null && i < m.colorData.Length ? m.colorData[i] : Color.white);
                for (int ch = 0; ch < 8; ch++)
                    if (uvs[ch] != null)
                        for (int i = 0; i < count; i++) uvs[ch].Add(m.uvData[ch] != null && i < m.uvData[ch].Length ? m.uvData[ch][i] : Vector2.zero);
            }
            vertexData = verts.ToArray();
            normalData = withNormals ? norms.ToArray() : null;
            colorData = withColors ? cols.ToArray() : null;
            for (int ch = 0; ch < 8; ch++) uvData[ch] = uvs[ch]?.ToArray();
            subMeshes = new() { tris.ToArray() };
            RecalculateBounds();
        }

        private static T[] Copy<T>(T[] source) => (T[])source?.Clone();
    }

    public partial class Material : Object
    {
        // Every property set on the material (colours, floats, textures) by name; HasProperty looks here,
        // since the stand-in shaders declare no property lists of their own.
        private readonly Dictionary<string, object> properties = new();
        private readonly HashSet<string> keywords = new();
        private readonly Dictionary<string, string> tags = new();
        private readonly HashSet<string> disabledPasses = new();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            properties = new(source.properties);
            keywords = new(source.keywords);
            tags = new(source.tags);
            disabledPasses = new(source.disabledPasses);
        }
        public Shader shader { get; set; }
        // Unity reports the shader's queue until one is set; the stand-in shaders all sit in Geometry.
        public int renderQueue { get; set; } = 2000;
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) disabledPasses.Remove(passName); else disabledPasses.Add(passName); }
        /// <summary>
        /// The pass index is ignored and nothing is prepared for drawing here; in Unity this
        /// activates that pass of the shader for rendering.
        /// </summary>
        public bool SetPass(int pass) => shader != null;
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> loaded = new();
        // There is no shader catalogue: every name finds one (the same object each time), and all run.
        public static Shader Find(string name)
        {
            // Unity returns null for a shader name it cannot find, where this stub always gives
            // one.
            if (!loaded.TryGetValue(name, out Shader shader)) loaded[name] = shader = new Shader { name = name };
            return shader;
        }
        public bool isSupported => true;
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }
    /// <summary>
    /// Each of these enums holds only the member in use, so all three are 0 here, while Unity
    /// numbers Bilinear and Clamp as 1 and RGBA32 as 4.
    /// </summary>
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }
    public enum TextureFormat { RGBA32 }

    // RGBA32 pixels, row 0 at the bottom (v = 0) as in Unity.
    public partial class Texture2D : Texture
    {
        private readonly Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The mipChain and linear flags are ignored and only one level of pixels is kept, whereas
        /// Unity allocates mipmap levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }
        /// <summary>
        /// This does nothing here; Unity uploads the pixels to the GPU and, when
        /// makeNoLongerReadable is true, frees the CPU copy so later reads fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        // Texel centres at (i + 0.5) / size; edges clamp (the only wrap mode in use).
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color Texel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
            Color bottom = Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), tx), top = Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(bottom, top, ty);
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels: array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }
        // Copies the source rectangle of the active render texture, which never holds drawn pixels here.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    if (destX + x >= 0 && destX + x < width && destY + y >= 0 && destY + y < height)
                        pixels[(destY + y) * width + destX + x] = default;
        }
    }

    public partial class RenderTexture : Texture
    {
        private RenderTextureDescriptor desc;

        public RenderTexture(RenderTextureDescriptor desc) { descriptor = desc; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// This always makes a new texture, while Unity hands out temporaries from a pool and may
        /// reuse a released one.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => new(desc);
        /// <summary>
        /// This is empty here; in Unity it returns the texture to the temporary pool.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
        public RenderTextureDescriptor descriptor
        {
            get { RenderTextureDescriptor d = desc; d.width = width; d.height = height; return d; }
            set { desc = value; width = value.width; height = value.height; }
        }
        /// <summary>
        /// This allocates nothing and always reports success; in Unity it creates the texture's GPU
        /// resource.
        /// </summary>
        public bool Create() => true;
    }

    public partial struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
    }

    public partial class Sprite : Object
    {
    }
}
