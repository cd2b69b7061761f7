// Stand-in for Unity's shaders, materials, meshes and renderers: they keep what they are given and draw nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new();
        static readonly Dictionary<int, object> _globals = new();

        // Shaders are assets, not code: any name gives a placeholder of that name.
        public static Shader Find(string name) => new Shader { name = name };
        /// <summary>
        /// Ids here run 1, 2, 3 in order of first request, not Unity's numbers, so code should only
        /// compare them or pass them back.
        /// </summary>
        public static int PropertyToID(string name) => _ids.TryGetValue(name, out int id) ? id : _ids[name] = _ids.Count + 1;
        public static void SetGlobalColor(int nameID, Color value) => _globals[nameID] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => _globals[nameID] = value;
        public static void SetGlobalFloat(int nameID, float value) => _globals[nameID] = value;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new();
        readonly Dictionary<string, string> _tags = new();
        readonly HashSet<string> _keywords = new();

        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = -1;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetInt(string name, int value) => _values[name] = value;
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new();

        public void SetColor(int nameID, Color value) => Values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => Values[nameID] = value;
        public void SetFloat(int nameID, float value) => Values[nameID] = value;
    }

    public class Renderer : Component
    {
        Dictionary<int, object> _block;

        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        // Unity copies the block, so one block can be filled and set on many renderers in turn.
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = new Dictionary<int, object>(properties.Values);
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// The stub keeps and returns mesh arrays as given, where Unity copies them on each set and
        /// get.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Rendering.IndexFormat indexFormat { get; set; }
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector3> uvs) => _uvs[channel] = uvs.ToArray();
        public void Clear() { vertices = normals = new Vector3[0]; colors = new Color[0]; triangles = new int[0]; _uvs.Clear(); }
        readonly Dictionary<int, Vector3[]> _uvs = new();
        /// <summary>
        /// The stub ignores submesh and replaces the one triangle list, unlike Unity.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        // Nothing is drawn or culled, so there is nothing to work out.
        public void RecalculateNormals() { }
        /// <summary>
        /// Bounds stay as last set here, where Unity computes them from the vertices.
        /// </summary>
        public void RecalculateBounds() { }
    }
}
