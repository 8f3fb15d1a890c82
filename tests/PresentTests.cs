/*
 * Covers the /present chat command and gift boxes that hold a mimic. Command resubmits until the
 * roll gives the wanted kind, and Saved builds a gift from save data with chosen contents.
 * Traverse reads the gift's private contents and value fields by name. Safe gifts must open into
 * their scrap, and mimic gifts must turn into a revealed mimic on pickup.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PresentMimic.Tests;

public class PresentTests
{
    static Item Contents(GiftBoxItem gift) => Traverse.Create(gift).Field<Item>("objectInPresentItem").Value;
    static int Value(GiftBoxItem gift) => Traverse.Create(gift).Field<int>("objectInPresentValue").Value;

    /// <summary>Submits /present until a present of the wanted kind appears; the others are removed.</summary>
    static GiftBoxItem Command(bool mimic)
    {
        // Allows up to 40 tries. Each unwanted gift is despawned and 2.1 s pass so that the next
        // command clears the two-second wait. The padded, mixed-case " /Present " is still
        // accepted as the command.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            HUDManager.Instance.SubmitChat(" /Present ");
            Engine.Step();
            var gift = World.Presents.Single();
            if ((Contents(gift) == MimicAssets.Definition) == mimic) return gift;
            gift.NetworkObject.Despawn();
            Engine.Step(2.1f);
        }
        throw new InvalidOperationException("The roll never came up.");
    }

    static GiftBoxItem Saved(bool mimic, Vector3 at)
    {
        var gift = Level.Spawn<GiftBoxItem>(Level.Present, at);
        // The save data is the item's index in the items list, and that index chooses the
        // contents.
        gift.LoadItemSaveData(Level.Items.itemsList.IndexOf(mimic ? MimicAssets.Definition : Level.Scrap));
        Engine.Step();
        return gift;
    }

    [Fact]
    public void PresentCommandSpawnsARolledPresentThatOpensTheVanillaWay()
    {
        var player = World.Start();
        Level.EnterBuilding(player);
        var gift = Command(mimic: false);

        // The command is not sent on as chat, the text field is cleared and a tip describes the
        // ambush odds.
        Assert.Empty(HUDManager.Instance.sentChat);
        Assert.Equal("", HUDManager.Instance.chatTextField.text);
        Assert.Contains("Present spawned. 50% ambush on pickup [E]. Safe gifts open normally [LMB].", World.Tips);
        Assert.True(gift.IsSpawned);
        Engine.Run(.5f);
        // After half a second the gift rests at (0, 0.1, -8.9) and holds the scrap. Its value is
        // from 18 to 37, which is 45 to 94 scaled by 0.4 and truncated.
        Assert.True(Vector3.Distance(gift.transform.position, new Vector3(0f, .1f, -8.9f)) < .01f);
        Assert.Equal(Level.Scrap, Contents(gift));
        Assert.InRange(Value(gift), (int)(45 * .4f), (int)(94 * .4f));

        int rolled = Value(gift);
        // Opening the gift removes it and drops the cup with the value that was rolled.
        player.GrabObject(gift);
        player.ActivateItem();
        Engine.Step();
        Assert.Empty(World.Presents);
        var cup = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Single(o => o.itemProperties == Level.Scrap);
        Assert.Equal(rolled, cup.scrapValue);
    }

    [Fact]
    public void TheSpawnPointIsPulledBackFromAWallAhead()
    {
        var player = World.Start();
        Level.EnterBuilding(player);
        player.transform.position = new Vector3(0f, 0f, 11.5f);
        HUDManager.Instance.SubmitChat("/present");
        Engine.Run(.5f);
        Assert.Equal(11.7f, World.Presents.Single().transform.position.z, 3);
    }

    [Fact]
    public void PresentCommandRefusals()
    {
        // Refused submits once and expects the given tip with no present spawned.
        void Refused(string tip)
        {
            HUDManager.Instance.SubmitChat("/present");
            Engine.Step();
            Assert.Equal(tip, World.Tips.Last());
            Assert.Empty(World.Presents);
        }
        // Each refusal breaks one condition and restores it before the next: host role, an active
        // round, the Enabled setting, nearby floor and finally the present prefab, which the
        // finally block reinserts at index 0.
        World.Start(host: false);
        Refused("Only the host can spawn a present.");

        var player = World.Start();
        Level.EnterBuilding(player);
        StartOfRound.Instance.shipIsLeaving = true;
        Refused("Join a round as a living player before spawning a present.");
        StartOfRound.Instance.shipIsLeaving = false;
        Plugin.Enabled.Value = false;
        Refused("Present Mimic is disabled in the host configuration.");
        Plugin.Enabled.Value = true;
        player.transform.position = new Vector3(100f, 0f, 100f);
        Refused("Stand near a clear floor before spawning a present.");
        Level.Items.itemsList.Remove(Level.Present);
        try { Refused("The game's gift and loot prefabs are not ready yet."); }
        finally { Level.Items.itemsList.Insert(0, Level.Present); }

        Level.EnterBuilding(player);
        HUDManager.Instance.SubmitChat("/present");
        Engine.Step();
        // A second command one step later hits the two-second wait and leaves a single present.
        HUDManager.Instance.SubmitChat("/present");
        Engine.Step();
        Assert.Equal("Wait two seconds between presents.", World.Tips.Last());
        Assert.Single(World.Presents);
        Assert.Empty(HUDManager.Instance.sentChat);
    }

    [Fact]
    public void PickingUpAMimicPresentOpensItIntoARevealedMimic()
    {
        var player = World.Start();
        Level.EnterBuilding(player);
        var gift = Command(mimic: true);
        Engine.Run(.5f);
        var at = gift.transform.position;

        // Two steps after the grab the present is gone, and one mimic in phase 1 stands within 0.2
        // of the present's x and z.
        player.GrabObject(gift);
        Engine.Step();
        Engine.Step();
        Assert.Empty(World.Presents);
        var mimic = World.Mimics.Single();
        Assert.Equal(1, mimic.Phase);
        Assert.True(Vector3.Distance(new Vector3(at.x, 0f, at.z), mimic.transform.position) < .2f);
    }

    [Fact]
    public void TheGuardOpensEachMimicPresentOnceAndOnlyWhileHeld()
    {
        var player = World.Start();
        Level.EnterBuilding(player);
        // A mimic gift opened while not held, or held but deactivated, stays shut. A held gift
        // opened twice gives one mimic, while a safe gift opens into scrap without being held.
        var alone = Saved(mimic: true, new Vector3(2f, 0f, -9f));
        alone.OpenGiftBoxServerRpc();
        Assert.Empty(World.Mimics);

        player.GrabObject(alone);
        alone.deactivated = true;
        Engine.Run(1f);
        alone.OpenGiftBoxServerRpc();
        Assert.Empty(World.Mimics);

        var held = Saved(mimic: true, new Vector3(-2f, 0f, -9f));
        player.SwitchToItemSlot(1);
        player.GrabObject(held);
        held.OpenGiftBoxServerRpc();
        held.OpenGiftBoxServerRpc();
        Engine.Step();
        Assert.Single(World.Mimics);

        var safe = Saved(mimic: false, new Vector3(0f, 0f, -7f));
        safe.OpenGiftBoxServerRpc();
        Engine.Step();
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<GrabbableObject>(), o => o.itemProperties == Level.Scrap);
    }

    [Fact]
    public void ASavedMimicPresentIsWatchedAndAmbushesOnPickup()
    {
        var player = World.Start();
        Level.EnterBuilding(player);
        var gift = Saved(mimic: true, new Vector3(0f, 0f, -9f));
        // A gift loaded with mimic contents carries OpenedPrefab as its object, and picking it up
        // reveals the mimic within 0.05 s.
        Assert.Equal(MimicAssets.OpenedPrefab, Traverse.Create(gift).Field<GameObject>("objectInPresent").Value);

        player.GrabObject(gift);
        Engine.Run(.05f);
        Assert.Empty(World.Presents);
        Assert.Equal(1, World.Mimics.Single().Phase);
    }
}
