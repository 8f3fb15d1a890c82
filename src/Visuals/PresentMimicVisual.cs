/*
 * Builds and animates a procedural creature that grows out of a captured gift model. Initialize
 * copies the gift's meshes through GiftShell and splits each one at a cut height into a lower
 * shell and a hinged lid. It then adds limbs, a mouth lining, teeth, an eye and a tongue as
 * generated meshes. SetGrowth and SetMotion only store inputs; SetPose reads them and repositions
 * every part, so callers update motion and then call SetPose. The meshes, materials and textures
 * made here are recorded in the owned list and released in OnDestroy together with the shell.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PresentMimic.Visuals;

/// <summary>
/// ExecuteAlways lets the MonoBehaviour callbacks, OnDestroy included, run in edit mode as well as
/// in play mode.
/// </summary>
[ExecuteAlways]
public sealed class PresentMimicVisual : MonoBehaviour
{
    /// <summary>
    /// Returns 0 until Initialize has captured a shell; SetPose scales the whole creature by this
    /// same width.
    /// </summary>
    public float DormantWidth => shell == null ? 0f : shell.Width;

    /// <summary>
    /// Quads per side of the mouth lining grid: (12+1)^2 = 169 vertices and 12*12*2 = 288
    /// triangles.
    /// </summary>
    private const int CavitySegments = 12;

    /// <summary>
    /// Every Unity object created for this visual, passed to GiftShell.DestroyOwned in OnDestroy.
    /// </summary>
    private readonly List<UnityEngine.Object> owned = new();
    private readonly List<Limb> limbs = new();
    /// <summary>
    /// Reused by SetPose for the lining on every pose, so rebuilding the cavity does not allocate a
    /// new array.
    /// </summary>
    private readonly Vector3[] cavityVertices = new Vector3[(CavitySegments + 1) *
        (CavitySegments + 1)];
    private readonly List<MouthSide> mouthSides = new();

    /// <summary>
    /// growth is the box scale factor reached at full reveal. A negative biteAge means no bite,
    /// which JawAmount maps to the resting .74.
    /// </summary>
    private float growth = 2.4f, biteAge = -1f;

    /// <summary>
    /// Last reveal accepted by SetPose, clamped to 0..1.
    /// </summary>
    public float RevealAmount { get; private set; }

    public void SetGrowth(float value)
    {
        // Non-finite values are ignored and keep the previous growth; others are clamped, so 5
        // becomes 4.
        if (float.IsFinite(value)) growth = Mathf.Clamp(value, 1.1f, 4f);
    }

    public void SetMotion(float distance, float speed, float attackAge)
    {
        // One non-finite argument discards the whole update. attackAge is stored unclamped because
        // JawAmount gives a value for any age.
        if (!float.IsFinite(distance) || !float.IsFinite(speed) || !float.IsFinite(attackAge))
            return;
        travelDistance = Mathf.Max(0f, distance);
        moveSpeed = Mathf.Clamp(speed, 0f, 15f);
        biteAge = attackAge;
    }

    /// <summary>
    /// Maps bite age to jaw opening. Outside 0..0.8 it rests at .74. It eases open to 1.15 by .27,
    /// snaps shut to .12 by .38, holds closed until .48, then eases back to .74 by .8. For example,
    /// age .325 is halfway through the snap: SmoothStep gives .5 and the result is .635.
    /// </summary>
    public static float JawAmount(float age)
    {
        if (age < 0f || age >= .8f) return .74f;
        if (age < .27f) return Mathf.Lerp(.74f, 1.15f, Mathf.SmoothStep(0f, 1f, age / .27f));
        if (age < .38f) return Mathf.Lerp(1.15f, .12f, Mathf.SmoothStep(0f, 1f, (age - .27f) / .11f));
        if (age < .48f) return .12f;
        return Mathf.Lerp(.12f, .74f, Mathf.SmoothStep(0f, 1f, (age - .48f) / .32f));
    }

    /// <summary>
    /// Must be called once before SetPose has any effect; a second call throws. The shell is
    /// captured first because its bounds set cut, depth, front and hinge, and every later part and
    /// helper reads those.
    /// </summary>
    public void Initialize(GameObject vanillaGift, Quaternion restingRotation,
        float grownBoxScale = 2.4f)
    {
        if (shell != null) throw new InvalidOperationException("Visual already initialized.");
        // Uses the same 1.1..4 range as SetGrowth.
        growth = Mathf.Clamp(grownBoxScale, 1.1f, 4f);
        shell = GiftShell.Capture(vanillaGift, restingRotation);

        // scaleRoot carries only the uniform growth scale. body, beneath it, carries the rise,
        // bounce and tilt, so the lid and limbs inherit both.
        scaleRoot = Node("Uniform box growth", transform);
        body = Node("Rising present", scaleRoot);

        // The gift is split at 64% of its bounds height; a height of 1 puts the cut at .64. The
        // hinge sits at that height on the back face (min z).
        cut = shell.Bounds.size.y * .64f;
        depth = shell.Bounds.size.z;
        front = shell.Bounds.max.z;
        hinge = new Vector3(0f, cut, shell.Bounds.min.z);

        lid = Node("Original wrapping and bow - hinged lid", body);
        lid.localPosition = hinge;
        // Each part is sliced twice at the cut height. The lower piece renders on body and the
        // upper piece on the lid, offset by -hinge so it appears in its original place while the
        // lid is closed.
        foreach (GiftShell.Part part in shell.Parts)
        {
            Mesh lower = Own(GiftShell.Slice(part.Mesh, cut, false));
            Mesh upper = Own(GiftShell.Slice(part.Mesh, cut, true));
            MimicGeometry.Render("Original gift lower shell", body, lower, part.Materials);
            GameObject upperLid = MimicGeometry.Render("Original gift upper shell", lid, upper, part.Materials);
            upperLid.transform.localPosition = -hinge;
        }

        sphere = Own(MimicGeometry.Sphere());
        MimicGeometry.Tube boneTube = new(12, 12);
        // The bone runs from y 0 to 1 with a slight S bend in x and z, and an elliptical section
        // (x:z = 1:.83) that swells mid-length. BonePose later stretches this unit-height mesh
        // between two points.
        boneTube.Update(t => new Vector3(.045f * Mathf.Sin(t * Mathf.PI), t, .025f * Mathf.Sin(t * Mathf.PI * 2f)), t => new Vector2(1f, .83f) * (Mathf.Lerp(.72f, .45f, t) + .38f * Mathf.Sin(Mathf.PI * Mathf.Pow(t, .7f))));
        bone = Own(boneTube.Mesh);
        flesh = Own(MimicGeometry.Material("Mimic weathered skin", new Color(.24f, .19f, .165f), .18f));
        sinew = Own(MimicGeometry.Material("Mimic tendons", new Color(.32f, .235f, .21f), .24f));
        ivory = Own(MimicGeometry.Material("Mimic aged ivory teeth", new Color(.65f, .59f, .43f), .22f));
        dark = Own(MimicGeometry.Material("Mimic mouth interior", new Color(.009f, .003f, .008f), .08f));
        white = Own(MimicGeometry.Material("Mimic eye sclera", new Color(.52f, .5f, .4f), .61f));
        iris = Own(MimicGeometry.Material("Mimic amber iris", new Color(.49f, .25f, .065f), .58f));
        pupil = Own(MimicGeometry.Material("Mimic pupil", new Color(.003f, .002f, .004f), .7f));
        // The textures SkinMaps returns are recorded in owned so that OnDestroy frees them with
        // the materials.
        foreach (Texture2D texture in MimicGeometry.SkinMaps(flesh, 19, .18f)) Own(texture);
        foreach (Texture2D texture in MimicGeometry.SkinMaps(sinew, 37, .24f)) Own(texture);
        foreach (Texture2D texture in MimicGeometry.SkinMaps(ivory, 68, .22f)) Own(texture);

        anatomy = Node("Unfolding long limbs", body);
        // side takes -1 and then 1, and each side adds an arm and then a leg, so limbs ends with
        // four entries.
        for (float side = -1f; side <= 1f; side += 2f)
        {
            limbs.Add(CreateLimb(side, true));
            limbs.Add(CreateLimb(side, false));
        }

        mouth = Node("Mouth cavity and recessed eye", body);
        cavity = Own(new Mesh { name = "Original concave mouth lining" });
        // Marked dynamic because SetPose rewrites its vertices on every pose.
        cavity.MarkDynamic();
        // Vertices are assigned before triangles so that the indices below are in range. All
        // vertices stay zero until SetPose fills them.
        cavity.vertices = cavityVertices;
        int[] cavityTriangles = new int[
            CavitySegments * CavitySegments * 2 * 3];
        int triangle = 0;
        for (int row = 0; row < CavitySegments; row++)
            for (int column = 0; column < CavitySegments; column++)
            {
                // Each cell's top-left vertex forms two triangles. Rows are 13 vertices wide, so
                // index+13 is the vertex below and index+14 the diagonal one. For example, row 1,
                // column 2 gives index 15 and triangles (15,16,28) and (16,29,28).
                int index = row * (CavitySegments + 1) + column;
                cavityTriangles[triangle++] = index;
                cavityTriangles[triangle++] = index + 1;
                cavityTriangles[triangle++] = index + CavitySegments + 1;
                cavityTriangles[triangle++] = index + 1;
                cavityTriangles[triangle++] = index + CavitySegments + 2;
                cavityTriangles[triangle++] = index + CavitySegments + 1;
            }
        cavity.triangles = cavityTriangles;
        MimicGeometry.Render("Deep concave mouth cavity", mouth, cavity, new[] { dark });
        Ellipsoid("Lower mouth floor", mouth, flesh, new Vector3(0f, cut + .02f, 0f), new Vector3(.97f, .12f, depth * .98f));
        eye = Node("Single eye inside the mouth", mouth);
        // Starting placement only; SetPose overrides y from the jaw amount.
        eye.localPosition = new Vector3(0f, cut + .34f, front - .14f);
        Ellipsoid("Eyeball", eye, white, Vector3.zero, new Vector3(.28f, .25f, .2f));
        Ellipsoid("Amber iris", eye, iris, new Vector3(0f, -.006f, .095f), new Vector3(.125f, .15f, .025f));
        Ellipsoid("Vertical pupil", eye, pupil, new Vector3(0f, -.006f, .109f), new Vector3(.035f, .12f, .012f));
        Ellipsoid("Eye glint", eye, white, new Vector3(-.023f, .035f, .117f), new Vector3(.016f, .019f, .006f));

        Tube("Lower lip", mouth, flesh, t => new Vector3(Mathf.Lerp(-.47f, .47f, t), cut + .045f - Mathf.Sin(t * Mathf.PI) * .025f, front + .05f),
            _ => new Vector2(.052f, .062f), 18, 10);

        // Parented to the lid and offset by -hinge like the upper shells, so the upper lip and
        // fangs swing with the jaw.
        upperGums = Node("Upper gums and fangs", lid);
        upperGums.localPosition = -hinge;
        Tube("Upper lip", upperGums, flesh, t => new Vector3(Mathf.Lerp(-.47f, .47f, t), cut + .015f, front + .045f),
            _ => new Vector2(.055f, .055f), 18, 10);

        // A continuous row of fangs along both lips; the lower fangs are shorter.
        for (int tooth = 0; tooth < 12; tooth++)
        {
            // Twelve teeth are spaced evenly from x -.445 to .445. The sine term gives each tooth
            // a length between .17 and .26; tooth 0 gets .215.
            float x = Mathf.Lerp(-.445f, .445f, tooth / 11f);
            float length = .17f + .09f * (.5f + .5f * Mathf.Sin(tooth * 4.7f));
            Fang($"Upper curved fang {tooth}", upperGums, new Vector3(x, cut - .012f, front + .087f), Vector3.down, length);
            Fang($"Lower curved fang {tooth}", mouth, new Vector3(x, cut + .062f, front + .105f), Vector3.up, length * .78f);
        }

        // Vertical fangs at the mouth's side edges retract with it and also curve inward.
        for (float side = -1f; side <= 1f; side += 2f)
        {
            // The lambda reads edge.Side, and SetPose reuses MouthEdge for this lip, so the corner
            // keeps tracking the lid as it moves.
            MouthSide edge = new() { Side = side };
            edge.Lip = Tube("Stretching mouth corner", mouth, flesh, t => MouthEdge(t, edge.Side),
                _ => new Vector2(.035f, .045f), 12, 10);
            for (int i = 0; i < edge.Teeth.Length; i++)
            {
                // Each side tooth gets its own node so SetPose can slide and scale it along the
                // corner. The fang points inward (-side) and slightly down, with lengths from .14
                // to .185.
                edge.Teeth[i] = Node($"Side fang {side} {i}", mouth);
                Fang("Inward hooked fang", edge.Teeth[i], Vector3.zero, new Vector3(-side, -.25f, 0f).normalized, .14f + i * .015f);
            }
            mouthSides.Add(edge);
        }

        Material tongueMaterial = Own(MimicGeometry.Material("Mimic long tongue", new Color(.32f, .075f, .085f), .48f));
        foreach (Texture2D texture in MimicGeometry.SkinMaps(tongueMaterial, 93, .48f)) Own(texture);
        // The path and radius come from instance methods, so the tongue's shape follows the
        // tongueTime and tongueReveal values that SetPose stores.
        tongue = Tube("Long curling tongue", mouth, tongueMaterial, TongueCenter, TongueRadius, 32, 14);
        // Posing at reveal 0 hides the mouth and limbs and collapses the limbs before the first
        // frame.
        SetPose(0f, 0f);
    }

    /// <summary>
    /// Records a created object for OnDestroy and returns it unchanged, so creation and ownership
    /// fit in one expression.
    /// </summary>
    private T Own<T>(T value) where T : UnityEngine.Object { owned.Add(value); return value; }
    private static Transform Node(string name, Transform parent)
    {
        // SetParent with false keeps the new child's local transform at identity instead of
        // preserving its world position.
        Transform t = new GameObject(name).transform; t.SetParent(parent, false); return t;
    }
    private Transform Ellipsoid(string name, Transform parent, Material material, Vector3 position, Vector3 scale)
    {
        // Reuses the single shared sphere mesh and turns it into an ellipsoid with a local scale.
        Transform t = MimicGeometry.Render(name, parent, sphere, new[] { material }).transform;
        t.localPosition = position; t.localScale = scale; return t;
    }
    private MimicGeometry.Tube Tube(string name, Transform parent, Material material,
        Func<float, Vector3> path, Func<float, Vector2> radius, int rings, int sides = 10)
    {
        // The mesh is owned and shaped once here. The returned Tube can be reshaped later through
        // Update, as SetPose does for the lip corners and tongue.
        MimicGeometry.Tube tube = new(rings, sides); Own(tube.Mesh); tube.Update(path, radius);
        MimicGeometry.Render(name, parent, tube.Mesh, new[] { material }); return tube;
    }
    private void Fang(string name, Transform parent, Vector3 root, Vector3 direction, float length)
    {
        // Tapers from radius .033 to .001 along the direction and bows forward by up to .055,
        // peaking near t = .71.
        Tube(name, parent, ivory, t => root + direction * length * t + Vector3.forward * (.055f * Mathf.Sin(t * Mathf.PI * .7f)),
            t => Vector2.one * Mathf.Lerp(.033f, .001f, Mathf.Pow(t, .7f)), 7, 7);
    }

    /// <summary>
    /// Both segments share the bone mesh with different materials. The end node holds a palm and
    /// three digits, each ending in a claw. Arms also get a thumb that hooks toward -side.
    /// </summary>
    private Limb CreateLimb(float side, bool arm)
    {
        string limbName = (side < 0 ? "Left " : "Right ") + (arm ? "long arm" : "long leg");
        Limb limb = new() { Side = side, Arm = arm };
        limb.Upper = MimicGeometry.Render(limbName + " upper", anatomy, bone, new[] { flesh }).transform;
        limb.Lower = MimicGeometry.Render(limbName + " lower", anatomy, bone, new[] { sinew }).transform;
        limb.Joint = Ellipsoid(limbName + " joint", anatomy, flesh, Vector3.zero, Vector3.one * .14f);
        limb.End = Node(limbName + (arm ? " hand" : " foot"), anatomy);
        Ellipsoid("Knuckled palm", limb.End, flesh, Vector3.zero, arm ? new Vector3(.17f, .24f, .1f) : new Vector3(.21f, .1f, .25f));
        for (int i = 0; i < 3; i++)
        {
            // Digits sit at x = -.072, 0 and .072; the middle one is longer (.31 against .24).
            float x = (i - 1) * .072f, digitLength = i == 1 ? .31f : .24f;
            Tube($"Long digit {i}", limb.End, sinew,
                t => arm
                    ? new Vector3(x * (1f + t * .7f), -.05f - digitLength * t, .13f * t * t)
                    : new Vector3(x * (1f + t), -.015f, .08f + digitLength * t),
                t => Vector2.one * Mathf.Lerp(.028f, .009f, t), 7, 7);
            // Matches the digit path at t = 1, so each claw starts at its digit's tip.
            Vector3 tipPosition = arm
                ? new Vector3(x * 1.7f, -.05f - digitLength, .13f)
                : new Vector3(x * 2f, -.015f, .08f + digitLength);
            Fang($"Dark ivory claw {i}", limb.End, tipPosition, arm ? new Vector3(0f, -.2f, 1f).normalized : Vector3.forward, .095f);
        }
        if (arm)
            Tube("Hooked thumb", limb.End, sinew, t => new Vector3(-side * (.08f + .14f * Mathf.Sin(t * Mathf.PI * .7f)), -.15f * t, .08f * t),
                t => Vector2.one * Mathf.Lerp(.035f, .005f, t), 8, 7);
        return limb;
    }

    /// <summary>
    /// Rotates the bone's up axis onto the segment and scales y by the segment length, with radius
    /// on x and z. A zero radius collapses the bone while it is folded.
    /// </summary>
    private static void BonePose(Transform boneTransform, Vector3 start, Vector3 end, float radius)
    {
        boneTransform.localPosition = start;
        boneTransform.localRotation = Quaternion.FromToRotation(Vector3.up, end - start);
        boneTransform.localScale = new Vector3(radius, Vector3.Distance(start, end), radius);
    }

    /// <summary>
    /// Two-bone solve: the joint lies where circles of upperLength about root and lowerLength about
    /// tip meet, bent toward pole. reach is clamped between .01 and just under full extension. With
    /// lengths .68 and .88 and reach 1, along = .344 and perpendicular ≈ .587.
    /// </summary>
    private static Vector3 JointPosition(Vector3 root, Vector3 tip, Vector3 pole, float upperLength, float lowerLength)
    {
        Vector3 toTip = tip - root;
        float reach = Mathf.Clamp(toTip.magnitude, .01f, upperLength + lowerLength - .001f);
        toTip.Normalize();
        float along = (upperLength * upperLength - lowerLength * lowerLength + reach * reach) / (2f * reach);
        float perpendicular = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
        return root + toTip * along + Vector3.ProjectOnPlane(pole, toTip).normalized * perpendicular;
    }

    /// <summary>
    /// Rebuilds every part from reveal (0 closed, 1 fully grown) and animationTime, together with
    /// the stored growth, motion and bite age. It returns early before Initialize or for non-finite
    /// input.
    /// </summary>
    public void SetPose(float reveal, float animationTime)
    {
        if (shell == null || scaleRoot == null) return;
        if (float.IsNaN(reveal) || float.IsInfinity(reveal) || float.IsNaN(animationTime) ||
            float.IsInfinity(animationTime)) return;
        RevealAmount = Mathf.Clamp01(reveal);
        float growthAmount = Mathf.SmoothStep(0f, 1f, RevealAmount);
        // Jaw weight is full by reveal .625 (1/1.6) and is then multiplied by the bite curve, so
        // the idle open pose uses .74 of the lid travel.
        float jawAmount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(RevealAmount * 1.6f)) *
            JawAmount(biteAge);
        // Rising starts only after reveal .16. For example, reveal .58 gives .42/.84 = .5, which
        // SmoothStep leaves at .5.
        float riseAmount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((RevealAmount - .16f) / .84f));
        scaleRoot.localScale = Vector3.one * shell.Width * Mathf.Lerp(1f, growth, growthAmount);

        // Full gait weight at speed 2.8 and above. It is multiplied by growth so that an
        // unrevealed gift does not bob.
        float speedAmount = Mathf.Clamp01(moveSpeed / 2.8f) * growthAmount;
        // Travel distance measured in strides proportional to the grown width. The .1 floor
        // prevents a zero divisor, and each whole stride is one 2π cycle.
        float distanceFraction = travelDistance /
            Mathf.Max(.1f, shell.Width * growth * 1.7741935f);
        float cycle = distanceFraction * Mathf.PI * 2f;
        // Bounces twice per cycle, between -.01 and .08 times speedAmount.
        float bounce = (.035f + .045f * Mathf.Cos(cycle * 2f)) * speedAmount;
        // One sine hump from bite age .27 to .65, peaking at .46. It pushes the body forward by up
        // to .12 and pitches it by up to 13 degrees.
        float bitePulse = biteAge >= .27f && biteAge < .65f
            ? Mathf.Sin(Mathf.Clamp01((biteAge - .27f) / .38f) * Mathf.PI) : 0f;
        body.localPosition = new Vector3(Mathf.Sin(cycle) * .035f * speedAmount,
            1.5f * riseAmount + bounce + .009f * growthAmount * Mathf.Sin(animationTime * 2.2f),
            bitePulse * .12f);
        body.localRotation = Quaternion.Euler(7f * speedAmount + 13f * bitePulse,
            Mathf.Sin(cycle) * 3f * speedAmount, Mathf.Sin(cycle) * 2.8f * speedAmount);

        // Real gift front is positive Z, so this hinge swings the mesh-split lid upward.
        lid.localPosition = hinge + Vector3.up * (.55f * jawAmount);
        lid.localRotation = Quaternion.Euler(-27f * jawAmount, 0f, 0f);
        // Mouth and gums appear just past reveal .01, and limbs only past .16, where the rise
        // begins.
        mouth.gameObject.SetActive(RevealAmount > .01f);
        upperGums.gameObject.SetActive(RevealAmount > .01f);
        anatomy.gameObject.SetActive(RevealAmount > .16f);
        eye.localPosition = new Vector3(0f, cut + .34f * jawAmount, front - .14f);
        // Reaches full size once jawAmount passes about .74 (1/1.35).
        eye.localScale = Vector3.one * Mathf.Clamp01(jawAmount * 1.35f);
        eye.localRotation = Quaternion.Euler(Mathf.Sin(animationTime * .9f) * 5f, Mathf.Sin(animationTime * .65f) * 11f, 0f);

        // Each row interpolates from the left to the right mouth edge and is pushed back by up to
        // .42 at the center as the jaw opens, forming a bowl. This must run after the lid is
        // posed, because MouthEdge reads the lid transform.
        int cavityVertex = 0;
        for (int row = 0; row <= CavitySegments; row++)
            for (int column = 0; column <= CavitySegments; column++)
            {
                float rowAmount = row / (float)CavitySegments;
                float columnAmount = column / (float)CavitySegments;
                cavityVertices[cavityVertex++] = Vector3.Lerp(MouthEdge(rowAmount, -1f),
                    MouthEdge(rowAmount, 1f), columnAmount) - Vector3.forward *
                    (Mathf.Sin(columnAmount * Mathf.PI) * Mathf.Sin(rowAmount * Mathf.PI) * .42f *
                        jawAmount);
            }
        // Reassigning the array applies the new positions. Normals and bounds are recalculated so
        // lighting and culling follow the moving shape.
        cavity.vertices = cavityVertices;
        cavity.RecalculateNormals();
        cavity.RecalculateBounds();
        foreach (MouthSide edge in mouthSides)
        {
            edge.Lip.Update(t => MouthEdge(t, edge.Side), _ => new Vector2(.035f, .045f));
            for (int i = 0; i < edge.Teeth.Length; i++)
            {
                // Teeth sit at t = .2, .4, .6 and .8 along the corner and scale with the jaw, so
                // they shrink away as it closes.
                edge.Teeth[i].localPosition = MouthEdge((i + 1) / 5f, edge.Side) + Vector3.forward * .02f;
                edge.Teeth[i].localScale = Vector3.one * jawAmount;
            }
        }

        foreach (Limb limb in limbs)
        {
            float side = limb.Side;
            // Separate phases make left and right legs move one at a time.
            float cycle01 = Mathf.Repeat(distanceFraction + (side < 0 ? 0f : .5f), 1f);
            float swing = Mathf.Sin(cycle01 * Mathf.PI * 2f) * speedAmount;
            Vector3 root, target, joint;
            if (limb.Arm)
            {
                // The arm target sways forward and back with the gait, then lifts and reaches
                // forward during a bite.
                root = new Vector3(side * .46f, cut * .65f, -.02f);
                target = new Vector3(side * (.79f + .04f * Mathf.Abs(swing)),
                    -1.02f + .1f * Mathf.Abs(swing) + .18f * bitePulse,
                    .1f - swing * .35f + bitePulse * .35f);
                joint = JointPosition(root, target, new Vector3(side, .1f, -.45f), .68f, .88f);
            }
            else
            {
                root = new Vector3(side * .3f, .02f, -.13f);
                float forward, foot;
                // For the first 62% of the cycle the foot slides on the ground from .55 to -.55.
                // The remaining 38% lifts it and swings it forward again. At cycle01 .81,
                // liftAmount is .5, forward is 0 and the lift is .3.
                if (cycle01 < .62f)
                {
                    forward = Mathf.Lerp(.55f, -.55f, cycle01 / .62f);
                    foot = 0f;
                }
                else
                {
                    float liftAmount = (cycle01 - .62f) / .38f;
                    forward = Mathf.Lerp(-.55f, .55f, Mathf.SmoothStep(0f, 1f, liftAmount));
                    foot = Mathf.Sin(liftAmount * Mathf.PI) * .3f;
                }
                // With speedAmount 0 the foot rests at z .05 with no lift.
                Vector3 localTarget = new Vector3(side * .44f, .06f + foot * speedAmount,
                    Mathf.Lerp(.05f, forward, speedAmount));
                // The foot target is placed in the growth root's frame, then brought into the body's frame.
                target = body.InverseTransformPoint(
                    scaleRoot.TransformPoint(localTarget));
                joint = JointPosition(root, target, new Vector3(side * .2f, 0f, 1f), .78f, .96f);
            }

            // Joint and end start folded near the shoulder and unfold as the body rises.
            Vector3 shoulder = new(side * .23f, .09f, 0f);
            joint = Vector3.Lerp(shoulder, joint, riseAmount);
            target = Vector3.Lerp(shoulder, target, riseAmount);

            // Bone radii scale with riseAmount, so the limbs are flat and invisible before the
            // rise.
            BonePose(limb.Upper, root, joint, (limb.Arm ? .12f : .145f) * riseAmount);
            BonePose(limb.Lower, joint, target, (limb.Arm ? .087f : .1f) * riseAmount);
            limb.Joint.localPosition = joint;
            limb.Joint.localScale = Vector3.one * .15f * riseAmount;
            limb.End.localPosition = target;
            limb.End.localScale = Vector3.one * riseAmount;
            // Feet undo the body's rotation so they stay level in the growth root. Hands tilt with
            // the swing and curl during a bite.
            limb.End.localRotation = limb.Arm
                ? Quaternion.Euler(-swing * 17f - bitePulse * 30f, side * -9f, side * 7f)
                : Quaternion.Inverse(body.localRotation) * Quaternion.Euler(0f, side * 7f, 0f);
        }

        // Stores the values TongueCenter reads, then regenerates the tongue from them.
        tongueTime = animationTime;
        tongueReveal = jawAmount;
        tongue.Update(TongueCenter, TongueRadius);
    }

    /// <summary>
    /// The tongue starts just behind the front at cut + .1, dips, and extends forward by up to 1.16
    /// in z, with a sway that grows toward the tip. Every offset is multiplied by tongueReveal, so
    /// at 0 the whole curve collapses to one point inside the mouth.
    /// </summary>
    private Vector3 TongueCenter(float t)
    {
        return new Vector3(Mathf.Sin(t * 5f + tongueTime * 2.4f) * .065f * t * t * tongueReveal,
            cut + (.1f - .8f * t * t + .15f * Mathf.Pow(t, 8f)) * tongueReveal,
            front - .13f + 1.16f * Mathf.Sin(t * Mathf.PI * .63f) * tongueReveal);
    }
    /// <summary>
    /// A flat, wide section tapering toward the tip, which still keeps .008 by .006 at t = 1.
    /// </summary>
    private Vector2 TongueRadius(float t)
    {
        float taper = Mathf.Pow(1f - t, .55f);
        return new Vector2(.125f * taper + .008f, .042f * taper + .006f);
    }
    /// <summary>
    /// t = 0 is the lower jaw corner and t = 1 the matching point carried by the lid's current
    /// position and rotation, with an outward bulge of up to .028 at t = .5. It depends on the lid
    /// having been posed first.
    /// </summary>
    private Vector3 MouthEdge(float t, float side)
    {
        Vector3 at = new(side * .46f, cut + .025f, front + .025f);
        Vector3 fused = lid.localPosition + lid.localRotation * (new Vector3(side * .46f,
            cut + .015f, front + .025f) - hinge);
        return Vector3.Lerp(at, fused, t) + Vector3.right * (side * .028f * Mathf.Sin(t * Mathf.PI));
    }

    private void OnDestroy()
    {
        // Each recorded asset goes through GiftShell.DestroyOwned before the shell is disposed.
        // Clearing and nulling leave nothing for a repeated call to act on.
        foreach (UnityEngine.Object asset in owned) GiftShell.DestroyOwned(asset);
        owned.Clear();
        if (shell != null) { shell.Dispose(); shell = null; }
    }
    /// <summary>
    /// Set once by Initialize; SetPose and DormantWidth test it for null.
    /// </summary>
    private GiftShell shell;
    private Transform scaleRoot, body, lid, anatomy, mouth, eye, upperGums;
    private Mesh sphere, bone, cavity;
    private Material flesh, sinew, ivory, dark, white, iris, pupil;
    private MimicGeometry.Tube tongue;
    /// <summary>
    /// cut, front and depth come from the gift bounds in Initialize. tongueTime and tongueReveal
    /// are per-pose inputs for TongueCenter.
    /// </summary>
    private float cut, front, depth, tongueTime, tongueReveal;
    private Vector3 hinge;
    private float travelDistance, moveSpeed;

    /// <summary>
    /// One arm or leg: two bone segments, a joint ball and an end node for the hand or foot.
    /// </summary>
    private sealed class Limb
    {
        public Transform Upper, Lower, Joint, End;
        public float Side;
        public bool Arm;
    }
    private sealed class MouthSide
    {
        public float Side;
        public MimicGeometry.Tube Lip;
        /// <summary>
        /// Four teeth per corner, placed by SetPose at (i+1)/5 along the edge.
        /// </summary>
        public Transform[] Teeth = new Transform[4];
    }
}
