/*
 * Builds a local-only preview driven by keys. F8 places a PresentMimicVisual built from the
 * vanilla gift prefab on the floor about 4 m ahead, F9 toggles between reveal and reset, and F10
 * removes it. Each frame, Update passes the normalised reveal progress and elapsed seconds to
 * SetPose. The preview is cleared when the switch is off, when no round exists, or when the round
 * changes. No network object is created.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using PresentMimic.Visuals;
using GameNetcodeStuff;

namespace PresentMimic;

/// <summary>
/// Local-only F8-F10 preview, enabled by the EnableVisualPreview configuration switch.
/// </summary>
internal sealed class PresentMimicPreview : MonoBehaviour
{
    private PresentMimicVisual preview;
    /// <summary>
    /// The round the preview was placed in; a different round clears it.
    /// </summary>
    private StartOfRound ownerRound;
    private bool revealing;
    private float revealStart;

    private void Update()
    {
        var round = StartOfRound.Instance;
        if (!Plugin.EnableVisualPreview.Value || round == null || (ownerRound != null && ownerRound != round)) { Clear(); return; }
        var player = round.localPlayerController;
        if (player == null) return;

        var keys = Keyboard.current;
        if (keys != null)
        {
            // F10 works even while the player is dead or not in control.
            if (keys.f10Key.wasPressedThisFrame) Clear();
            if (!player.isPlayerDead && player.isPlayerControlled && player.gameplayCamera != null)
            {
                if (keys.f8Key.wasPressedThisFrame) Place(round);
                if (keys.f9Key.wasPressedThisFrame && preview != null)
                {
                    // Both directions restart the clock; a reset snaps the pose back to 0 at once.
                    revealing = !revealing; revealStart = Time.time;
                    Tip(revealing ? "Revealing the mimic." : "Reset to the original present size.");
                }
            }
        }
        if (preview != null)
        {
            float elapsed = Mathf.Max(0, Time.time - revealStart);
            // Progress is elapsed time divided by RevealSeconds, clamped to 0.5..5 s. For example,
            // with RevealSeconds 1.8 and 0.9 s elapsed, progress is 0.5. The second argument is
            // elapsed seconds, or 0 when not revealing.
            preview.SetPose(revealing ? Mathf.Clamp01(elapsed / Mathf.Clamp(Plugin.RevealSeconds.Value, .5f, 5f)) : 0, revealing ? elapsed : 0);
        }
    }

    private void Place(StartOfRound round)
    {
        if (round.allItemsList == null || round.allItemsList.itemsList == null) return;
        Item gift = null;
        // The first item whose prefab carries a GiftBoxItem supplies the meshes.
        foreach (var item in round.allItemsList.itemsList) if (item != null && item.spawnPrefab != null && item.spawnPrefab.GetComponent<GiftBoxItem>() != null) { gift = item; break; }
        if (gift == null) { Tip("Vanilla present prefab is not available in this session."); return; }

        var player = round.localPlayerController;
        var forward = Vector3.ProjectOnPlane(player.gameplayCamera.transform.forward, Vector3.up).normalized;
        // Looking straight up or down flattens the forward vector to near zero, so the body's
        // forward is used instead.
        if (forward.sqrMagnitude < .01f) forward = player.transform.forward;
        // The ray starts 2 m above a point 4 m ahead and searches up to 8 m down.
        var origin = player.transform.position + forward * 4f + Vector3.up * 2f;
        if (!Physics.Raycast(origin, Vector3.down, out var floor, 8f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        { Tip("No floor ahead for a visual preview."); return; }

        // Only one preview exists at a time.
        Clear();
        var root = new GameObject("PresentMimic local visual preview (no gameplay)");
        try
        {
            root.transform.position = floor.point + Vector3.up * .015f;
            // The preview sits 1.5 cm above the floor, facing back toward the player.
            root.transform.rotation = Quaternion.LookRotation(-forward, Vector3.up);
            preview = root.AddComponent<PresentMimicVisual>();
            preview.Initialize(gift.spawnPrefab, Quaternion.Euler(gift.restingRotation), Plugin.RevealedBoxScale.Value);
            ownerRound = round; revealing = false; revealStart = Time.time;
            Tip("F9: grow/reveal or reset. F10: remove. This preview is visible only to you.");
            Plugin.Log.LogInfo($"Visual preview uses vanilla '{gift.itemName}' meshes/materials; dormant width {preview.DormantWidth:F3} m, growth {Plugin.RevealedBoxScale.Value:F2}x. No real gift was spawned or modified.");
        }
        catch (System.Exception error)
        {
            // Destroying the root also removes any partly built visual.
            Destroy(root); preview = null;
            Plugin.Log.LogError("Could not create the present visual; no gameplay objects were changed. " + error);
            Tip("Preview could not be built. See the PresentMimic log entry.");
        }
    }

    private static void Tip(string text)
    {
        if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("Present Mimic visual preview", text, false, false, "PMVisualPreview");
    }
    /// <summary>
    /// This also resets the round and reveal state, so the next placement starts dormant.
    /// </summary>
    private void Clear() { if (preview != null) Destroy(preview.gameObject); preview = null; ownerRound = null; revealing = false; }
    private void OnDestroy() => Clear();
}
