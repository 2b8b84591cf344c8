// Stand-in for Unity's meshes, materials, textures, renderers, LOD groups, colliders and animators.
// Nothing is drawn: each type keeps the data and state that the code reads back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LODFadeMode { None, CrossFade, SpeedTree }

    public sealed class Mesh : Object
    {
        List<Vector3> positions = new List<Vector3>(), normalList = new List<Vector3>();
        List<Vector2> uvList = new List<Vector2>();
        List<int[]> submeshes = new List<int[]> { new int[0] };
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        /// <summary>As in Unity, a mesh marked no longer readable keeps its data from the CPU.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        public int vertexCount => positions.Count;
        public Vector3[] vertices { get => positions.ToArray(); set => positions = value.ToList(); }
        public Vector3[] normals => normalList.ToArray();
        public Vector2[] uv => uvList.ToArray();
        public int[] triangles => submeshes.SelectMany(s => s).ToArray();
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(new int[0]); if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value); }
        }
        public void SetVertices(List<Vector3> list) => positions = list.ToList();
        public void SetNormals(List<Vector3> list) => normalList = list.ToList();
        /// <summary>
        /// The channel is ignored, so every channel overwrites the same list that uv returns, while
        /// Unity keeps each UV channel separate.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) => uvList = list.ToList();
        public void SetTriangles(List<int> list, int submesh) => SetTriangles(list.ToArray(), submesh);
        public void SetTriangles(int[] list, int submesh)
        {
            if (list.Any(i => i < 0 || i >= positions.Count)) throw new ArgumentException("Mesh.SetTriangles: index out of bounds.");
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            submeshes[submesh] = list.ToArray();
        }
        public int[] GetTriangles(int submesh) => submeshes[submesh].ToArray();
        public uint GetIndexCount(int submesh) => (uint)submeshes[submesh].Length;
        public void RecalculateBounds()
        {
            if (positions.Count == 0) { bounds = default; return; }
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions) b.Encapsulate(p);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var sums = new Vector3[positions.Count];
            foreach (var s in submeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(positions[s[i + 1]] - positions[s[i]], positions[s[i + 2]] - positions[s[i]]);
                    sums[s[i]] += n; sums[s[i + 1]] += n; sums[s[i + 2]] += n;
                }
            normalList = sums.Select(n => n.normalized).ToList();
        }
        /// <summary>Tangents are only used for shading, which the stand-in does not do.</summary>
        public void RecalculateTangents() { }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var vertices = new List<Vector3>(); var normalsOut = new List<Vector3>(); var uvs = new List<Vector2>(); var parts = new List<int[]>();
            foreach (var c in combine)
            {
                int start = vertices.Count;
                Matrix4x4 matrix = useMatrices ? c.transform : Matrix4x4.identity;
                var sourceNormals = c.mesh.normals; var sourceUv = c.mesh.uv;
                for (int i = 0; i < c.mesh.vertexCount; i++)
                {
                    vertices.Add(matrix.MultiplyPoint3x4(c.mesh.positions[i]));
                    normalsOut.Add(i < sourceNormals.Length ? matrix.MultiplyVector(sourceNormals[i]).normalized : Vector3.up);
                    uvs.Add(i < sourceUv.Length ? sourceUv[i] : Vector2.zero);
                }
                parts.Add(c.mesh.GetTriangles(c.subMeshIndex).Select(i => i + start).ToArray());
            }
            positions = vertices; normalList = normalsOut; uvList = uvs;
            submeshes = mergeSubMeshes ? new List<int[]> { parts.SelectMany(p => p).ToArray() } : parts;
            RecalculateBounds();
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Shader : Object
    {
        /// <summary>Every stand-in shader declares a main colour, as Unity's standard shader does.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Material(Shader shader) { name = shader.name; colors["_Color"] = Color.white; }
        public Material(Material source)
        {
            name = source.name; mainTextureScale = source.mainTextureScale;
            foreach (var pair in source.colors) colors[pair.Key] = pair.Value;
        }
        public bool HasProperty(string property) => colors.ContainsKey(property);
        public void SetColor(string property, Color color) => colors[property] = color;
        public Color GetColor(string property) => colors[property];
    }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG's IHDR header; anything that is not a PNG is refused.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature) ||
                System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            texture.width = Read(16); texture.height = Read(20);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot and pixelsPerUnit arguments are dropped, and the sprite only records its
        /// texture and rect.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect };
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material[] sharedMaterials { get => m_Materials.ToArray(); set => m_Materials = value.ToArray(); }
        public Material sharedMaterial { get => m_Materials.FirstOrDefault(); set => m_Materials = new[] { value }; }
        /// <summary>As in Unity, reading materials gives this renderer its own copies.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced) { m_Materials = m_Materials.Select(m => m ? new Material(m) : m).ToArray(); instanced = true; }
                return m_Materials.ToArray();
            }
        }
        bool instanced;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        [SerializeField] LOD[] m_LODs = new LOD[0];
        public LODFadeMode fadeMode { get; set; }
        public Bounds localBounds { get; private set; }
        public LOD[] GetLODs() => m_LODs.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers.ToArray())).ToArray();
        public void SetLODs(LOD[] lods) => m_LODs = lods.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers.ToArray())).ToArray();
        public void RecalculateBounds()
        {
            var points = m_LODs.SelectMany(l => l.renderers).Where(r => r && r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh)
                .SelectMany(r => new[] { r.GetComponent<MeshFilter>().sharedMesh.bounds.min, r.GetComponent<MeshFilter>().sharedMesh.bounds.max }
                    .Select(p => transform.InverseTransformPoint(r.transform.TransformPoint(p)))).ToList();
            if (points.Count == 0) return;
            var b = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            localBounds = b;
        }
    }

    public class Collider : Component { }

    public sealed class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center, m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
    }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public bool GetBool(string name) => bools.TryGetValue(name, out bool value) && value;
        public void SetBool(string name, bool value) => bools[name] = value;
    }
}
