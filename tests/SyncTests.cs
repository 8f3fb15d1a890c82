/*
 * Tests the custom-message channel between host and client. Packets are JSON with version 2 and a
 * kind: 0 is a hello, 1 is sent on grab, 2 on hit, 3 is a snapshot and 4 a bite. World encodes and
 * decodes them, and the messaging manager records what is sent. The host streams snapshots and
 * bites, while a client greets the host, applies only valid newer snapshots and applies each bite
 * sequence once.
 */
using System.Globalization;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace PresentMimic.Tests;

public class SyncTests
{
    const string Channel = "JalbeRo.PresentMimic.v2";
    static CustomMessagingManager Wire => NetworkManager.Singleton.CustomMessagingManager;
    /// <summary>
    /// Decodes every recorded message addressed to the given client id.
    /// </summary>
    static string[] SentTo(ulong client) => Wire.Sent.Where(m => m.Target == client).Select(World.Payload).ToArray();
    static void Deliver(ulong sender, string json) => Wire.Deliver(sender, Channel, World.Encode(json));
    static string Packet(int kind, string rest = "") => $"{{\"version\":2,\"kind\":{kind}{rest}}}";

    [Fact]
    public void TheHostSendsSnapshotsAnswersHellosHandlesRequestsAndSendsRemoteBites()
    {
        World.Start();
        var remote = Level.AddPlayer(7, new Vector3(0f, 0f, -2f));
        remote.isInsideFactory = true;
        NetworkManager.Singleton.ConnectClient(7);
        var mimic = World.Dormant(new Vector3(0f, 0f, 0f));
        // One second with a client connected yields 7 to 10 snapshots, each of kind 3.
        Engine.Run(1f);
        var snapshots = SentTo(7);
        Assert.InRange(snapshots.Length, 7, 10);
        Assert.All(snapshots, s => Assert.Contains("\"kind\":3", s));

        // The first hello gets exactly one reply, and a repeated hello from the same client gets
        // none.
        int before = Wire.Sent.Count;
        Deliver(7, Packet(0));
        Assert.Equal(before + 1, Wire.Sent.Count);
        Deliver(7, Packet(0));
        Assert.Equal(before + 1, Wire.Sent.Count);

        // The remote grab alone leaves the host's mimic dormant. A kind 1 request naming the
        // mimic's id reveals it, and the next message carries phase 1.
        remote.GrabObject(mimic);
        Assert.Equal(0, mimic.Phase);
        Deliver(7, Packet(1, $",\"id\":{mimic.NetworkObjectId}"));
        Assert.Equal(1, mimic.Phase);
        Assert.Contains("\"phase\":1", World.Payload(Wire.Sent.Last()));

        // The remote player's own copy drops the revealed mimic, as the host's player does.
        remote.DiscardHeldObject();
        // The host sends client 7 a bite whose payload, with the damage field removed, names
        // target 7 and sequence 1. The host's own copy of that player keeps full health.
        World.Until(() => SentTo(7).Any(s => s.Contains("\"kind\":4")));
        Assert.Contains("\"target\":7,\"sequence\":1,", SentTo(7).Last(s => s.Contains("\"kind\":4")).Replace("\"damage\":40,", ""));
        Assert.Equal(100, remote.health);

        // After a restart, the first message to client 7 carries sequence 1 again.
        NetworkManager.Singleton.Shutdown();
        Engine.Step();
        NetworkManager.Singleton.StartHost();
        NetworkManager.Singleton.ConnectClient(7);
        World.Dormant(new Vector3(5f, 0f, 5f));
        Engine.Run(.2f);
        Assert.Contains("\"sequence\":1,", SentTo(7).First());
    }

    /// <summary>
    /// Starts a non-host client with id 3, lands, enters the building and spawns the host's mimic
    /// as network object 42.
    /// </summary>
    static MimicGift Client()
    {
        var player = World.Start(host: false);
        NetworkManager.Singleton.StartClient(3);
        player.actualClientId = 3;
        StartOfRound.Instance.LandShip();
        Level.EnterBuilding(player);
        var copy = NetworkManager.Singleton.SpawnFromHost(MimicAssets.Prefab, 42, Vector3.zero, Quaternion.identity).GetComponent<MimicGift>();
        Engine.Run(.05f);
        return copy;
    }

    /// <summary>
    /// Builds a kind 3 snapshot for object 42 that targets client 3 and was revealed three seconds
    /// ago. The time is formatted with the invariant culture so the JSON gets a decimal point.
    /// </summary>
    static string Snapshot(int sequence = 1, string phase = "2", string x = "1", string travel = "5", string pad = "") => Packet(3,
        $",\"id\":42,\"sequence\":{sequence},\"phase\":{phase},\"health\":2,\"target\":3,\"position\":{{\"x\":{x},\"y\":0,\"z\":1}},\"rotation\":{{\"x\":0,\"y\":0,\"z\":0,\"w\":1}}," +
        $"\"revealed\":{(Time.timeAsDouble - 3).ToString(CultureInfo.InvariantCulture)},\"attackAt\":0,\"growth\":2.4,\"duration\":1.8,\"travel\":{travel},\"speed\":4{pad}");

    [Fact]
    public void AClientSaysHelloAppliesSnapshotsAndSendsItsRequestsToTheHost()
    {
        var mimic = Client();
        var player = StartOfRound.Instance.localPlayerController;
        // The client sends exactly one hello to the host, id 0, and a kind 1 message when it
        // grabs.
        Assert.Contains("\"kind\":0", SentTo(0).Single());
        player.GrabObject(mimic);
        Assert.Contains("\"kind\":1,", SentTo(0).Last());

        player.DiscardHeldObject();
        Deliver(0, Snapshot());
        // The snapshot's phase, health, target and travel apply at once, and the position is
        // reached within half a second.
        Assert.Equal((2, 2, 3ul, 5f), (mimic.Phase, mimic.Health, mimic.Target, mimic.TravelDistance));
        Engine.Run(.5f);
        Assert.True(Vector3.Distance(new Vector3(1f, 0f, 1f), mimic.transform.position) < .01f);
        Assert.Equal(1f, mimic.GetComponentInChildren<PresentMimic.Visuals.PresentMimicVisual>().RevealAmount);

        ((IHittable)mimic).Hit(1, Vector3.forward, player);
        Assert.Contains("\"kind\":2,", SentTo(0).Last());
        Engine.Run(5f);
        Assert.Equal(2, SentTo(0).Count(s => s.Contains("\"kind\":0")));
    }

    [Theory]
    [InlineData("stale")]
    [InlineData("from another client")]
    [InlineData("over 5000 bytes")]
    [InlineData("phase below 0")]
    [InlineData("phase above 4")]
    [InlineData("not a number")]
    [InlineData("negative travel")]
    [InlineData("malformed")]
    public void AClientRejectsBadSnapshots(string fault)
    {
        // A baseline at sequence 5 sets phase 1. After the bad packet the phase must still be 1,
        // and a valid sequence 6 must then apply phase 2, so a rejected packet uses up no
        // sequence.
        var mimic = Client();
        Deliver(0, Snapshot(sequence: 5, phase: "1"));
        switch (fault)
        {
            case "stale": Deliver(0, Snapshot(sequence: 5)); break;
            case "from another client": Deliver(4, Snapshot(sequence: 6)); break;
            case "over 5000 bytes": Deliver(0, Snapshot(sequence: 6, pad: $",\"pad\":\"{new string('x', 2600)}\"")); break;
            case "phase below 0": Deliver(0, Snapshot(sequence: 6, phase: "-1")); break;
            case "phase above 4": Deliver(0, Snapshot(sequence: 6, phase: "5")); break;
            case "not a number": Deliver(0, Snapshot(sequence: 6, x: "\"NaN\"")); break;
            case "negative travel": Deliver(0, Snapshot(sequence: 6, travel: "-1")); break;
            case "malformed":
                Deliver(0, "{\"version\":2,\"kind\":3,");
                Assert.True(World.Logged("Ignored invalid mimic message"));
                break;
        }
        Assert.Equal(1, mimic.Phase);
        Deliver(0, Snapshot(sequence: 6));
        Assert.Equal(2, mimic.Phase);
    }

    [Fact]
    public void ABiteFromTheHostHurtsTheNamedLocalPlayerOncePerSequence()
    {
        Client();
        var player = StartOfRound.Instance.localPlayerController;
        // Only a host bite that names client 3 with a sequence above the last one applied does
        // damage. Health goes from 100 to 70 at sequence 5, is unchanged by a repeated 5, an older
        // 4, target 8 or sender 4, then drops to 40 at 6.
        string Bite(int sequence, int target = 3) => Packet(4, $",\"id\":42,\"target\":{target},\"damage\":30,\"sequence\":{sequence}");
        Deliver(0, Bite(5));
        Assert.Equal(70, player.health);
        Deliver(0, Bite(5));
        Deliver(0, Bite(4));
        Deliver(0, Bite(9, target: 8));
        Deliver(4, Bite(10));
        Assert.Equal(70, player.health);
        Deliver(0, Bite(6));
        Assert.Equal(40, player.health);
        Assert.Equal(CauseOfDeath.Unknown, player.causeOfDeath);
    }
}
