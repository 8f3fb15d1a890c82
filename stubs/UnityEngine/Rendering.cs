// Stand-in for Unity's meshes, renderers, materials, shaders and textures. Meshes keep their
// data; a mesh made GPU-only (UploadMeshData(true)) is no longer readable and serves its data
// through vertex and index buffers instead.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles, Quads, Lines, LineStrip, Points }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Mesh : Object
    {
        List<Vector3> positions = new(), normalList = new();
        List<Vector4> tangentList = new();
        List<Color> colorList = new();
        List<Vector4>[] uvLists = Enumerable.Range(0, 8).Select(_ => new List<Vector4>()).ToArray();
        int[] uvDimensions = new int[8];
        List<int[]> submeshes = new() { Array.Empty<int>() };
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => positions.Count;

        T[] Read<T>(List<T> list)
        {
            if (isReadable) return list.ToArray();
            Debug.Log($"Not allowed to access vertex data on mesh '{name}': the mesh is not readable.");
            return Array.Empty<T>();
        }
        public Vector3[] vertices { get => Read(positions); set => positions = value.ToList(); }
        public Vector3[] normals { get => Read(normalList); set => normalList = value.ToList(); }
        public Vector4[] tangents { get => Read(tangentList); set => tangentList = value.ToList(); }
        public Color[] colors { get => Read(colorList); set => colorList = value.ToList(); }
        public Vector2[] uv { set { uvLists[0] = value.Select(v => (Vector4)v).ToList(); uvDimensions[0] = 2; } }
        public int[] triangles { get => GetTriangles(0); set { subMeshCount = 1; SetTriangles(value, 0); } }
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(Array.Empty<int>()); if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value); }
        }
        public void SetVertices(List<Vector3> values) => positions = values.ToList();
        public void SetNormals(List<Vector3> values) => normalList = values.ToList();
        public void SetTangents(List<Vector4> values) => tangentList = values.ToList();
        public void SetColors(List<Color> values) => colorList = values.ToList();
        public void SetUVs(int channel, List<Vector4> values) { uvLists[channel] = values.ToList(); uvDimensions[channel] = 4; }
        public void GetUVs(int channel, List<Vector4> values) { values.Clear(); if (isReadable) values.AddRange(uvLists[channel]); }
        public int[] GetTriangles(int submesh) => isReadable ? (int[])submeshes[submesh].Clone() : Array.Empty<int>();
        public void SetTriangles(int[] values, int submesh) => submeshes[submesh] = (int[])values.Clone();
        public void SetTriangles(List<int> values, int submesh) => submeshes[submesh] = values.ToArray();
        /// <summary>
        /// MarkDynamic has no effect here; in Unity it hints that the vertex data will be updated
        /// often.
        /// </summary>
        public void MarkDynamic() { }
        /// <summary>Uploads the data to the GPU; with markNoLongerReadable the CPU copy can no longer be read.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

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
            foreach (var tris in submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var n = Vector3.Cross(positions[tris[i + 1]] - positions[tris[i]], positions[tris[i + 2]] - positions[tris[i]]);
                    sums[tris[i]] += n; sums[tris[i + 1]] += n; sums[tris[i + 2]] += n;
                }
            normalList = sums.Select(n => n.normalized).ToList();
        }

        internal override Object CloneObject()
        {
            var copy = (Mesh)base.CloneObject();
            copy.positions = positions.ToList(); copy.normalList = normalList.ToList(); copy.tangentList = tangentList.ToList();
            copy.colorList = colorList.ToList(); copy.uvLists = uvLists.Select(l => l.ToList()).ToArray();
            copy.uvDimensions = (int[])uvDimensions.Clone(); copy.submeshes = submeshes.Select(t => (int[])t.Clone()).ToList();
            copy.isReadable = true;
            return copy;
        }

        // GPU layout: stream 0 holds position, normal and tangent as Float32; stream 1 holds the
        // colour as UNorm8 and the UV channels as Float32 of their own dimension.
        int Count(VertexAttribute a) => a switch
        {
            VertexAttribute.Position => positions.Count,
            VertexAttribute.Normal => normalList.Count,
            VertexAttribute.Tangent => tangentList.Count,
            VertexAttribute.Color => colorList.Count,
            >= VertexAttribute.TexCoord0 and <= VertexAttribute.TexCoord7 => uvLists[a - VertexAttribute.TexCoord0].Count,
            _ => 0
        };
        public bool HasVertexAttribute(VertexAttribute a) => positions.Count > 0 && Count(a) == positions.Count;
        public int GetVertexAttributeStream(VertexAttribute a) => !HasVertexAttribute(a) ? -1 : a <= VertexAttribute.Tangent ? 0 : 1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => a == VertexAttribute.Color ? VertexAttributeFormat.UNorm8 : VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute a) => a switch
        {
            VertexAttribute.Position or VertexAttribute.Normal => 3,
            VertexAttribute.Tangent or VertexAttribute.Color => 4,
            _ => uvDimensions[a - VertexAttribute.TexCoord0]
        };
        int Size(VertexAttribute a) => GetVertexAttributeDimension(a) * (a == VertexAttribute.Color ? 1 : 4);
        IEnumerable<VertexAttribute> InStream(int stream) =>
            Enum.GetValues<VertexAttribute>().Where(a => GetVertexAttributeStream(a) == stream);
        public int GetVertexAttributeOffset(VertexAttribute a) => InStream(GetVertexAttributeStream(a)).TakeWhile(x => x != a).Sum(Size);
        public int GetVertexBufferStride(int stream) => InStream(stream).Sum(Size);
        public int vertexBufferCount => InStream(1).Any() ? 2 : 1;
        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            int stride = GetVertexBufferStride(stream);
            var bytes = new byte[stride * vertexCount];
            foreach (var a in InStream(stream))
                for (int v = 0; v < vertexCount; v++)
                {
                    Vector4 value = a switch
                    {
                        VertexAttribute.Position => positions[v],
                        VertexAttribute.Normal => normalList[v],
                        VertexAttribute.Tangent => tangentList[v],
                        VertexAttribute.Color => colorList[v],
                        _ => uvLists[a - VertexAttribute.TexCoord0][v]
                    };
                    int at = v * stride + GetVertexAttributeOffset(a);
                    for (int c = 0; c < GetVertexAttributeDimension(a); c++)
                        if (a == VertexAttribute.Color) bytes[at + c] = (byte)Math.Round(Mathf.Clamp01(value[c]) * 255f);
                        else BitConverter.TryWriteBytes(bytes.AsSpan(at + c * 4), value[c]);
                }
            return new GraphicsBuffer(vertexCount, stride, bytes);
        }
        public GraphicsBuffer GetIndexBuffer()
        {
            int stride = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            var all = submeshes.SelectMany(t => t).ToArray();
            var bytes = new byte[all.Length * stride];
            for (int i = 0; i < all.Length; i++)
                if (stride == 2) BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), (ushort)all[i]);
                else BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), (uint)all[i]);
            return new GraphicsBuffer(all.Length, stride, bytes);
        }
        public SubMeshDescriptor GetSubMesh(int index) =>
            new() { indexStart = submeshes.Take(index).Sum(t => t.Length), indexCount = submeshes[index].Length, topology = MeshTopology.Triangles };
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        readonly byte[] data;
        public int count { get; }
        public int stride { get; }
        internal GraphicsBuffer(int count, int stride, byte[] data) { this.count = count; this.stride = stride; this.data = data; }
        public void GetData(byte[] destination) => Array.Copy(data, destination, Math.Min(data.Length, destination.Length));
        /// <summary>
        /// Dispose frees nothing, and GetData still works afterwards, whereas Unity releases the
        /// GPU buffer.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled { get => isEnabled; set => isEnabled = value; }
        public Material[] sharedMaterials = Array.Empty<Material>();
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        /// <summary>World-space box around the mesh's bounds.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds, world = new(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }
    }
    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        internal string[] properties = Array.Empty<string>();
        static readonly Dictionary<string, string[]> known = new()
        {
            // The lit shader the host game renders with.
            ["HDRP/Lit"] = new[] { "_BaseColor", "_BaseColorMap", "_Smoothness", "_MaskMap", "_NormalMap" },
        };
        static readonly Dictionary<string, Shader> loaded = new();
        public static Shader Find(string name)
        {
            // Only names in the table resolve, so any other name gives null here, whereas Unity
            // also finds any other shader included in the build.
            if (!known.TryGetValue(name, out var properties)) return null;
            if (!loaded.TryGetValue(name, out var shader) || shader == null) loaded[name] = shader = new Shader { name = name, properties = properties };
            return shader;
        }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = new();
        readonly HashSet<string> keywords = new();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public bool HasProperty(string property) => shader.properties.Contains(property);
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        readonly Color[] pixels;
        /// <summary>
        /// The format, mipChain and linear arguments are ignored and pixels are kept as full Color
        /// values, whereas Unity allocates storage in the given format, with or without mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width; this.height = height; pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// Apply does nothing here; in Unity it uploads the pixels set so far to the GPU copy of
        /// the texture.
        /// </summary>
        public void Apply() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16 }
    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex;
        public MeshTopology topology;
    }
}
