/*
 * Tests for the present mimic's creature visual: building it on a dormant mimic and freeing its
 * assets on despawn, capturing and normalising the gift shell, posing and animating the creature,
 * and the F8, F9 and F10 preview keys. Each test calls World.Start first, so it runs on a freshly
 * built level with the plug-in reloaded.
 */
using System;
using System.Linq;
using PresentMimic.Visuals;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PresentMimic.Tests;

public class VisualTests
{
    /// <summary>
    /// Passing true also searches inactive children, which matters because the mouth and limbs
    /// start hidden; First throws if no child has the name.
    /// </summary>
    static Transform Part(Component root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
    /// <summary>
    /// Counts every loaded mesh, material and texture, including ones outside any scene, so a leak
    /// shows up as a difference between two counts.
    /// </summary>
    static int Owned() => Resources.FindObjectsOfTypeAll<Mesh>().Length + Resources.FindObjectsOfTypeAll<Material>().Length + Resources.FindObjectsOfTypeAll<Texture2D>().Length;

    [Fact]
    public void AMimicPresentBuildsTheCreatureVisualAndReleasesItOnDestroy()
    {
        World.Start();
        // The baseline comes after World.Start, so the level's own assets are not counted as the
        // visual's.
        int before = Owned();
        var mimic = World.Dormant(new Vector3(0f, 0f, 5f));
        var visual = mimic.GetComponentInChildren<PresentMimicVisual>();

        Assert.Equal(.4f, visual.DormantWidth, 3);
        Assert.Equal(Level.Present.itemIcon, mimic.itemProperties.itemIcon);
        Assert.True(mimic.GetComponent<BoxCollider>().size.x > .3f);
        foreach (var name in new[] { "Original gift lower shell", "Original gift upper shell", "Left long arm upper", "Right long leg lower", "Deep concave mouth cavity", "Eyeball", "Upper curved fang 11", "Long curling tongue" })
            Assert.Contains(visual.GetComponentsInChildren<MeshRenderer>(true), r => r.name == name);
        Assert.True(Owned() > before + 20);
        // A visual can be initialised only once; a second call throws.
        Assert.Throws<InvalidOperationException>(() => visual.Initialize(Level.Present.spawnPrefab, Quaternion.identity));

        mimic.NetworkObject.Despawn();
        // One frame lets the despawn's destruction run; the count must then return exactly to the
        // baseline.
        Engine.Step();
        Assert.Equal(before, Owned());
    }

    [Fact]
    public void CaptureNormalisesTheShellReadsGpuOnlyMeshesAndRefusesEmptyPrefabs()
    {
        World.Start();
        var source = Level.Present.spawnPrefab.GetComponentInChildren<MeshFilter>(true).sharedMesh;
        // The vertices are copied before Capture, so the check further down proves Capture leaves
        // the source mesh unchanged.
        var sourceVertices = source.vertices;
        var shell = GiftShell.Capture(Level.Present.spawnPrefab, Quaternion.identity);
        // The shell is scaled to a width of 1 on x with its base at y 0, while Width keeps the
        // real 0.4 m.
        Assert.Equal(1f, shell.Bounds.size.x, 3);
        Assert.Equal(0f, shell.Bounds.min.y, 3);
        Assert.Equal(.4f, shell.Width, 3);
        Assert.Equal(sourceVertices, source.vertices);

        var gpuOnly = Level.BoxMesh(new Vector3(.32f, .32f, .34f));
        gpuOnly.colors = Enumerable.Repeat(new Color(1f, .5f, 0f), 24).ToArray();
        // Passing true makes the mesh unreadable from the CPU, so Capture must read its data back
        // another way.
        gpuOnly.UploadMeshData(true);
        var prefab = new GameObject("GPU-only present");
        var model = new GameObject("Model");
        model.transform.SetParent(prefab.transform, false);
        model.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        model.transform.localScale = new Vector3(1.25f, 1.25f, 1f);
        model.AddComponent<MeshFilter>().sharedMesh = gpuOnly;
        model.AddComponent<MeshRenderer>();
        // The rotated, scaled model is expected to normalise to the same shell as the level's
        // present.
        var read = GiftShell.Capture(prefab, Quaternion.identity).Parts.Single().Mesh;
        var expected = shell.Parts.Single().Mesh;
        Assert.Equal(expected.GetTriangles(1), read.GetTriangles(1));
        for (int i = 0; i < 24; i++)
        {
            Assert.True(Vector3.Distance(expected.vertices[i], read.vertices[i]) < 1e-4f);
            Assert.True(Vector3.Distance(expected.normals[i], read.normals[i]) < 1e-4f);
            // The orange vertex colour must survive the read-back.
            Assert.Equal(.5f, read.colors[i].g, 2);
        }

        Assert.Throws<InvalidOperationException>(() => GiftShell.Capture(new GameObject("Empty"), Quaternion.identity));
    }

    [Fact]
    public void PoseGrowsRaisesAndAnimatesTheCreature()
    {
        World.Start();
        var visual = new GameObject("Visual").AddComponent<PresentMimicVisual>();
        // A growth of 2.5 takes the dormant scale of 0.4 to 0.4 × 2.5 = 1 at full reveal.
        visual.Initialize(Level.Present.spawnPrefab, Quaternion.identity, 2.5f);
        var growth = Part(visual, "Uniform box growth");
        var body = Part(visual, "Rising present");
        var foot = Part(visual, "Left long leg foot");

        Assert.Equal(.4f, growth.localScale.x, 3);
        Assert.False(Part(visual, "Mouth cavity and recessed eye").gameObject.activeSelf);
        Assert.False(Part(visual, "Unfolding long limbs").gameObject.activeSelf);
        // At a reveal of 0.1 the mouth shows, but the limbs stay folded away.
        visual.SetPose(.1f, 0f);
        Assert.True(Part(visual, "Mouth cavity and recessed eye").gameObject.activeSelf);
        Assert.False(Part(visual, "Unfolding long limbs").gameObject.activeSelf);

        visual.SetPose(1f, 0f);
        Assert.Equal(1f, growth.localScale.x, 3);
        Assert.Equal(1.5f, body.localPosition.y, 2);
        Assert.True(Part(visual, "Unfolding long limbs").gameObject.activeSelf);
        // A NaN reveal must leave the pose at 1 instead of spreading into it.
        visual.SetPose(float.NaN, 0f);
        Assert.Equal(1f, visual.RevealAmount);

        visual.SetMotion(0f, 3f, -1f);
        visual.SetPose(1f, 0f);
        var standing = foot.localPosition;
        // Only the first SetMotion argument changes, so going from 0 to 0.8 must by itself move
        // the foot by more than 5 cm.
        visual.SetMotion(.8f, 3f, -1f);
        visual.SetPose(1f, 0f);
        Assert.True(Vector3.Distance(standing, foot.localPosition) > .05f);

        // A centre line a few degrees off x keeps the forward reference, so its rings do not flip.
        var tube = new MimicGeometry.Tube(10, 4);
        tube.Update(t => new Vector3(t, .05f * (t - .5f) * (t - .5f), 0f), t => new Vector2(.1f, .1f));
        // Tube(10, 4) has rings 0 to 10 of 4 vertices each, so r * 4 is each ring's first vertex,
        // which should sit about the 0.1 radius out on z.
        for (var r = 0; r <= 10; r++) Assert.True(tube.Mesh.vertices[r * 4].z > .09f);

        // The jaw peaks at 1.15 near 0.27, drops to 0.12 at 0.4, and gives 0.74 at both -1 and
        // 0.8.
        Assert.Equal(.74f, PresentMimicVisual.JawAmount(-1f));
        Assert.Equal(1.15f, PresentMimicVisual.JawAmount(.27f), 3);
        Assert.Equal(.12f, PresentMimicVisual.JawAmount(.4f));
        Assert.Equal(.74f, PresentMimicVisual.JawAmount(.8f));
    }

    [Fact]
    public void F8PlacesThePreviewF9RevealsAndResetsF10RemovesIt()
    {
        var player = World.Start();
        Level.EnterBuilding(player);
        // SingleOrDefault throws if there are two previews, so any step that duplicates one fails.
        PresentMimicVisual Preview() => UnityEngine.Object.FindObjectsOfType<PresentMimicVisual>().SingleOrDefault();
        // One frame lets the key press be handled, then the extra seconds run.
        void Press(KeyControl key, float seconds = 0f) { key.Press(); Engine.Step(); Engine.Run(seconds); }
        var keys = Keyboard.current;

        // World.Start turned the preview option off, so F8 does nothing yet.
        Press(keys.f8Key);
        Assert.Null(Preview());
        Plugin.EnableVisualPreview.Value = true;
        Press(keys.f8Key);
        Assert.True(Vector3.Distance(new Vector3(0f, .015f, -6f), Preview().transform.position) < .01f);
        Assert.True(Vector3.Distance(Vector3.back, Preview().transform.forward) < .01f);
        // The growth shown is RevealedBoxScale, which World.Start sets to 2.4.
        Assert.True(World.Logged("dormant width 0.400 m, growth 2.40x"));
        // 1.9 s is longer than the 1.8 s RevealSeconds set by World.Start, so the reveal
        // completes.
        Press(keys.f9Key, 1.9f);
        Assert.Equal(1f, Preview().RevealAmount);
        Press(keys.f9Key);
        Assert.Equal(0f, Preview().RevealAmount);
        // F10 must remove the preview even while the player is dead.
        player.isPlayerDead = true;
        Press(keys.f10Key);
        Assert.Null(Preview());

        player.isPlayerDead = false;
        Press(keys.f8Key);
        // Turning the option off removes the preview within a frame.
        Plugin.EnableVisualPreview.Value = false;
        Engine.Step();
        Assert.Null(Preview());
        Plugin.EnableVisualPreview.Value = true;
        Press(keys.f8Key);
        // A new StartOfRound must also clear the preview.
        var next = new GameObject("Next round").AddComponent<StartOfRound>();
        next.localPlayerController = player; next.allItemsList = Level.Items;
        Engine.Step();
        Assert.Null(Preview());

        // This spot is far outside the building, so there is no floor ahead.
        player.transform.position = new Vector3(100f, 0f, 100f);
        Press(keys.f8Key);
        Assert.Equal("No floor ahead for a visual preview.", World.Tips.Last());
    }
}
