// Stand-in for the Unity engine (UnityEngine.dll), written from the plug-in's calls only:
// cameras, lights, meshes, materials, shaders, textures, renderers and text meshes as plain holders
// of their properties. Nothing is drawn.
//
// Host-facing: Camera.main may be set; unset, it is the first enabled camera tagged MainCamera.
// A Font knows the characters in its glyphs table (character -> advance per unit of font size).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        static Camera m_Main;

        public static Camera main
        {
            get
            {
                if (m_Main) return m_Main;
                foreach (Object o in live)
                    if (o is Camera c && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
            // Unity's Camera.main has no setter; here a camera set this way is returned while it
            // tests true, ahead of the search for an enabled MainCamera.
            set => m_Main = value;
        }

        internal static void RaisePreCull()
        {
            if (onPreCull == null) return;
            foreach (Object o in live.ToArray())
                if (o is Camera c && !c.destroyed && c.isActiveAndEnabled) onPreCull(c);
        }
    }

    public partial class Light : Behaviour
    {
        public float range { get; set; } = 10f;
    }

    public partial struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;
        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public partial class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Dictionary<int, Vector2[]> m_Uvs = new Dictionary<int, Vector2[]>();
        List<int[]> m_SubMeshes = new List<int[]>();
        Bounds m_Bounds;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => !m_Unreadable;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount => m_SubMeshes.Count;

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents => (Vector4[])m_Tangents.Clone();
        public Vector2[] uv => m_Uvs.TryGetValue(0, out var u) ? (Vector2[])u.Clone() : new Vector2[0];
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => m_Uvs[channel] = uvs.ToArray();
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetTriangles(int[] triangles, int submesh)
        {
            while (m_SubMeshes.Count <= submesh) m_SubMeshes.Add(new int[0]);
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            m_Bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Per-vertex tangents from the first UV set, orthogonal to the normals; w holds handedness.
        public void RecalculateTangents()
        {
            int n = m_Vertices.Length;
            var tan = new Vector3[n];
            var bit = new Vector3[n];
            m_Uvs.TryGetValue(0, out Vector2[] uv);
            if (uv != null && uv.Length == n)
            {
                foreach (int[] tris in m_SubMeshes)
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                        Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                        Vector2 d1 = uv[b] - uv[a], d2 = uv[c] - uv[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Math.Abs(det) < 1E-12f) continue;
                        float r = 1f / det;
                        Vector3 s = (e1 * d2.y - e2 * d1.y) * r, t = (e2 * d1.x - e1 * d2.x) * r;
                        tan[a] += s; tan[b] += s; tan[c] += s;
                        bit[a] += t; bit[b] += t; bit[c] += t;
                    }
            }
            m_Tangents = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 nrm = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
                Vector3 t = (tan[i] - nrm * Vector3.Dot(nrm, tan[i])).normalized;
                if (t.sqrMagnitude < 0.5f) t = Vector3.Cross(nrm, Math.Abs(nrm.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                float w = Vector3.Dot(Vector3.Cross(nrm, t), bit[i]) < 0f ? -1f : 1f;
                m_Tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }

        internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy.m_SubMeshes = new List<int[]>(m_SubMeshes);
            copy.m_Uvs = new Dictionary<int, Vector2[]>(m_Uvs);
            return copy;
        }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();

        /// <summary>
        /// Always true here, whatever the shader, whereas in Unity this depends on the graphics
        /// hardware.
        /// </summary>
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            foreach (Object o in live) if (o is Shader s && s.name == name) return s;
            // An unknown name gives a new, empty shader carrying that name, where Unity's
            // Shader.Find returns null.
            return new Shader { name = name };
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = names.Count + 1;
                ids[name] = id;
                names.Add(name);
            }
            return id;
        }
        internal static string NameOf(int id) => id > 0 && id <= names.Count ? names[id - 1] : "";
    }

    // A material holds the values set on it; it has the properties it holds values for.
    public partial class Material : Object
    {
        Dictionary<string, object> values = new Dictionary<string, object>();
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            textures = new Dictionary<string, Texture>(source.textures);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => values.ContainsKey(name) || textures.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));

        public void SetColor(string name, Color value) => values[name] = (Vector4)value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Vector4 c ? (Color)c : Color.white;
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));

        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);
        public Vector4 GetVector(string name) => values.TryGetValue(name, out object v) && v is Vector4 c ? c : Vector4.zero;
        public Vector4 GetVector(int nameID) => GetVector(Shader.NameOf(nameID));

        public void SetMatrix(string name, Matrix4x4 value) => values[name] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => SetMatrix(Shader.NameOf(nameID), value);
        public Matrix4x4 GetMatrix(string name) => values.TryGetValue(name, out object v) && v is Matrix4x4 m ? m : Matrix4x4.identity;
        public Matrix4x4 GetMatrix(int nameID) => GetMatrix(Shader.NameOf(nameID));

        public void SetTexture(string name, Texture value) => textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public string[] GetTexturePropertyNames() => new List<string>(textures.Keys).ToArray();

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.values = new Dictionary<string, object>(values);
            copy.textures = new Dictionary<string, Texture>(textures);
            return copy;
        }
    }

    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public partial class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        internal override Object CloneAsset()
        {
            var copy = (Texture)base.CloneAsset();
            copy.pixels = (Color32[])pixels.Clone();
            return copy;
        }
    }

    // Pixels are kept row by row from the bottom; reading them needs the texture readable.
    public partial class Texture2D : Texture
    {
        bool readable = true;
        /// <summary>
        /// mipChain and linear are ignored, so the texture has a single pixel level.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        public TextureFormat format { get; private set; }

        public Color32[] GetPixels32()
        {
            Readable();
            return (Color32[])pixels.Clone();
        }
        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of the texture");
            pixels = (Color32[])colors.Clone();
        }
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored; only makeNoLongerReadable has an
        /// effect, and it makes later reads, writes and Apply calls throw.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable) readable = false;
        }
        public void Compress(bool highQuality)
        {
            Readable();
            bool opaque = true;
            foreach (Color32 c in pixels) if (c.a != 255) { opaque = false; break; }
            format = opaque ? TextureFormat.DXT1 : TextureFormat.DXT5;
        }

        // Copies the rectangle of the active render texture to (destX, destY) of this texture.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Readable();
            RenderTexture from = RenderTexture.active;
            // Unity reads from the screen when no render texture is active, but this stub throws
            // instead.
            if (from == null) throw new InvalidOperationException("ReadPixels: no active render texture");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height) continue;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    pixels[ty * width + tx] = from.pixels[fy * from.width + fx];
                }
        }

        void Readable()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }
    }

    // Pixels x fastest, then y, then z.
    public partial class Texture3D : Texture
    {
        /// <summary>
        /// depth shows only in the pixel count and format is ignored, whereas Unity's Texture3D
        /// reports both.
        /// </summary>
        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height * depth];
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Texture3D.SetPixels32: size of data to be filled was larger than the size of the texture");
            pixels = (Color32[])colors.Clone();
        }
        /// <summary>
        /// The body is empty: Unity's Apply uploads the pixels and can drop the readable copy, but
        /// here makeNoLongerReadable changes nothing.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public partial class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        internal bool inUse;

        RenderTexture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Only width and height pick a pooled texture; depthBuffer, format and readWrite are
        /// ignored, where Unity matches on them too.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            foreach (RenderTexture r in pool)
                if (!r.inUse && r && r.width == width && r.height == height) { r.inUse = true; return r; }
            var made = new RenderTexture(width, height) { inUse = true };
            pool.Add(made);
            return made;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.inUse = false; }
    }

    public static partial class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }

        // Copies the source's pixels onto the target, sampled nearest when the sizes differ.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source.width == 0 || source.height == 0) return;
            // Unlike Unity's Blit, this leaves RenderTexture.active as it was instead of making
            // dest the active target.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width, sy = y * source.height / dest.height;
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + sx];
                }
        }
    }

    public partial class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }

        internal virtual Mesh DrawnMesh => null;

        // World bounds of the drawn mesh's local bounds.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                return Physics.WorldBounds(mesh.bounds, transform.localToWorldMatrix);
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh DrawnMesh => sharedMesh;
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public partial struct CharacterInfo
    {
        public int advance { get; set; }
    }

    public partial class Font : Object
    {
        // Host-set: each character the font has, with its advance per unit of font size.
        public readonly Dictionary<char, float> glyphs = new Dictionary<char, float>();
        readonly HashSet<(char, int, FontStyle)> requested = new HashSet<(char, int, FontStyle)>();

        public Font() { }
        public Font(string name) { this.name = name; }

        public bool HasCharacter(char c) => glyphs.ContainsKey(c);
        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
            foreach (char c in characters) if (glyphs.ContainsKey(c)) requested.Add((c, size, style));
        }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            info = default;
            if (!requested.Contains((ch, size, style))) return false;
            info.advance = Mathf.RoundToInt(glyphs[ch] * size);
            return true;
        }
    }

    public partial class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
    }

    public static partial class Resources
    {
        // Every live object of the type, inactive ones and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.live) if (!o.destroyed && o is T t) found.Add(t);
            return found.ToArray();
        }
    }

    // The stand-in's own bundle format: UTF-8 text, one asset path per line.
    public partial class AssetBundle : Object
    {
        readonly HashSet<string> paths = new HashSet<string>();
        readonly List<Object> loaded = new List<Object>();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0) return null;
            string text;
            try { text = new System.Text.UTF8Encoding(false, true).GetString(binary); }
            catch (ArgumentException) { return null; }
            var bundle = new AssetBundle();
            foreach (string line in text.Split('\n'))
            {
                string path = line.Trim('\r', ' ', '\t', '\uFEFF');
                if (path.Length > 0) bundle.paths.Add(path);
            }
            if (bundle.paths.Count == 0) { DestroyImmediate(bundle); return null; }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (destroyed) throw new InvalidOperationException("The AssetBundle has been unloaded.");
            if (!paths.Contains(name)) return null;
            // Each call builds a new object, where Unity hands back the same loaded asset when one
            // name is loaded again.
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = name;
            loaded.Add(asset);
            return asset;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object o in loaded) DestroyImmediate(o);
            DestroyImmediate(this);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
