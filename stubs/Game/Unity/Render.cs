// Stand-in for what UnityEngine draws with: meshes, materials, textures, lights, cameras and the
// render pipeline's post-processing volume. Nothing is rendered; each keeps the values it is given
// so that `look` can tell what the mod set.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private readonly List<int[]> _triangles = new();
        public Bounds bounds { get; private set; }
        public Rendering.IndexFormat indexFormat { get; set; }
        public Il2CppStructArray<Vector3> vertices { set => _vertices = value.Items; }
        /// <summary>
        /// Normals and UVs given here are dropped and cannot be read back, unlike Unity, which
        /// keeps them on the mesh.
        /// </summary>
        public Il2CppStructArray<Vector3> normals { set { } }
        public Il2CppStructArray<Vector2> uv { set { } }
        public int subMeshCount { get => _triangles.Count; set { while (_triangles.Count < value) _triangles.Add(new int[0]); } }
        public void SetTriangles(Il2CppStructArray<int> t, int submesh) { _triangles[submesh] = t.Items; }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        private static readonly Dictionary<PrimitiveType, Mesh> Prims = new();
        internal static Mesh Primitive(PrimitiveType t)
        {
            if (Prims.TryGetValue(t, out var m)) return m;
            Vector3 size = t == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : t == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one;
            return Prims[t] = new Mesh { name = t.ToString(), bounds = new Bounds(Vector3.zero, size) };
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[1];
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        /// <summary>
        /// Reading material gives the shared material itself in this stub, unlike Unity, which
        /// makes and returns a copy for this renderer alone.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            set { _materials = new Material[value.Length]; for (int i = 0; i < value.Length; i++) _materials[i] = value[i]; }
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[0];
        public float widthMultiplier { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get => _points.Length; set => System.Array.Resize(ref _points, value); }
        public void SetPosition(int i, Vector3 p) { _points[i] = p; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new();
        /// <summary>
        /// Any name gives a shader in this stub, made and kept on first ask, unlike Unity, which
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => Known.TryGetValue(name, out var s) ? s : Known[name] = new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;
        // The pipeline's own shaders carry the _Base properties; every set property is had too.
        public bool HasProperty(string n) =>
            _values.ContainsKey(n) || (n.StartsWith("_Base") && shader != null && shader.name.StartsWith("Universal"));
        public void SetColor(string n, Color c) { _values[n] = c; }
        public void SetFloat(string n, float v) { _values[n] = v; }
        public void SetInt(string n, int v) { _values[n] = v; }
        public void SetTexture(string n, Texture t) { _values[n] = t; }
        public void SetOverrideTag(string tag, string v) { _values["tag:" + tag] = v; }
        public void EnableKeyword(string k) { _values["keyword:" + k] = true; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object { public TextureWrapMode wrapMode { get; set; } }

    public class Texture2D : Texture
    {
        private byte[] _data;
        /// <summary>
        /// Width, height, format and mip chain are ignored in this stub, unlike Unity, where they
        /// set the size and layout of the texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public void LoadRawTextureData(Il2CppStructArray<byte> data) { _data = data.Items; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) _data = null; }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        private static readonly List<Camera> All = new();
        protected internal override void Awake() { All.Add(this); }
        /// <summary>The first live, enabled camera: the player's.</summary>
        public static Camera main
        {
            // The camera's tag is not checked in this stub, unlike Unity, which returns the first
            // enabled camera tagged MainCamera.
            get { foreach (var c in All) if (c != null && c.enabled) return c; return null; }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum IndexFormat { UInt16, UInt32 }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public void Override(T v) { overrideState = true; value = v; }
    }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new();
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            // The overrides argument is ignored in this stub, unlike the render pipeline's
            // VolumeProfile, which sets every parameter of the new component to override when it
            // is true.
            var c = new T();
            components.Add(c);
            return c;
        }
    }

    /// <summary>A post-processing volume; weight 0 to 1 blends its profile over the picture.</summary>
    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<Color> colorFilter = new();
        public VolumeParameter<float> saturation = new(), contrast = new(), postExposure = new();
    }

    public class WhiteBalance : VolumeComponent
    {
        public VolumeParameter<float> temperature = new(), tint = new();
    }

    public class Vignette : VolumeComponent
    {
        public VolumeParameter<Color> color = new();
        public VolumeParameter<float> intensity = new(), smoothness = new();
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public LayerMask volumeLayerMask = new LayerMask { value = 1 };
    }
}
