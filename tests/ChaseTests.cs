/*
 * Runs a revealed mimic through a simulated scene and advances time with Engine and World.Until.
 * It checks chase speed, targeting, bite timing and death through the mimic's Phase, Target and
 * TravelDistance. Phase 2 is the chase, 3 follows a dead or departed target, and 4 follows three
 * hits. Armed builds the setup that the hit tests share.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace PresentMimic.Tests;

public class ChaseTests
{
    [Fact]
    public void ARevealedMimicChasesAcceleratesAndBitesRepeatedly()
    {
        var player = World.Start();
        Level.EnterBuilding(player);
        // Target holds a client id: the starting player reads as 0, and the player added with id 1
        // reads as 1.
        var mimic = World.Revealed(player, new Vector3(0f, 0f, -3f));
        Assert.Equal(2, mimic.Phase);
        Assert.Equal(0ul, mimic.Target);
        Assert.True(mimic.Agent.isOnNavMesh);
        float start = mimic.transform.position.z;
        Engine.Run(1f);
        // One second of chasing must bring the speed to between 4.1 and 4.3 and cover more than 2
        // units.
        Assert.InRange(mimic.PursuitSpeed, 4.1f, 4.3f);
        Assert.True(mimic.transform.position.z < start - 2f);
        Assert.True(mimic.TravelDistance > 2f);

        // Each bite takes 40 and leaves causeOfDeath at Unknown while the player lives. Bites come
        // about a second apart, so the third one, at 20 health, kills with Mauling.
        World.Until(() => player.health != 100);
        Assert.Equal(60, player.health);
        Assert.Equal(CauseOfDeath.Unknown, player.causeOfDeath);
        double firstBite = Time.timeAsDouble;
        World.Until(() => player.health != 60);
        Assert.InRange(Time.timeAsDouble - firstBite, 1.0, 1.1);
        World.Until(() => player.isPlayerDead);
        Assert.Equal(CauseOfDeath.Mauling, player.causeOfDeath);
        // Phase 3 arrives on the step after the death.
        Engine.Step();
        Assert.Equal(3, mimic.Phase);
    }

    /// <summary>
    /// The first row is the baseline that bites, and every other row changes one or two inputs and
    /// must not bite. A gap of 0.5 from attackAt to now passes, while gaps of 0.3, 0.9 and 10 fail.
    /// A distance of 1.9 or -0.1, a duration of 0.4, a NaN time and an infinite distance also
    /// refuse.
    /// </summary>
    [Theory]
    [InlineData(10.0, 5.0, 1.8, 9.5, 1.0f, true, true, true)]
    [InlineData(10.0, 5.0, 1.8, 9.5, 1.0f, false, true, false)]
    [InlineData(10.0, 5.0, 1.8, 9.5, 1.0f, true, false, false)]
    [InlineData(10.0, 5.0, 1.8, 9.5, 1.9f, true, true, false)]
    [InlineData(10.0, 5.0, 1.8, 9.5, -0.1f, true, true, false)]
    [InlineData(10.0, 5.0, 0.4, 9.5, 1.0f, true, true, false)]
    [InlineData(7.5, 5.0, 1.8, 7.2, 1.0f, true, true, false)]
    [InlineData(10.0, 5.0, 1.8, 9.7, 1.0f, true, true, false)]
    [InlineData(10.0, 5.0, 1.8, 9.1, 1.0f, true, true, false)]
    [InlineData(10.0, 5.0, 1.8, 0.0, 1.0f, true, true, false)]
    [InlineData(double.NaN, 5.0, 1.8, 9.5, 1.0f, true, true, false)]
    [InlineData(10.0, 5.0, 1.8, 9.5, float.PositiveInfinity, true, true, false)]
    public void CanBiteRules(double now, double revealedAt, double duration, double attackAt, float distance, bool live, bool clear, bool bites) =>
        Assert.Equal(bites, MimicRules.CanBite(now, revealedAt, duration, attackAt, distance, live, clear));

    [Fact]
    public void TheMimicTargetsTheNearestVisibleLivingPlayerInside()
    {
        var player = World.Start();
        Level.EnterBuilding(player);
        var other = Level.AddPlayer(1, new Vector3(0f, 0f, 6f));
        other.isInsideFactory = true;
        Plugin.ChaseSpeed.Value = 3f;
        var mimic = World.Revealed(player, new Vector3(0f, 0f, 1f));
        Assert.Equal(1ul, mimic.Target);

        // The wall at z 3.5 stands between the mimic at z 1 and the other player at z 6, so that
        // player stays unseen even after being revived.
        var wall = new GameObject("Wall") { layer = 8 };
        wall.transform.position = new Vector3(0f, 2f, 3.5f);
        wall.AddComponent<BoxCollider>().size = new Vector3(8f, 4f, .3f);
        other.isPlayerDead = true;
        Engine.Step();
        Assert.Equal(0ul, mimic.Target);
        other.isPlayerDead = false;
        Engine.Step();
        Assert.Equal(0ul, mimic.Target);
        // With the only visible player outside, the mimic drops to phase 3 and Target becomes
        // ulong.MaxValue.
        player.isInsideFactory = false;
        Engine.Step();
        Assert.Equal(3, mimic.Phase);
        Assert.Equal(ulong.MaxValue, mimic.Target);
    }

    /// <summary>
    /// Puts the item in front of the player into slot 0 and selects it, with a revealed mimic at z
    /// -7.5.
    /// </summary>
    static (PlayerControllerB, MimicGift) Armed()
    {
        var player = World.Start();
        Plugin.Damage.Value = 5;
        player.GrabObject(Level.ItemInFront(player));
        Level.EnterBuilding(player);
        var mimic = World.Revealed(player, new Vector3(0f, 0f, -7.5f));
        player.SwitchToItemSlot(0);
        return (player, mimic);
    }

    [Fact]
    public void ValidatedShovelHitsKillTheMimicWhichIsThenRemoved()
    {
        var (player, mimic) = Armed();
        // Three hits 0.55 s apart drain the mimic's three health to phase 4, disable its collider
        // and tip the visual 65 degrees about z.
        for (int hit = 0; hit < 3; hit++) { player.ActivateItem(); Engine.Run(.55f); }
        Assert.Equal(4, mimic.Phase);
        Assert.False(mimic.GetComponent<BoxCollider>().enabled);
        Assert.Equal(65f, mimic.GetComponentInChildren<PresentMimic.Visuals.PresentMimicVisual>().transform.localRotation.eulerAngles.z, 1);
        int health = player.health;
        Engine.Run(1.5f);
        Assert.Equal(health, player.health);
        Assert.NotNull(mimic);
        // The dead mimic still exists 1.5 s after death but is gone from World.Mimics by 2.1 s.
        Engine.Run(.6f);
        Assert.Empty(World.Mimics);
    }

    [Fact]
    public void HitsAreRefusedWithoutAWeaponTooFarTooSoonOrOnADormantMimic()
    {
        // Two swings with no pause count only once, leaving health at 2. The slot-2 hit still
        // returns true, but like the hit from 4 units away it does no damage. A dormant mimic
        // refuses a hit with false.
        var (player, mimic) = Armed();
        player.ActivateItem();
        player.ActivateItem();
        Engine.Run(.55f);
        Assert.Equal(2, mimic.Health);
        player.SwitchToItemSlot(2);
        Assert.True(((IHittable)mimic).Hit(1, Vector3.forward, player));
        Engine.Run(.55f);
        player.SwitchToItemSlot(0);
        player.transform.position = mimic.transform.position + Vector3.back * 4f;
        ((IHittable)mimic).Hit(1, Vector3.forward, player);
        Assert.Equal(2, mimic.Health);

        var dormant = World.Dormant(new Vector3(5f, 0f, 0f));
        Assert.False(((IHittable)dormant).Hit(1, Vector3.forward, player));
        Assert.Equal(3, dormant.Health);
    }
}
