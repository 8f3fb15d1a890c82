/*
 * Implements the host-only /present chat command and the server-side mimic ambush. Spawn places a
 * vanilla gift box and writes its private content fields directly; a 50% roll picks either the
 * mimic definition or random loot. Mimic gifts are tracked in Ambushes. They enter it through
 * Spawn, save loading, and a once-per-second scan. Each call of TickPickupAmbushes opens held
 * mimic gifts through OpenGiftBoxServerRpc. GuardOpen, running as a prefix on that RPC, lets the
 * opening execute only once per gift and only while a player holds it; Opened records which gifts
 * have executed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PresentMimic;

/// <summary>
/// Host-side /present command. One roll decides whether the spawned gift hides
/// a mimic, which opens itself once a player holds the present.
/// </summary>
internal static class PresentCommand
{
    /// <summary>
    /// These refs read and write GiftBoxItem's private content fields by their field names, with no
    /// reflection cost on each call.
    /// </summary>
    private static readonly AccessTools.FieldRef<GiftBoxItem, GameObject> Contents = AccessTools.FieldRefAccess<GiftBoxItem, GameObject>("objectInPresent");
    private static readonly AccessTools.FieldRef<GiftBoxItem, Item> ContentsItem = AccessTools.FieldRefAccess<GiftBoxItem, Item>("objectInPresentItem");
    private static readonly AccessTools.FieldRef<GiftBoxItem, int> ContentsValue = AccessTools.FieldRefAccess<GiftBoxItem, int>("objectInPresentValue");
    private static readonly AccessTools.FieldRef<GiftBoxItem, bool> Prepared = AccessTools.FieldRefAccess<GiftBoxItem, bool>("loadedItemFromSave");
    private static readonly System.Random Random = new();
    /// <summary>
    /// Mimic gifts waiting to be held; because this is a set, repeated Watch calls for the same
    /// gift change nothing.
    /// </summary>
    private static readonly HashSet<GiftBoxItem> Ambushes = new();
    /// <summary>
    /// Gifts whose mimic opening has executed; a second opening of the same gift is refused.
    /// </summary>
    private static readonly HashSet<GiftBoxItem> Opened = new();
    /// <summary>
    /// The RPC execution stage field on NetworkBehaviour, read by GuardOpen.
    /// </summary>
    private static readonly FieldInfo RpcStage = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
    private static float nextSpawn;
    private static float nextDiscovery;

    internal static void Watch(GiftBoxItem gift)
    {
        // Only gifts whose content item is the mimic definition are tracked; every other gift is
        // ignored.
        if (gift == null || ContentsItem.Invoke(gift) != MimicAssets.Definition) return;
        Ambushes.Add(gift);
    }

    internal static void TickPickupAmbushes()
    {
        var network = NetworkManager.Singleton;
        if (network == null || !network.IsServer) return;
        // Once per unscaled second, every spawned gift box is checked, which picks up mimic gifts
        // created by any path. Opened is also pruned of destroyed or despawned gifts.
        if (Time.unscaledTime >= nextDiscovery)
        {
            nextDiscovery = Time.unscaledTime + 1f;
            foreach (var spawned in UnityEngine.Object.FindObjectsOfType<GiftBoxItem>())
                if (spawned.IsSpawned) Watch(spawned);
            Opened.RemoveWhere(gift => gift == null || !gift.IsSpawned);
        }
        // The loop runs over a copy because entries are removed from the set inside it.
        foreach (var gift in Ambushes.ToArray())
        {
            // Gifts that are gone, deactivated or already opened are dropped. Gifts that are not
            // held stay tracked.
            if (gift == null || gift.deactivated || Opened.Contains(gift)) { Ambushes.Remove(gift); continue; }
            if (!CanAmbush(gift)) continue;
            // This can fire on successive ticks until GuardOpen adds the gift to Opened; the next
            // tick then drops it.
            gift.OpenGiftBoxServerRpc();
        }
    }

    /// <summary>
    /// Requires a live, player-controlled holder with the gift in one of their item slots or the
    /// item-only slot; isHeld on its own is not enough.
    /// </summary>
    private static bool CanAmbush(GiftBoxItem gift) =>
        Plugin.Enabled.Value && gift.IsSpawned && gift.isHeld && gift.playerHeldBy != null &&
        gift.playerHeldBy.isPlayerControlled && !gift.playerHeldBy.isPlayerDead && gift.playerHeldBy.ItemSlots != null &&
        (gift.playerHeldBy.ItemSlots.Contains(gift) || gift.playerHeldBy.ItemOnlySlot == gift);

    internal static bool GuardOpen(GiftBoxItem gift)
    {
        var network = NetworkManager.Singleton;
        // Off the server, or for a non-mimic gift, the original RPC runs unchanged.
        if (network == null || !network.IsServer || ContentsItem.Invoke(gift) != MimicAssets.Definition) return true;
        // Only the Execute stage is gated; any other stage lets the call proceed so the RPC can
        // still be sent.
        if (RpcStage.GetValue(gift).ToString() != "Execute") return true;
        if (Opened.Contains(gift) || gift.deactivated || !CanAmbush(gift)) return false;
        // The gift is marked before the opening runs, so any later opening request for it returns
        // false.
        Opened.Add(gift);
        return true;
    }
    internal static void ResetAmbushes()
    {
        Ambushes.Clear();
        Opened.Clear();
        // Zero forces a gift scan on the next tick.
        nextDiscovery = 0f;
    }
    internal static bool Matches(string text) =>
        string.Equals(text?.Trim(), "/present", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// NextDouble gives a value in [0, 1); values below 0.5 choose the mimic, which is half of all
    /// rolls.
    /// </summary>
    internal static bool IsMimicRoll(double roll) => roll >= 0 && roll < 0.5;

    internal static void Spawn()
    {
        var network = NetworkManager.Singleton;
        var round = StartOfRound.Instance;
        var player = round != null ? round.localPlayerController : null;
        if (network == null || !network.IsListening || !network.IsServer)
        {
            Tip("Only the host can spawn a present."); return;
        }
        if (player == null || player.isPlayerDead || !player.isPlayerControlled || round.shipIsLeaving || RoundManager.Instance == null)
        {
            Tip("Join a round as a living player before spawning a present."); return;
        }
        if (!Plugin.Enabled.Value) { Tip("Present Mimic is disabled in the host configuration."); return; }
        // The two-second cooldown is set only after a spawn succeeds.
        if (Time.unscaledTime < nextSpawn) { Tip("Wait two seconds between presents."); return; }

        var gift = MimicAssets.VanillaGift();
        // Candidate loot is scrap with a grabbable prefab and a positive maxValue; gift boxes are
        // excluded so a gift never contains a gift.
        var possibilities = round.allItemsList.itemsList
            .Where(item => item != null && item.isScrap && item.spawnPrefab != null &&
                           item.spawnPrefab.GetComponent<GrabbableObject>() != null && item.spawnPrefab.GetComponent<GiftBoxItem>() == null && item.maxValue > 0)
            .ToArray();
        if (gift == null || possibilities.Length == 0)
        {
            Tip("The game's gift and loot prefabs are not ready yet."); return;
        }

        // The spot is 1.1 m ahead at 0.8 m height along the flattened look direction; if a wall is
        // hit, it is pulled back 0.3 m from the hit point.
        var forward = Vector3.ProjectOnPlane(player.gameplayCamera.transform.forward, Vector3.up).normalized;
        var start = player.transform.position + Vector3.up * 0.8f;
        var target = start + forward * 1.1f;
        if (Physics.Linecast(start, target, out var wall, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            target = wall.point - forward * 0.3f;
        // A floor must exist within 4 m below that spot; the gift is then placed 0.25 m above the
        // floor.
        if (!Physics.Raycast(target, Vector3.down, out var floor, 4f, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        { Tip("Stand near a clear floor before spawning a present."); return; }
        target = floor.point + Vector3.up * 0.25f;

        bool ambush = IsMimicRoll(Random.NextDouble());
        var rolledGift = ambush ? MimicAssets.Definition : possibilities[Random.Next(possibilities.Length)];
        var instance = UnityEngine.Object.Instantiate(gift.spawnPrefab, target, Quaternion.identity);
        try
        {
            var component = instance.GetComponent<GiftBoxItem>();
            ContentsItem.Invoke(component) = rolledGift;
            Contents.Invoke(component) = ambush ? MimicAssets.OpenedPrefab : rolledGift.spawnPrefab;
            // Random.Next excludes its upper bound. For example, with minValue 50, maxValue 80 and
            // multiplier 0.4, the draw falls in 75..114, giving a value of 30..45. A mimic gift's
            // contents are worth 0.
            ContentsValue.Invoke(component) = ambush ? 0 : Mathf.Max(1, (int)(Random.Next(rolledGift.minValue + 25, Math.Max(rolledGift.minValue + 26, rolledGift.maxValue + 35)) * RoundManager.Instance.scrapValueMultiplier));
            Prepared.Invoke(component) = true;
            // The box itself is worth nothing; only the contents carry value.
            component.SetScrapValue(0);
            // All content fields are written before Spawn.
            component.NetworkObject.Spawn();
            if (ambush) Watch(component);
            component.isInElevator = component.isInShipRoom = player.isInHangarShipRoom;

            nextSpawn = Time.unscaledTime + 2f;
            Tip("Present spawned. 50% ambush on pickup [E]. Safe gifts open normally [LMB].");
            Plugin.Log.LogInfo("Spawned a vanilla command gift with a single host-authoritative 50% roll.");
        }
        catch (Exception error)
        {
            var spawned = instance.GetComponent<NetworkObject>();
            // If the failure came after Spawn, the networked object is despawned; otherwise the
            // local instance is destroyed.
            if (spawned != null && spawned.IsSpawned) spawned.Despawn(); else UnityEngine.Object.Destroy(instance);
            Plugin.Log.LogError($"Could not spawn the command present: {error}");
            Tip("Could not spawn the present. See Present Mimic's log.");
        }
    }

    private static void Tip(string message)
    {
        HUDManager.Instance?.DisplayTip("Present", message, false, false, "PresentMimicCommand");
    }
}

/// <summary>Captures the local player's submitted chat slash command before the
/// ordinary HUD code handles it.</summary>
[HarmonyPatch(typeof(HUDManager), "SubmitChat_performed")]
internal static class PresentChatCommand
{
    /// <summary>
    /// First priority lets this prefix see the chat text before other prefixes.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(HUDManager __instance, InputAction.CallbackContext context)
    {
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // Only a performed submit by a living local player who is typing in chat counts.
        if (!context.performed || player == null || !player.isTypingChat || player.isPlayerDead) return;
        if (!PresentCommand.Matches(__instance.chatTextField.text)) return;
        // The text is cleared before the original chat handler runs.
        __instance.chatTextField.text = "";
        PresentCommand.Spawn();
    }
}

/// <summary>Recognises mimic gifts restored from save data.</summary>
[HarmonyPatch(typeof(GiftBoxItem), "LoadItemSaveData")]
internal static class RestoreSavedMimicGift
{
    private static void Postfix(GiftBoxItem __instance, Item ___objectInPresentItem, ref GameObject ___objectInPresent)
    {
        // When a saved gift's contents are the mimic definition, its prefab is set to the opened
        // mimic prefab and the gift is tracked again.
        if (___objectInPresentItem == MimicAssets.Definition)
        {
            ___objectInPresent = MimicAssets.OpenedPrefab;
            PresentCommand.Watch(__instance);
        }
    }
}

/// <summary>Lets a mimic gift open only once, and only while a player holds it.</summary>
[HarmonyPatch(typeof(GiftBoxItem), "OpenGiftBoxServerRpc")]
internal static class OnePickupAmbush
{
    /// <summary>
    /// Returning false skips the original RPC body.
    /// </summary>
    private static bool Prefix(GiftBoxItem __instance) => PresentCommand.GuardOpen(__instance);
}
