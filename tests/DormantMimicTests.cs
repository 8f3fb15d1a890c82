/*
 * Follows a dormant mimic from its spawn roll to its reveal. Land ends the round and lands again,
 * then returns only the log lines written by that landing, so tests can read the outcome of the
 * roll. Sound checks read the recorded played list of the mimic's AudioSource, and the voice tests
 * drive MimicVoice directly to see which enemy sounds it borrows and when it growls, bites and
 * steps.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace PresentMimic.Tests;

public class DormantMimicTests
{
    /// <summary>Lands the ship for a new roll and returns the plug-in's log lines it wrote.</summary>
    static string[] Land()
    {
        // Ending the previous round first lets each call roll again, which the repeated landings
        // in the skip test depend on.
        var round = StartOfRound.Instance;
        round.ShipLeft();
        Engine.Step();
        // Counting the existing lines first keeps messages from earlier landings out of the
        // result.
        int before = BepInEx.Logging.Logger.Lines.Count;
        round.LandShip();
        Engine.Run(.05f);
        return BepInEx.Logging.Logger.Lines.Skip(before).ToArray();
    }

    [Fact]
    public void LandingRollsOnceForADormantMimicAtALootMarkerClearedWhenTheShipLeaves()
    {
        World.Start();
        Plugin.SpawnChance.Value = 1f;
        Assert.Contains(Land(), l => l.Contains("Spawned one independent indoor mimic at a loot marker."));
        var mimic = World.Mimics.Single();
        var at = mimic.transform.position;
        Assert.Equal(0, mimic.Phase);
        // The mimic's x and z must match those of a loot marker lying at y 0, within 0.01.
        Assert.Contains(Object.FindObjectsOfType<RandomScrapSpawn>(), m => Vector3.Distance(m.transform.position, new Vector3(at.x, 0f, at.z)) < .01f);
        Engine.Run(1f);
        Assert.Single(World.Mimics);

        // Leaving the ship and running two steps must remove the mimic, and the next landing puts
        // it back at the same point.
        StartOfRound.Instance.ShipLeave();
        Engine.Step();
        Engine.Step();
        Assert.Empty(World.Mimics);
        Land();
        Assert.Equal(at, World.Mimics.Single().transform.position);
    }

    [Fact]
    public void TheSpawnSkipsFailedRollsUsedMarkersNearPlayersAndBlockedMarkers()
    {
        const string skipped = "Mimic spawn skipped: no clear, unoccupied indoor loot marker.";
        var player = World.Start();
        // At the starting chance the first landing is expected to log a failed roll; the chance is
        // raised to 1 only afterwards.
        Assert.Contains(Land(), l => l.Contains("This round's rare mimic spawn roll did not pass."));
        Plugin.SpawnChance.Value = 1f;
        var markers = Object.FindObjectsOfType<RandomScrapSpawn>();
        // Marking every marker but the first as used leaves one candidate, so each later landing
        // tests a single reason for skipping it.
        foreach (var marker in markers.Skip(1)) marker.spawnUsed = true;
        var free = markers[0].transform.position;

        Level.EnterBuilding(player);
        // A player inside the building and 5 units from the free marker is enough to skip it.
        player.transform.position = free + Vector3.right * 5f;
        Assert.Contains(Land(), l => l.Contains(skipped));
        player.transform.position = Level.EntrancePosition;
        // With the player back at the entrance, a collider one unit above the marker blocks it
        // instead.
        var crate = new GameObject("Crate") { layer = 8 };
        crate.transform.position = free + Vector3.up;
        crate.AddComponent<BoxCollider>();
        Assert.Contains(Land(), l => l.Contains(skipped));
        Object.Destroy(crate);
        // Once the crate is gone, marking the last marker as used leaves none; no landing here
        // ever spawns a mimic.
        markers[0].spawnUsed = true;
        Assert.Contains(Land(), l => l.Contains(skipped));
        Assert.Empty(World.Mimics);
    }

    [Fact]
    public void ADormantMimicCreaksAndRevealsWhenPickedUp()
    {
        var player = World.Start();
        Level.EnterBuilding(player);
        var mimic = World.Dormant(new Vector3(0f, 0f, -9f));
        var voice = mimic.GetComponent<AudioSource>();
        // The first creak comes between 14.5 and 15.5 seconds at volume 0.3, and a second creak
        // comes by 39.5 seconds.
        Engine.Run(14.5f);
        Assert.DoesNotContain(voice.played, p => p.clip == MimicAssets.Creak);
        Engine.Run(1f);
        Assert.Single(voice.played, p => p.clip == MimicAssets.Creak && p.volume == .3f);
        Engine.Run(24f);
        Assert.Equal(2, voice.played.Count(p => p.clip == MimicAssets.Creak));

        // GrabObject reports success, yet within 0.1 s the mimic has left the hand and slot 0,
        // reached phase 1 and stopped being grabbable.
        Assert.True(player.GrabObject(mimic));
        Engine.Run(.1f);
        Assert.Equal(1, mimic.Phase);
        Assert.False(mimic.isHeld);
        Assert.Null(player.ItemSlots[0]);
        Assert.False(mimic.grabbable);
        // Layer, tag and scan text all change at the reveal. RevealAmount is still partial after
        // 0.1 s and reaches 1 by 1.9 s.
        Assert.Equal(19, mimic.gameObject.layer);
        Assert.Equal("Enemy", mimic.gameObject.tag);
        var scan = mimic.GetComponentInChildren<ScanNodeProperties>();
        Assert.Equal(("Present mimic", "Ambush predator"), (scan.headerText, scan.subText));
        Assert.Contains(voice.played, p => p.clip == MimicAssets.Reveal);
        var visual = mimic.GetComponentInChildren<PresentMimic.Visuals.PresentMimicVisual>();
        Assert.InRange(visual.RevealAmount, .01f, .2f);
        Engine.Run(1.8f);
        Assert.Equal(1f, visual.RevealAmount);
    }

    [Fact]
    public void TheVoiceBorrowsLoadedEnemySounds()
    {
        World.Start();
        var roar = AudioClip.Create("Crawler roar", 10, 1, 22050, false);
        var anger = AudioClip.Create("Bracken anger", 10, 1, 22050, false);
        var crawler = new GameObject("Crawler") { };
        var crawlerAI = crawler.AddComponent<CrawlerAI>();
        crawlerAI.longRoarSFX = new[] { roar };
        crawlerAI.creatureVoice = crawler.AddComponent<AudioSource>();
        crawlerAI.creatureVoice.outputAudioMixerGroup = new AudioMixerGroup();
        var bracken = new GameObject("Bracken").AddComponent<FlowermanAI>();
        bracken.creatureAngerVoice = bracken.gameObject.AddComponent<AudioSource>();
        bracken.creatureAngerVoice.clip = anger;
        // Each prefab is wrapped in its own EnemyType, and the finally block destroys these so
        // that the enemies outlive the test no longer.
        var types = new[] { crawler, bracken.gameObject }.Select(p => { var t = ScriptableObject.CreateInstance<EnemyType>(); t.enemyPrefab = p; return t; }).ToArray();
        try
        {
            var voice = new GameObject("Mimic").AddComponent<AudioSource>();
            var vocals = voice.gameObject.AddComponent<MimicVoice>();
            vocals.Initialize(voice);
            // Roar plays the crawler's roar clip and takes over the crawler voice's mixer group.
            // In phase 2, Animate loads the bracken anger clip into the second AudioSource.
            vocals.Roar(Time.timeAsDouble);
            Assert.Equal(roar, voice.played.Single().clip);
            Assert.Equal(crawlerAI.creatureVoice.outputAudioMixerGroup, voice.outputAudioMixerGroup);
            vocals.Animate(2, 0, Time.timeAsDouble, 0f, 0f);
            Assert.Equal(anger, voice.GetComponentsInChildren<AudioSource>()[1].clip);
        }
        finally { foreach (var t in types) Object.DestroyImmediate(t); }
    }

    [Fact]
    public void VoiceRules()
    {
        World.Start();
        var voice = new GameObject("Mimic").AddComponent<AudioSource>();
        var vocals = voice.gameObject.AddComponent<MimicVoice>();
        vocals.Initialize(voice);
        var growl = voice.GetComponentsInChildren<AudioSource>()[1];
        double now = Time.timeAsDouble;

        // A roar stamped three seconds in the past plays nothing.
        vocals.Roar(now - 3);
        Assert.Empty(voice.played);

        // Sixty calls let the growl volume settle. It reaches 0.46 with a second argument of 0 and
        // 0.18 when that argument equals now, and the growl falls silent in phase 3.
        for (int i = 0; i < 60; i++) vocals.Animate(2, 0, now, 0f, 0f);
        Assert.Equal(.46f, growl.volume, 3);
        Assert.True(growl.isPlaying);
        for (int i = 0; i < 60; i++) vocals.Animate(2, now, now, 0f, 0f);
        Assert.Equal(.18f, growl.volume, 3);
        for (int i = 0; i < 60; i++) vocals.Animate(3, 0, now, 0f, 0f);
        Assert.False(growl.isPlaying);

        // The bite clip plays once, between 0.3 and 0.5 s after the second argument, and not yet
        // at 0.3 s.
        vocals.Animate(2, now, now + .3, 0f, 0f);
        Assert.Empty(voice.played);
        vocals.Animate(2, now, now + .4, 0f, 0f);
        vocals.Animate(2, now, now + .5, 0f, 0f);
        Assert.Single(voice.played, p => p.clip == MimicAssets.Bite);

        // Raising the fourth argument by 0.5 per call, with the fifth at 4, yields exactly two
        // footsteps over three calls.
        vocals.Animate(2, 0, now, 1f, 4f);
        vocals.Animate(2, 0, now, 1.5f, 4f);
        vocals.Animate(2, 0, now, 2f, 4f);
        Assert.Equal(2, voice.played.Count(p => p.clip == MimicAssets.Footstep));
    }
}
