// Stand-in for Unity's assets and render components: Mesh, Material, Shader, Texture2D, Sprite
// keep what is set on them; renderers, colliders, lights and rigidbodies hold their settings;
// nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new();
        private static readonly Dictionary<string, int> Ids = new();
        /// <summary>
        /// A name with no shader registered gets a new shader here, whereas Unity returns null for
        /// a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => Shaders.TryGetValue(name, out Shader s) ? s : Shaders[name] = new Shader { name = name };
        public static int PropertyToID(string name) => Ids.TryGetValue(name, out int id) ? id : Ids[name] = Ids.Count + 1;
        internal static string NameOf(int id) => Ids.FirstOrDefault(kv => kv.Value == id).Key;
    }

    public partial class Material : Object
    {
        private readonly Dictionary<string, object> _props = new();
        private readonly HashSet<string> _keywords = new();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }
        private Material() { }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// True only for properties already set on this material; Unity answers from the properties
        /// its shader declares.
        /// </summary>
        public bool HasProperty(string n) => _props.ContainsKey(n);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id) ?? "");
        public void SetColor(string n, Color c) => _props[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public Color GetColor(string n) => _props.TryGetValue(n, out object v) && v is Color c ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id) ?? "");
        public void SetFloat(string n, float f) => _props[n] = f;
        public void SetFloat(int id, float f) => SetFloat(Shader.NameOf(id), f);
        public float GetFloat(string n) => _props.TryGetValue(n, out object v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id) ?? "");
        public void SetInt(string n, int i) => _props[n] = (float)i;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetVector(string n, Vector4 v) => _props[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public Vector4 GetVector(string n) => _props.TryGetValue(n, out object v) && v is Vector4 x ? x : Vector4.zero;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.NameOf(id), t);
        public Texture GetTexture(string n) => _props.TryGetValue(n, out object v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id) ?? "");
        public void SetTextureScale(string n, Vector2 s) => _props[n + "_ST"] = s;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public void CopyPropertiesFromMaterial(Material m) { foreach (var kv in m._props) _props[kv.Key] = kv.Value; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public int anisoLevel;
    }

    public partial class Texture2D : Texture
    {
        private Color[] _pixels;
        public TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            Resize(width, height);
            this.format = format;
        }
        private void Resize(int w, int h)
        {
            base.width = w; base.height = h;
            _pixels = new Color[Math.Max(0, w * h)];
        }
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); return t; } }
        public static Texture2D blackTexture => new(4, 4);
        /// <summary>
        /// Coordinates outside the texture are always clamped here; Unity clamps or repeats them
        /// according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Samples the single nearest pixel with no blending, unlike Unity, which interpolates
        /// between the four surrounding pixels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public Color32[] GetPixels32() => _pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int w, int h) { Resize(w, h); return true; }
        public bool isReadable => true;

        /// <summary>Reads a PNG's header for its size; the pixels stay blank (nothing is decoded).</summary>
        public bool LoadImage(byte[] data)
        {
            // Only data starting like a PNG is accepted, so JPG data returns false here, whereas
            // Unity loads JPG as well.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            Resize(w, h);
            return true;
        }
        /// <summary>
        /// Always gives an empty array here, whereas Unity returns the encoded PNG bytes.
        /// </summary>
        public byte[] EncodeToPNG() => Array.Empty<byte>();
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt.pixels[((int)source.y + y) * rt.width + (int)source.x + x]);
        }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    /// <summary>A render target that holds pixels: Graphics.Blit copies a texture's pixels in,
    /// Texture2D.ReadPixels reads them back.</summary>
    public partial class RenderTexture : Texture
    {
        internal Color[] pixels;
        public RenderTexture(int w, int h, int depth) { width = w; height = h; pixels = new Color[w * h]; }
        public static RenderTexture active;
        public bool Create() => true;
        public void Release() { }
        public static RenderTexture GetTemporary(int w, int h, int depth = 0) => new(w, h, depth);
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) => new(w, h, depth);
        public static void ReleaseTemporary(RenderTexture t) { }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Copies pixels only from a Texture2D of exactly the destination's size and otherwise
            // leaves the target unchanged; Unity scales any source to fill the target.
            if (source is Texture2D t && t.width == dest.width && t.height == dest.height) dest.pixels = t.GetPixels();
        }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// Centred on the origin whatever the pivot, whereas Unity shifts the bounds' centre by the
        /// pivot.
        /// </summary>
        public Bounds bounds => new(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// The pivot is kept exactly as passed, whereas Unity takes it normalised (0 to 1) and
        /// reports Sprite.pivot in pixels within the rect.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight) =>
            new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
        public Vector4 border { get; private set; }

        /// <summary>A sprite made with a border (nine-sliced): the border is kept.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border)
        {
            Sprite s = Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType);
            s.border = border;
            return s;
        }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public partial class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private readonly List<int[]> _submeshes = new() { Array.Empty<int>() };
        public Vector3[] normals = Array.Empty<Vector3>();
        public Vector4[] tangents = Array.Empty<Vector4>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public Vector2[] uv2 = Array.Empty<Vector2>();
        public Color[] colors = Array.Empty<Color>();
        public Color32[] colors32 = Array.Empty<Color32>();
        public Bounds bounds;
        public Rendering.IndexFormat indexFormat;
        public bool isReadable => true;
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int vertexCount => _vertices.Length;
        public int[] triangles { get => _submeshes.SelectMany(s => s).ToArray(); set { _submeshes.Clear(); _submeshes.Add((int[])value.Clone()); } }
        public int subMeshCount
        {
            get => _submeshes.Count;
            set { while (_submeshes.Count < value) _submeshes.Add(Array.Empty<int>()); while (_submeshes.Count > value) _submeshes.RemoveAt(_submeshes.Count - 1); }
        }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); else uv2 = u.ToArray(); }
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetTriangles(int[] t, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); _submeshes[submesh] = (int[])t.Clone(); }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);
        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();
        /// <summary>
        /// The topology is dropped and the indices are stored as plain triangles, whereas Unity
        /// keeps the topology for that submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh);
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(_vertices); }
        /// <summary>
        /// Fills normals with zero vectors instead of computing them from the triangles as Unity
        /// does.
        /// </summary>
        public void RecalculateNormals() => normals = new Vector3[_vertices.Length];
        /// <summary>
        /// Gives zero tangents, whereas Unity derives them from positions, normals and UVs.
        /// </summary>
        public void RecalculateTangents() => tangents = new Vector4[_vertices.Length];
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Normals, tangents, UVs and colours survive here, whereas Unity's Clear removes all
        /// vertex data.
        /// </summary>
        public void Clear() { _vertices = Array.Empty<Vector3>(); _submeshes.Clear(); _submeshes.Add(Array.Empty<int>()); bounds = default; }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Reading gives the shared mesh itself, unlike Unity, which hands each filter its own copy
        /// on first read.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public partial class Renderer : Component
    {
        [SerializeField] private Material[] _materials = Array.Empty<Material>();
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => _materials.FirstOrDefault(); set => _materials = value == null ? Array.Empty<Material>() : new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        /// <summary>As in Unity: reading gives this renderer its own copies.</summary>
        public Material material
        {
            get { if (_materials.Length > 0 && !_own) { _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); _own = true; } return _materials.FirstOrDefault(); }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { _ = material; return (Material[])_materials.Clone(); }
            set => sharedMaterials = value;
        }
        private bool _own;
        public Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                Bounds local = f?.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                // Moves the centre and scales the size but ignores rotation, whereas Unity returns
                // the world box that encloses the rotated mesh.
                return new Bounds(transform.TransformPoint(local.center), Vector3.Scale(local.size, transform.lossyScale));
            }
        }
        public void SetPropertyBlock(MaterialPropertyBlock block) { _block = block; }
        public void GetPropertyBlock(MaterialPropertyBlock block) { if (_block != null) block.CopyFrom(_block); }
        private MaterialPropertyBlock _block;
    }

    public partial class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> _v = new();
        public void SetColor(string n, Color c) => _v[Shader.PropertyToID(n)] = c;
        public void SetColor(int id, Color c) => _v[id] = c;
        public void SetFloat(string n, float f) => _v[Shader.PropertyToID(n)] = f;
        public void SetFloat(int id, float f) => _v[id] = f;
        public void SetVector(int id, Vector4 v) => _v[id] = v;
        public Color GetColor(int id) => _v.TryGetValue(id, out object o) && o is Color c ? c : Color.white;
        public float GetFloat(int id) => _v.TryGetValue(id, out object o) && o is float f ? f : 0f;
        public void Clear() => _v.Clear();
        public bool isEmpty => _v.Count == 0;
        internal void CopyFrom(MaterialPropertyBlock b) { _v.Clear(); foreach (var kv in b._v) _v[kv.Key] = kv.Value; }
    }

    public partial class MeshRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public Material trailMaterial;
        public float minParticleSize, maxParticleSize = 0.5f;
        public Mesh mesh;
    }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public partial class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; public Transform[] bones = Array.Empty<Transform>(); public Transform rootBone; }
    public partial class LineRenderer : Renderer
    {
        public int positionCount;
        public float startWidth, endWidth, widthMultiplier = 1f;
        public Color startColor, endColor;
        public bool useWorldSpace = true;
        private Vector3[] _p = new Vector3[0];
        public void SetPosition(int i, Vector3 p) { if (_p.Length < positionCount) Array.Resize(ref _p, positionCount); _p[i] = p; }
        public void SetPositions(Vector3[] p) { _p = (Vector3[])p.Clone(); positionCount = p.Length; }
        public Vector3 GetPosition(int i) => _p[i];
    }

    public partial class LODGroup : Component
    {
        [SerializeField] private LOD[] _lods = Array.Empty<LOD>();
        public bool enabled = true;
        public int lodCount => _lods.Length;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
        public void RecalculateBounds() { }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float h, Renderer[] r) { screenRelativeTransitionHeight = h; renderers = r; }
    }

    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
        /// <summary>
        /// Always a unit box at the transform's position, whatever the collider's shape, centre or
        /// size; Unity fits the bounds to the shape.
        /// </summary>
        public Bounds bounds => new(transform.position, Vector3.one);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }
    public partial class PhysicsMaterial : Object { public float dynamicFriction, staticFriction, bounciness; }
    public partial class BoxCollider : Collider { public Vector3 center; public Vector3 size = Vector3.one; }
    public partial class SphereCollider : Collider { public Vector3 center; public float radius = 0.5f; }
    public partial class CapsuleCollider : Collider { public Vector3 center; public float radius = 0.5f; public float height = 2f; public int direction = 1; }
    public partial class MeshCollider : Collider { public Mesh sharedMesh; public bool convex; }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity;
        public float mass = 1f;
        public float drag, angularDrag = 0.05f;
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public Vector3 centerOfMass;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>Forces added since the last read (tests read what a patch pushed).</summary>
        public readonly List<(Vector3 force, Vector3 at, ForceMode mode)> Forces = new();
        /// <summary>
        /// Forces are only recorded and never change velocity here, since there is no physics step
        /// to apply them as Unity does.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) => Forces.Add((f, position, mode));
        public void AddForceAtPosition(Vector3 f, Vector3 p, ForceMode mode = ForceMode.Force) => Forces.Add((f, p, mode));
        /// <summary>
        /// Torque is ignored: nothing is recorded and angularVelocity stays as it is.
        /// </summary>
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) { }
        public void AddRelativeForce(Vector3 f, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(f), mode);
        /// <summary>
        /// Returns the body's velocity for every point, leaving out the spin that Unity adds from
        /// angularVelocity.
        /// </summary>
        public Vector3 GetPointVelocity(Vector3 p) => velocity;
        /// <summary>
        /// Moves the transform at once, whereas Unity applies the move during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
        public void WakeUp() { }
        public void Sleep() { }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f, shadowStrength = 1f;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public partial class Animator : Behaviour
    {
        private readonly Dictionary<string, object> _p = new();
        public float speed = 1f;
        public void SetBool(string n, bool v) => _p[n] = v;
        public bool GetBool(string n) => _p.TryGetValue(n, out object v) && (bool)v;
        public void SetFloat(string n, float v) => _p[n] = v;
        public float GetFloat(string n) => _p.TryGetValue(n, out object v) ? (float)v : 0f;
        /// <summary>
        /// The trigger stays true until it is set again, whereas Unity clears it once a transition
        /// uses it.
        /// </summary>
        public void SetTrigger(string n) => _p[n] = true;
        public void SetInteger(string n, int v) => _p[n] = v;
        /// <summary>
        /// Only records the state name; no animation state changes.
        /// </summary>
        public void Play(string state) => _p["state"] = state;
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
        public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public static Matrix4x4 TRS(Vector3 p, Quaternion q, Vector3 s)
        {
            Vector3 x = q * new Vector3(s.x, 0, 0), y = q * new Vector3(0, s.y, 0), z = q * new Vector3(0, 0, s.z);
            return new Matrix4x4
            {
                m00 = x.x, m10 = x.y, m20 = x.z, m01 = y.x, m11 = y.y, m21 = y.z, m02 = z.x, m12 = z.y, m22 = z.z,
                m03 = p.x, m13 = p.y, m23 = p.z, m33 = 1,
            };
        }
        public Vector3 MultiplyPoint3x4(Vector3 v) => new(
            m00 * v.x + m01 * v.y + m02 * v.z + m03, m10 * v.x + m11 * v.y + m12 * v.z + m13, m20 * v.x + m21 * v.y + m22 * v.z + m23);
        /// <summary>
        /// No perspective divide here, whereas Unity's MultiplyPoint divides by the w row.
        /// </summary>
        public Vector3 MultiplyPoint(Vector3 v) => MultiplyPoint3x4(v);
        public Vector3 MultiplyVector(Vector3 v) => new(
            m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
        public Matrix4x4 inverse
        {
            get
            {
                // Affine inverse: invert the 3x3 part, then the translation.
                float a = m00, b = m01, c = m02, d = m10, e = m11, f = m12, g = m20, h = m21, i = m22;
                float A = e * i - f * h, B = -(d * i - f * g), C = d * h - e * g;
                float det = a * A + b * B + c * C;
                if (Mathf.Abs(det) < 1e-12f) return identity;
                float inv = 1f / det;
                var r = new Matrix4x4
                {
                    m00 = A * inv, m01 = -(b * i - c * h) * inv, m02 = (b * f - c * e) * inv,
                    m10 = B * inv, m11 = (a * i - c * g) * inv, m12 = -(a * f - c * d) * inv,
                    m20 = C * inv, m21 = -(a * h - b * g) * inv, m22 = (a * e - b * d) * inv, m33 = 1,
                };
                Vector3 t = r.MultiplyVector(new Vector3(m03, m13, m23));
                r.m03 = -t.x; r.m13 = -t.y; r.m23 = -t.z;
                return r;
            }
        }
        public static Matrix4x4 operator *(Matrix4x4 l, Matrix4x4 r)
        {
            var m = new Matrix4x4();
            float[,] A = l.ToArray(), B = r.ToArray(), M = new float[4, 4];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) M[i, j] += A[i, k] * B[k, j];
            m.m00 = M[0, 0]; m.m01 = M[0, 1]; m.m02 = M[0, 2]; m.m03 = M[0, 3];
            m.m10 = M[1, 0]; m.m11 = M[1, 1]; m.m12 = M[1, 2]; m.m13 = M[1, 3];
            m.m20 = M[2, 0]; m.m21 = M[2, 1]; m.m22 = M[2, 2]; m.m23 = M[2, 3];
            m.m30 = M[3, 0]; m.m31 = M[3, 1]; m.m32 = M[3, 2]; m.m33 = M[3, 3];
            return m;
        }
        private float[,] ToArray() => new[,] { { m00, m01, m02, m03 }, { m10, m11, m12, m13 }, { m20, m21, m22, m23 }, { m30, m31, m32, m33 } };
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21 }
}
