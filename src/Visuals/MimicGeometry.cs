/*
 * Builds the rendering pieces for procedural anatomy. It makes a UV sphere and wraps any mesh in a
 * shadow-casting GameObject. It also creates a lit material for whichever pipeline shader is
 * found, and procedural albedo and mask textures for that material. Tube is created once and
 * reshaped each Update from caller-supplied centre and radius curves, recomputing its normals and
 * bounds every time.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace PresentMimic.Visuals;

// Rendering-only helpers.
internal static class MimicGeometry
{
    public static Mesh Sphere()
    {
        // The vertices form a (rings+1) by (sides+1) grid, duplicating the seam column and the
        // pole rows so UVs wrap. 12×20 gives 273 vertices and 1440 indices, on a radius of 0.5
        // (diameter 1).
        const int rings = 12, sides = 20;
        var v = new Vector3[(rings + 1) * (sides + 1)];
        var uv = new Vector2[v.Length];
        var tri = new int[rings * sides * 6];
        var ti = 0;
        for (var y = 0; y <= rings; y++)
        {
            for (var x = 0; x <= sides; x++)
            {
                var p = (float)y / rings * Mathf.PI;
                var h = (float)x / sides * Mathf.PI * 2f;
                var i = y * (sides + 1) + x;
                v[i] = new Vector3(Mathf.Sin(p) * Mathf.Cos(h), Mathf.Cos(p), Mathf.Sin(p) * Mathf.Sin(h)) * .5f;
                uv[i] = new Vector2((float)x / sides, (float)y / rings);
                // The last row and last column only supply vertices, and each quad is started from
                // the others.
                if (y == rings || x == sides) continue;
                tri[ti++] = i; tri[ti++] = i + 1; tri[ti++] = i + sides + 1;
                tri[ti++] = i + 1; tri[ti++] = i + sides + 2; tri[ti++] = i + sides + 1;
            }
        }
        var mesh = new Mesh { name = "Original mimic sphere", vertices = v, uv = uv, triangles = tri };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    public static GameObject Render(string name, Transform parent, Mesh mesh, Material[] materials)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        renderer.shadowCastingMode = ShadowCastingMode.On;
        renderer.receiveShadows = true;
        return go;
    }

    public static Material Material(string name, Color color, float smoothness)
    {
        // The first shader found wins, in the order HDRP, built-in Standard, then URP.
        var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null) throw new InvalidOperationException("No supported lit shader found for mimic anatomy.");
        var material = new Material(shader) { name = name };
        // Colour and smoothness property names differ between shaders, so each is set only where
        // the material has it.
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness);
        return material;
    }

    // Procedural albedo variation plus a mask map whose alpha carries a slightly
    // varied smoothness around the requested value.
    public static Texture2D[] SkinMaps(Material material, int seed, float smoothness)
    {
        const int resolution = 128;
        var albedo = new Texture2D(resolution, resolution, TextureFormat.RGBA32, true) { name = material.name + " organic variation", wrapMode = TextureWrapMode.Repeat };
        // The masks are created linear because they hold data values rather than colours.
        var masks = new Texture2D(resolution, resolution, TextureFormat.RGBA32, true, linear: true) { name = material.name + " roughness", wrapMode = TextureWrapMode.Repeat };
        for (var y = 0; y < resolution; y++)
        {
            for (var x = 0; x < resolution; x++)
            {
                var u = x / (float)resolution; var v = y / (float)resolution;
                // varied is low-frequency noise and fine is high-frequency noise. Both are offset
                // by the seed so different seeds give different patterns.
                var varied = Mathf.PerlinNoise(u * 7f + seed, v * 9f + seed * .17f);
                var fine = Mathf.PerlinNoise(u * 42f + seed * .3f, v * 48f + seed);
                // crack peaks where the warped sine crosses zero. The ×12 narrows each ridge to
                // where |sin| < 1/12, and squaring sharpens it.
                var crack = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(Mathf.Sin(u * 31f + varied * 6f + Mathf.Sin(v * 13f))) * 12f), 2f);
                var brightness = Mathf.Clamp(.65f + varied * .46f + fine * .12f - crack * .16f, .4f, 1.15f);
                albedo.SetPixel(x, y, new Color(brightness, brightness * (.96f + fine * .04f), brightness * .94f));
                // Alpha is smoothness plus up to ±0.06 of noise. For example, smoothness 0.5 and
                // fine 1 give 0.56; green ranges from 0.78 to 1.
                masks.SetPixel(x, y, new Color(0f, .78f + varied * .22f, 0f, Mathf.Clamp01(smoothness + (fine - .5f) * .12f)));
            }
        }
        albedo.Apply(); masks.Apply();
        if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", albedo);
        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", albedo);
        if (material.HasProperty("_MaskMap"))
        {
            material.SetTexture("_MaskMap", masks);
            // The keyword is enabled along with the texture so the shader samples the mask map.
            material.EnableKeyword("_MASKMAP");
        }
        // The textures are returned so the caller owns them and can destroy them.
        return new[] { albedo, masks };
    }

    // Reusable smooth tube. Control rings follow a centre curve sampled at
    // normalised positions, and normals are recalculated on every update.
    public sealed class Tube
    {
        readonly Vector3[] vertices;
        readonly int rings;
        readonly int sides;
        public Mesh Mesh { get; }

        public Tube(int rings, int sides = 10)
        {
            this.rings = rings;
            this.sides = sides;
            // Ring vertices come first, then a start cap vertex and an end apex vertex as the last
            // two. For example, rings 8 and sides 10 give 92 vertices and 540 indices.
            vertices = new Vector3[(rings + 1) * sides + 2];
            var uvs = new Vector2[vertices.Length];
            var triangles = new int[rings * sides * 6 + sides * 6];
            var t = 0;
            for (var r = 0; r <= rings; r++)
            {
                for (var c = 0; c < sides; c++)
                {
                    var i = r * sides + c;
                    var next = r * sides + (c + 1) % sides;
                    uvs[i] = new Vector2(c / (float)sides, r / (float)rings);
                    // The final ring gets UVs but has no further ring to form quads with.
                    if (r == rings) { continue; }
                    triangles[t++] = i; triangles[t++] = next; triangles[t++] = i + sides;
                    triangles[t++] = next; triangles[t++] = next + sides; triangles[t++] = i + sides;
                }
            }
            var cap = vertices.Length - 2;
            var apex = vertices.Length - 1;
            for (var c = 0; c < sides; c++)
            {
                var next = (c + 1) % sides;
                // The cap fan closes the first ring, wound opposite to the apex fan that closes
                // the last ring.
                triangles[t++] = cap; triangles[t++] = next; triangles[t++] = c;
                triangles[t++] = apex; triangles[t++] = rings * sides + c; triangles[t++] = rings * sides + next;
            }
            // All positions are zero until Update is called and gives the tube its shape.
            Mesh = new Mesh { name = "Original mimic tube", vertices = vertices, uv = uvs, triangles = triangles };
            Mesh.MarkDynamic();
        }

        public void Update(Func<float, Vector3> center, Func<float, Vector2> radius)
        {
            for (var r = 0; r <= rings; r++)
            {
                var t = r / (float)rings;
                var c = center(t);
                // The direction is a central difference over ±0.005 of t, clamped to 0–1, so the
                // ends use a one-sided difference.
                var tangent = (center(Mathf.Min(1f, t + .005f)) - center(Mathf.Max(0f, t - .005f))).normalized;
                var side = Vector3.ProjectOnPlane(Vector3.right, tangent);
                // When the tangent is almost along x, projecting right leaves less than 0.1
                // length, so forward is projected instead to keep the ring frame stable.
                side = (side.sqrMagnitude < .01f ? Vector3.ProjectOnPlane(Vector3.forward, tangent) : side).normalized;
                var up = Vector3.Cross(tangent, side).normalized;
                var scale = radius(t);
                for (var column = 0; column < sides; column++)
                {
                    var angle = Mathf.PI * 2f * column / sides;
                    // scale.x sets the radius along side and scale.y the radius along up, so
                    // cross-sections can be elliptical.
                    vertices[r * sides + column] = c + side * (Mathf.Cos(angle) * scale.x) + up * (Mathf.Sin(angle) * scale.y);
                }
            }
            // The cap and apex sit on the curve's ends so the end fans close flat over each end
            // ring.
            vertices[^2] = center(0); vertices[^1] = center(1);
            Mesh.vertices = vertices;
            Mesh.RecalculateNormals();
            Mesh.RecalculateBounds();
        }
    }
}
