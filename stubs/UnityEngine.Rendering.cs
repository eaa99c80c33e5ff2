// Stand-in for the engine's rendering types (UnityEngine, UnityEngine.Rendering). Nothing is
// drawn: renderers, meshes, materials, shaders and textures hold what is set on them.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone4 = 4 }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices
        {
            get => verts;
            set
            {
                // Setting the vertices recalculates the bounds, as the engine does.
                verts = value;
                if (value.Length == 0) { bounds = default; return; }
                Vector3 min = value[0], max = value[0];
                foreach (var v in value)
                {
                    min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                    max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
                }
                bounds = new Bounds((min + max) * 0.5f, max - min);
            }
        }
        public Vector2[] uv { get; set; } = new Vector2[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;

        // All submeshes' triangles; setting them leaves one submesh.
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set { subMeshes.Clear(); subMeshes.Add(value); }
        }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
            }
        }
        /// <summary>
        /// Stores the array without checking its indices against the vertex count, which Unity
        /// does, logging an error for indices past the last vertex.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) => subMeshes[submesh] = triangles;
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        // Takes the PNG's size from its header. No pixels are kept, as nothing is drawn.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int BigEndian(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            tex.width = BigEndian(16);
            tex.height = BigEndian(20);
            return true;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<Shader> loaded = new List<Shader>();
        internal readonly HashSet<int> properties;

        // The engine compiles shaders; a stand-in one is a name and the properties it declares.
        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<int>(properties.Select(PropertyToID));
            loaded.Add(this);
        }

        public static Shader Find(string name) => loaded.FirstOrDefault(s => s && s.name == name);

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        static readonly int MainTex = Shader.PropertyToID("_MainTex");
        readonly Dictionary<int, object> values;

        public Material(Shader shader) { this.shader = shader; values = new Dictionary<int, object>(); }
        public Material(Material source) { shader = source.shader; name = source.name; values = new Dictionary<int, object>(source.values); }

        public Shader shader { get; set; }
        public Texture mainTexture { get => values.TryGetValue(MainTex, out var t) ? (Texture)t : null; set => values[MainTex] = value; }

        // True for what the shader declares.
        public bool HasProperty(string property) => HasProperty(Shader.PropertyToID(property));
        public bool HasProperty(int id) => shader && shader.properties.Contains(id);

        public void SetColor(string property, Color c) => SetColor(Shader.PropertyToID(property), c);
        public void SetColor(int id, Color c) => values[id] = c;
        public void SetFloat(string property, float f) => values[Shader.PropertyToID(property)] = f;
        public void SetTexture(string property, Texture t) => values[Shader.PropertyToID(property)] = t;
        public Color GetColor(string property) => values.TryGetValue(Shader.PropertyToID(property), out var c) ? (Color)c : default;
    }
}
