/*
 * Copies the geometry of every enabled MeshRenderer under a source object into new meshes and
 * expresses them in the root's resting frame. It then rescales them so the combined bounds are one
 * unit wide, with their bottom-centre at the origin. Each copy is paired with its renderer's
 * shared materials in Parts. Slice later cuts such a mesh at a height into an upper or lower piece
 * and interpolates attributes along the cut. Dispose destroys the copied meshes through
 * DestroyOwned, which Capture also calls if it fails partway.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PresentMimic.Visuals;

// Reference renderers are used only to lift enclosure details (vertices,
// normals, tangents, UV channels, colors, submeshes) out of a source prop.
// Geometry is copied into mimic-owned meshes, so the source renderers and
// every other instance remain untouched.
public sealed class GiftShell
{
    /// <summary>
    /// Meshes in Parts are created here and destroyed by Dispose, while the material arrays are the
    /// source renderers' shared arrays and are never destroyed.
    /// </summary>
    public readonly List<Part> Parts = new();

    public sealed class Part
    {
        public Mesh Mesh;
        public Material[] Materials;

        public Part(Mesh mesh, Material[] materials)
        {
            Mesh = mesh;
            Materials = materials;
        }
    }

    /// <summary>
    /// After Capture this is in normalised space: x size is 1 and min y is 0. For example, bounds
    /// from (-1,0.2,-0.5) to (1,1.2,0.5) become centre (0,0.25,0) and size (1,0.5,0.5).
    /// </summary>
    public Bounds Bounds { get; private set; }
    /// <summary>
    /// Width is the x extent in the resting frame before normalisation, and it is the divisor
    /// applied to every vertex.
    /// </summary>
    public float Width { get; private set; }

    // Bottom-centre placement avoids the asset's authored origin/pivot. Meshes
    // are expressed relative to the source root in its resting rotation, then
    // normalised so the shell is one unit wide before it is split into lid and
    // body halves.
    public static GiftShell Capture(GameObject source, Quaternion restingRotation)
    {
        var shell = new GiftShell();
        try
        {
            var first = true;
            // worldToLocalMatrix removes the root's position, rotation and scale, then the TRS
            // puts back its local scale and the resting rotation, so only the current pose drops
            // out.
            var rotate = Matrix4x4.TRS(Vector3.zero, restingRotation, source.transform.localScale) * source.transform.worldToLocalMatrix;
            foreach (var filter in source.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                // Inactive children are included because of the true argument, but disabled
                // renderers and filters without a mesh contribute nothing.
                if (renderer == null || !renderer.enabled || filter.sharedMesh == null) continue;

                // ReadMesh returns a new mesh in both of its branches, so the edits below never
                // reach the shared asset.
                var mesh = ReadMesh(filter.sharedMesh);
                var localToRoot = rotate * filter.transform.localToWorldMatrix;
                var vertices = mesh.vertices;
                var normals = mesh.normals;
                var tangents = mesh.tangents;
                // Normals use the inverse-transpose so they stay perpendicular to the surface
                // under non-uniform scale.
                var normalMatrix = localToRoot.inverse.transpose;

                for (var i = 0; i < vertices.Length; i++)
                {
                    vertices[i] = localToRoot.MultiplyPoint3x4(vertices[i]);
                    // Bounds start at the first transformed vertex because a default Bounds would
                    // drag the origin in. Since Bounds is a struct property, it is copied, grown
                    // and assigned back.
                    if (first) { shell.Bounds = new Bounds(vertices[i], Vector3.zero); first = false; }
                    else { var b = shell.Bounds; b.Encapsulate(vertices[i]); shell.Bounds = b; }
                    // The length checks cover meshes whose normals or tangents are empty arrays.
                    if (i < normals.Length) normals[i] = normalMatrix.MultiplyVector(normals[i]).normalized;
                    if (i >= tangents.Length) continue;
                    var transformedTangent = localToRoot.MultiplyVector(tangents[i]).normalized;
                    // A negative determinant means the transform mirrors, so the tangent's
                    // handedness sign in w is flipped.
                    tangents[i] = new Vector4(transformedTangent.x, transformedTangent.y, transformedTangent.z, tangents[i].w * Mathf.Sign(localToRoot.determinant));
                }

                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.tangents = tangents;
                // Mirroring also reverses winding, and swapping the first two indices of each
                // triangle turns faces back to the front.
                if (localToRoot.determinant < 0f)
                {
                    for (var submesh = 0; submesh < mesh.subMeshCount; submesh++)
                    {
                        var triangles = mesh.GetTriangles(submesh);
                        for (var i = 0; i + 2 < triangles.Length; i += 3) (triangles[i], triangles[i + 1]) = (triangles[i + 1], triangles[i]);
                        mesh.SetTriangles(triangles, submesh);
                    }
                }

                shell.Parts.Add(new Part(mesh, renderer.sharedMaterials));
            }

            // If first is still true, no vertex was seen; a width under 0.001 would make the
            // division below blow up.
            if (first || shell.Bounds.size.x < 0.001f) throw new InvalidOperationException("Gift has no usable mesh renderers.");
            shell.Width = shell.Bounds.size.x;
            // feet is the bottom-centre of the combined bounds and becomes the new origin.
            var feet = new Vector3(shell.Bounds.center.x, shell.Bounds.min.y, shell.Bounds.center.z);
            foreach (var part in shell.Parts)
            {
                var vertices = part.Mesh.vertices;
                // Example with feet (0,0.2,0) and width 2: the vertex (1,1.2,0.5) becomes
                // (0.5,0.5,0.25).
                for (var i = 0; i < vertices.Length; i++) vertices[i] = (vertices[i] - feet) / shell.Width;
                part.Mesh.vertices = vertices;
                part.Mesh.RecalculateBounds();
            }
            // The bounds get the same shift and scale so they keep matching the rewritten parts.
            shell.Bounds = new Bounds((shell.Bounds.center - feet) / shell.Width, shell.Bounds.size / shell.Width);
            return shell;
        }
        catch
        {
            // Meshes already added are destroyed before rethrowing, so a failed capture leaves no
            // copies behind.
            shell.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A readable mesh is cloned with Instantiate. Otherwise the mesh is rebuilt from the raw GPU
    /// vertex and index buffers.
    /// </summary>
    static Mesh ReadMesh(Mesh source)
    {
        if (source.isReadable) return UnityEngine.Object.Instantiate(source);

        // The GraphicsBuffer fallback preserves the same data contract for
        // fully GPU-backed meshes.
        var readable = new Mesh { indexFormat = source.indexFormat, name = source.name + " (mimic copy)" };
        try
        {
            // Holds each vertex stream's raw bytes keyed by stream index, so ReadAttribute can
            // find any attribute by stream, stride and offset.
            var streams = new Dictionary<int, byte[]>();
            for (var stream = 0; stream < source.vertexBufferCount; stream++)
            {
                using var buffer = source.GetVertexBuffer(stream);
                // For example, 24 vertices with a 48-byte stride need 1152 bytes.
                var bytes = new byte[buffer.count * buffer.stride];
                buffer.GetData(bytes);
                streams.Add(stream, bytes);
            }

            var vertices = new Vector3[source.vertexCount];
            var normals = new Vector3[source.vertexCount];
            var tangents = new Vector4[source.vertexCount];
            var colors = new Color[source.vertexCount];
            // These lists cover TexCoord0 to TexCoord7. A list fills only when its channel exists,
            // so an empty list at the SetUVs step means the channel is absent.
            var uvs = new List<Vector4>[8];
            for (var uv = 0; uv < uvs.Length; uv++) uvs[uv] = new List<Vector4>(source.vertexCount);
            for (var i = 0; i < source.vertexCount; i++)
            {
                vertices[i] = ReadAttribute(source, streams, VertexAttribute.Position, i);
                normals[i] = ReadAttribute(source, streams, VertexAttribute.Normal, i);
                tangents[i] = ReadAttribute(source, streams, VertexAttribute.Tangent, i);
                colors[i] = ReadAttribute(source, streams, VertexAttribute.Color, i);
                for (var uv = 0; uv < uvs.Length; uv++)
                    if (source.HasVertexAttribute(VertexAttribute.TexCoord0 + uv)) uvs[uv].Add(ReadAttribute(source, streams, VertexAttribute.TexCoord0 + uv, i));
            }

            // Positions go first because the later per-vertex arrays must match the vertex count
            // they set.
            readable.vertices = vertices;
            // Absent attributes stay unset rather than being written as the zeros ReadAttribute
            // returned for them.
            if (source.HasVertexAttribute(VertexAttribute.Normal)) readable.normals = normals;
            if (source.HasVertexAttribute(VertexAttribute.Tangent)) readable.tangents = tangents;
            if (source.HasVertexAttribute(VertexAttribute.Color)) readable.colors = colors;
            for (var uv = 0; uv < uvs.Length; uv++) if (uvs[uv].Count > 0) readable.SetUVs(uv, uvs[uv]);

            using var indices = source.GetIndexBuffer();
            var indexData = new byte[indices.count * indices.stride];
            indices.GetData(indexData);
            // subMeshCount must be set before SetTriangles addresses each submesh.
            readable.subMeshCount = source.subMeshCount;
            for (var submesh = 0; submesh < source.subMeshCount; submesh++)
            {
                var descriptor = source.GetSubMesh(submesh);
                // Any non-triangle topology throws, and the catch then destroys the partial copy.
                if (descriptor.topology != MeshTopology.Triangles) throw new InvalidOperationException("Gift mesh must use triangles.");
                var triangles = new int[descriptor.indexCount];
                for (var i = 0; i < triangles.Length; i++)
                {
                    var index = descriptor.indexStart + i;
                    // Each index is read at 2 or 4 bytes depending on the format. For a UInt16
                    // mesh, indexStart 6 reads bytes 12–13. baseVertex is added so indices address
                    // the single combined vertex array.
                    triangles[i] = (int)(source.indexFormat == IndexFormat.UInt16 ? BitConverter.ToUInt16(indexData, index * 2) : BitConverter.ToUInt32(indexData, index * 4)) + descriptor.baseVertex;
                }
                readable.SetTriangles(triangles, submesh);
            }
            // Normals are recalculated only when the source supplied none.
            if (!source.HasVertexAttribute(VertexAttribute.Normal)) readable.RecalculateNormals();
            readable.RecalculateBounds();
            return readable;
        }
        catch
        {
            DestroyOwned(readable);
            throw;
        }
    }

    /// <summary>
    /// Decodes one vertex's attribute from the captured bytes into a Vector4, leaving components
    /// beyond the attribute's dimension at zero. An attribute the mesh lacks yields zero.
    /// </summary>
    static Vector4 ReadAttribute(Mesh mesh, Dictionary<int, byte[]> streams, VertexAttribute attribute, int vertex)
    {
        if (!mesh.HasVertexAttribute(attribute)) return Vector4.zero;
        var stream = mesh.GetVertexAttributeStream(attribute);
        // For example, vertex 3 with stride 48 and attribute offset 12 starts at byte 156.
        var offset = vertex * mesh.GetVertexBufferStride(stream) + mesh.GetVertexAttributeOffset(attribute);
        var format = mesh.GetVertexAttributeFormat(attribute);
        // width is the number of bytes per component: 4 by default for Float32, 2 for 16-bit
        // formats and 1 for 8-bit formats.
        var width = 4;
        switch (format)
        {
            case VertexAttributeFormat.UNorm16:
            case VertexAttributeFormat.SNorm16:
            case VertexAttributeFormat.Float16:
                width = 2;
                break;
            case VertexAttributeFormat.UNorm8:
            case VertexAttributeFormat.SNorm8:
                width = 1;
                break;
        }
        var value = Vector4.zero;
        for (var component = 0; component < mesh.GetVertexAttributeDimension(attribute); component++)
        {
            var bytes = streams[stream];
            var start = offset + component * width;
            switch (format)
            {
                case VertexAttributeFormat.Float32:
                    value[component] = BitConverter.ToSingle(bytes, start);
                    break;
                case VertexAttributeFormat.Float16:
                    value[component] = Mathf.HalfToFloat(BitConverter.ToUInt16(bytes, start));
                    break;
                case VertexAttributeFormat.UNorm8:
                    value[component] = bytes[start] / 255f;
                    break;
                case VertexAttributeFormat.SNorm8:
                    // Signed normalised values divide by the largest positive value, so -128 gives
                    // about -1.008, which is clamped to -1.
                    value[component] = Mathf.Max(-1f, (sbyte)bytes[start] / 127f);
                    break;
                case VertexAttributeFormat.UNorm16:
                    value[component] = BitConverter.ToUInt16(bytes, start) / 65535f;
                    break;
                case VertexAttributeFormat.SNorm16:
                    // As with SNorm8, -32768/32767 falls just below -1 and is clamped.
                    value[component] = Mathf.Max(-1f, BitConverter.ToInt16(bytes, start) / 32767f);
                    break;
                default:
                    // Any other format throws, which aborts ReadMesh and therefore Capture.
                    throw new InvalidOperationException("Unsupported gift vertex format: " + format);
            }
        }
        return value;
    }

    /// <summary>
    /// Clips each triangle against the plane y = height, keeping y &gt;= height for the upper piece
    /// and y &lt; height otherwise. A clipped triangle becomes a polygon of zero, three or four
    /// vertices, which is fan-triangulated into unshared vertices. Submesh order is preserved so
    /// the part's materials still line up.
    /// </summary>
    public static Mesh Slice(Mesh source, float height, bool upper)
    {
        var positions = source.vertices;
        var normals = source.normals;
        var tangents = source.tangents;
        var colors = source.colors;
        var uvs = new List<Vector4>[8];
        for (var uv = 0; uv < uvs.Length; uv++) { uvs[uv] = new List<Vector4>(); source.GetUVs(uv, uvs[uv]); }
        // Each vertex gets every attribute; where the source has none, defaults are used (up
        // normal, +x tangent, white colour).
        var vertices = new Vertex[positions.Length];
        for (var i = 0; i < vertices.Length; i++)
        {
            var uv = new Vector4[uvs.Length];
            // UV channels the source lacks stay at zero in this vertex's array.
            for (var j = 0; j < uvs.Length; j++) if (uvs[j].Count > i) uv[j] = uvs[j][i];
            vertices[i] = new Vertex
            {
                Position = positions[i],
                Normal = normals.Length > i ? normals[i] : Vector3.up,
                Tangent = tangents.Length > i ? tangents[i] : new Vector4(1f, 0f, 0f, 1f),
                Color = colors.Length > i ? colors[i] : Color.white,
                UV = uv
            };
        }

        var newVertices = new List<Vertex>();
        var newSubmeshes = new List<int>[source.subMeshCount];
        for (var submesh = 0; submesh < source.subMeshCount; submesh++)
        {
            newSubmeshes[submesh] = new List<int>();
            var triangles = source.GetTriangles(submesh);
            for (var triangle = 0; triangle < triangles.Length; triangle += 3)
            {
                var polygon = new List<Vertex>(4);
                for (var corner = 0; corner < 3; corner++)
                {
                    var a = vertices[triangles[triangle + corner]];
                    var b = vertices[triangles[triangle + ((corner + 1) % 3)]];
                    // A vertex exactly at the height counts as upper, so every vertex falls on
                    // exactly one side.
                    var aKeep = upper ? a.Position.y >= height : a.Position.y < height;
                    var bKeep = upper ? b.Position.y >= height : b.Position.y < height;
                    if (aKeep) polygon.Add(a);
                    // An interpolated vertex is inserted only on edges whose ends fall on opposite
                    // sides.
                    if (aKeep == bKeep) continue;
                    // The ends lie on opposite sides, so their y values differ and the divisor is
                    // non-zero. For example, a.y 0.2, b.y 0.6 and height 0.5 give t = 0.75.
                    var t = (height - a.Position.y) / (b.Position.y - a.Position.y);
                    polygon.Add(Vertex.Lerp(a, b, t));
                }
                // A three-vertex polygon yields one triangle and a four-vertex polygon yields two.
                // Fewer than three vertices yields none.
                for (var fan = 1; fan + 1 < polygon.Count; fan++)
                {
                    // Every output triangle gets three fresh vertices, so the vertex count can
                    // reach three times the triangle count.
                    var start = newVertices.Count;
                    newVertices.Add(polygon[0]);
                    newVertices.Add(polygon[fan]);
                    newVertices.Add(polygon[fan + 1]);
                    newSubmeshes[submesh].Add(start);
                    newSubmeshes[submesh].Add(start + 1);
                    newSubmeshes[submesh].Add(start + 2);
                }
            }
        }

        // UInt32 indices are used because these unshared vertices can exceed the 65535 that 16-bit
        // indices address.
        var mesh = new Mesh { name = source.name + (upper ? " lid" : " body"), indexFormat = IndexFormat.UInt32 };
        var newPositions = new List<Vector3>();
        var newNormals = new List<Vector3>();
        var newTangents = new List<Vector4>();
        var newColors = new List<Color>();
        var newUvs = new List<Vector4>[8];
        for (var uv = 0; uv < newUvs.Length; uv++) newUvs[uv] = new List<Vector4>();
        foreach (var vertex in newVertices)
        {
            newPositions.Add(vertex.Position);
            newNormals.Add(vertex.Normal);
            newTangents.Add(vertex.Tangent);
            newColors.Add(vertex.Color);
            for (var uv = 0; uv < newUvs.Length; uv++) newUvs[uv].Add(vertex.UV[uv]);
        }
        mesh.SetVertices(newPositions);
        mesh.SetNormals(newNormals);
        mesh.SetTangents(newTangents);
        // Colours and UV channels are written only if the source had them, so the defaults don't
        // add new channels. Normals and tangents are always written.
        if (colors.Length > 0) mesh.SetColors(newColors);
        for (var uv = 0; uv < newUvs.Length; uv++) if (uvs[uv].Count > 0) mesh.SetUVs(uv, newUvs[uv]);
        mesh.subMeshCount = newSubmeshes.Length;
        for (var submesh = 0; submesh < newSubmeshes.Length; submesh++) mesh.SetTriangles(newSubmeshes[submesh], submesh);
        mesh.RecalculateBounds();
        return mesh;
    }

    public void Dispose()
    {
        foreach (var part in Parts) DestroyOwned(part.Mesh);
        Parts.Clear();
    }

    internal static void DestroyOwned(UnityEngine.Object value)
    {
        if (value == null) return;
        // Destroy runs in play mode. In edit mode DestroyImmediate is used instead.
        if (Application.isPlaying) UnityEngine.Object.Destroy(value);
        else UnityEngine.Object.DestroyImmediate(value);
    }

    /// <summary>
    /// Bundles all attributes so a cut edge interpolates them together. The UV array always holds
    /// eight channels.
    /// </summary>
    struct Vertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector4 Tangent;
        public Color Color;
        public Vector4[] UV;

        public static Vertex Lerp(Vertex a, Vertex b, float t)
        {
            var uv = new Vector4[8];
            // Unclamped lerps are used, but Slice only passes t between 0 and 1. The normal is
            // renormalised while the tangent, including w, is interpolated as is.
            for (var i = 0; i < uv.Length; i++) uv[i] = Vector4.LerpUnclamped(a.UV[i], b.UV[i], t);
            return new Vertex
            {
                Position = Vector3.LerpUnclamped(a.Position, b.Position, t),
                Normal = Vector3.LerpUnclamped(a.Normal, b.Normal, t).normalized,
                Tangent = Vector4.LerpUnclamped(a.Tangent, b.Tangent, t),
                Color = Color.LerpUnclamped(a.Color, b.Color, t),
                UV = uv
            };
        }
    }
}
