// Stand-in for the Unity engine's rendering side: renderers, meshes, materials, textures, shaders,
// asset bundles, cameras and particle systems. Nothing is drawn: Graphics.DrawMesh records each
// call for the current frame, and meshes, materials and textures keep what is set on them.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;

        /// <summary>
        /// World-space box around the mesh of the MeshFilter beside this renderer.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mf.sharedMesh.bounds, world = new Bounds();
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = local.center + new Vector3(((k & 1) == 0 ? -1f : 1f) * local.extents.x,
                        ((k & 2) == 0 ? -1f : 1f) * local.extents.y, ((k & 4) == 0 ? -1f : 1f) * local.extents.z);
                    Vector3 w = transform.TransformPoint(corner);
                    if (k == 0) world.SetMinMax(w, w); else world.Encapsulate(new Bounds(w, Vector3.zero));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        public readonly List<Vector3> vertices = new List<Vector3>();
        public readonly Dictionary<int, List<Vector4>> uvs = new Dictionary<int, List<Vector4>>();
        public readonly List<Color32> colors = new List<Color32>();
        public readonly List<int> triangles = new List<int>();
        public Bounds bounds;
        public int vertexCount => vertices.Count;

        public void MarkDynamic() { }
        public void Clear() { vertices.Clear(); uvs.Clear(); colors.Clear(); triangles.Clear(); }
        public void SetVertices(List<Vector3> v) { vertices.Clear(); vertices.AddRange(v); }
        public void SetUVs(int channel, List<Vector2> uv) { uvs[channel] = uv.Select(u => new Vector4(u.x, u.y, 0f, 0f)).ToList(); }
        public void SetUVs(int channel, List<Vector4> uv) { uvs[channel] = new List<Vector4>(uv); }
        public void SetColors(List<Color32> c) { colors.Clear(); colors.AddRange(c); }
        /// <summary>
        /// The submesh and calculateBounds arguments are ignored. Unity recomputes the bounds when
        /// calculateBounds is true, but here Mesh.bounds changes only when it is assigned.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds) { triangles.Clear(); triangles.AddRange(t); }
    }

    public class Shader : Object
    {
        internal Shader(string name) { this.name = name; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public readonly Shader shader;
        public int renderQueue;

        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public void SetTexture(string name, Texture value) { props[name] = value; }
        public void SetVector(string name, Vector4 value) { props[name] = value; }
        public void SetColor(string name, Color value) { props[name] = value; }
        public void SetFloat(string name, float value) { props[name] = value; }
        public Texture GetTexture(string name) => props.TryGetValue(name, out object v) ? (Texture)v : null;
        public Vector4 GetVector(string name) => (Vector4)props[name];
        public Color GetColor(string name) => (Color)props[name];
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> props = new Dictionary<string, object>();

        public void Clear() { props.Clear(); }
        public void SetColor(string name, Color value) { props[name] = value; }
        public void SetVector(string name, Vector4 value) { props[name] = value; }
        public void SetFloat(string name, float value) { props[name] = value; }
        public void SetMatrix(string name, Matrix4x4 value) { props[name] = value; }
        public void SetVectorArray(string name, List<Vector4> values) { props[name] = values.ToArray(); }
        public Color GetColor(string name) => (Color)props[name];
        public Vector4 GetVector(string name) => (Vector4)props[name];
        public Vector4[] GetVectorArray(string name) => (Vector4[])props[name];
    }

    public enum TextureFormat { RGBA32 = 4, RGBAHalf = 17 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture3D : Texture
    {
        public readonly int width, height, depth;
        public readonly TextureFormat format;
        Color[] pixels;

        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public void SetPixels32(Color32[] colors) { pixels = colors.Select(c => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f)).ToArray(); }
        /// <summary>
        /// Empty here. In Unity, Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public Color[] GetPixels() => pixels;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true in this stub. Unity asks the running graphics device.
        /// </summary>
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }

    public class DrawCall
    {
        public Mesh mesh;
        public Material material;
        public MaterialPropertyBlock properties;
        public int vertexCount;
    }

    public static class Graphics
    {
        /// <summary>
        /// The calls of the current frame, each with a copy of its property block and the mesh's
        /// vertex count at the time of the call.
        /// </summary>
        public static readonly List<DrawCall> calls = new List<DrawCall>();

        /// <summary>
        /// Nothing is queued for rendering, unlike Unity. The matrix, layer, camera and submesh
        /// index are ignored, and only the mesh, the material, a shallow copy of the block's
        /// entries and the vertex count at call time are kept.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties)
        {
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            if (properties != null) foreach (KeyValuePair<string, object> kv in properties.props) copy.props[kv.Key] = kv.Value;
            calls.Add(new DrawCall { mesh = mesh, material = material, properties = copy, vertexCount = mesh.vertexCount });
        }
    }

    [System.Flags]
    public enum DepthTextureMode { None = 0, Depth = 1 }

    public class Camera : Behaviour
    {
        internal static readonly List<Camera> all = new List<Camera>();
        public DepthTextureMode depthTextureMode;

        public Camera() { all.Add(this); }
        public static Camera[] allCameras => all.Where(c => c != null && c.enabled).ToArray();
    }

    public class AssetBundle : Object
    {
        readonly Shader[] shaders;

        AssetBundle(Shader[] shaders) { this.shaders = shaders; }

        /// <summary>
        /// Reads a placeholder bundle: each non-empty line names one shader in it.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            return new AssetBundle(File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(l => new Shader(l.Trim())).ToArray());
        }

        public T[] LoadAllAssets<T>() where T : Object => shaders.OfType<T>().ToArray();
    }

    public class ParticleSystem : Component
    {
        bool emissionEnabled = true;
        public int particleCount { get; private set; }

        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get { return system.emissionEnabled; } set { system.emissionEnabled = value; } }
        }

        public EmissionModule emission => new EmissionModule(this);
        /// <summary>
        /// Particles never age or die here. Unity's Emit spawns particles even when the emission
        /// module is disabled, whereas this stub drops the count in that case.
        /// </summary>
        public void Emit(int count) { if (emissionEnabled) particleCount += count; }
        public void Clear(bool withChildren)
        {
            particleCount = 0;
            if (withChildren) foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) ps.particleCount = 0;
        }
    }
}
