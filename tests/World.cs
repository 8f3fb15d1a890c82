using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PresentMimic.Tests;

/// <summary>The stand-in world is global: each test starts from a freshly built level with the plug-in loaded.</summary>
static class World
{
    internal static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "present-mimic-tests", "config");

    internal static PlayerControllerB Start(bool host = true)
    {
        Paths.ConfigPath = ConfigFolder;
        var player = Level.Build(host);
        Chainloader.LoadPlugin<Plugin>();
        Plugin.Enabled.Value = true; Plugin.SpawnChance.Value = 0f; Plugin.EnableVisualPreview.Value = false;
        Plugin.ChaseSpeed.Value = 12f; Plugin.Damage.Value = 40; Plugin.Health.Value = 3;
        Plugin.RevealSeconds.Value = 1.8f; Plugin.RevealedBoxScale.Value = 2.4f;
        // Time passes between tests, so the command's cooldown from an earlier one has run out.
        Engine.Step(2.5f);
        return player;
    }

    internal static MimicGift[] Mimics => Object.FindObjectsOfType<MimicGift>();
    internal static GiftBoxItem[] Presents => Object.FindObjectsOfType<GiftBoxItem>();
    internal static System.Collections.Generic.List<string> Tips => HUDManager.Instance.tips;

    /// <summary>A dormant mimic present spawned by the host at a point in the building.</summary>
    internal static MimicGift Dormant(Vector3 at)
    {
        // Dormant mimics are cleared in ship phase, so the ship has landed.
        if (StartOfRound.Instance.inShipPhase) StartOfRound.Instance.LandShip();
        var mimic = Level.Spawn<MimicGift>(MimicAssets.Definition, at);
        Engine.Step();
        return mimic;
    }

    /// <summary>Picks a dormant mimic up and lets the reveal and the chase delay run out.</summary>
    internal static MimicGift Revealed(PlayerControllerB player, Vector3 at)
    {
        var mimic = Dormant(at);
        player.GrabObject(mimic);
        Engine.Run(1.8f + .85f);
        return mimic;
    }

    /// <summary>Runs frames until the condition holds, for at most the given seconds.</summary>
    internal static void Until(System.Func<bool> condition, float seconds = 10f)
    {
        double until = Time.timeAsDouble + seconds;
        while (!condition() && Time.timeAsDouble < until) Engine.Step();
    }

    internal static string Payload(WireMessage message)
    {
        using var reader = new FastBufferReader(message.Payload, Unity.Collections.Allocator.Temp);
        reader.ReadValueSafe(out string text);
        return text;
    }

    internal static byte[] Encode(string json)
    {
        using var writer = new FastBufferWriter(20000, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(json);
        return writer.ToArray();
    }

    internal static bool Logged(string text) => BepInEx.Logging.Logger.Lines.Any(l => l.Contains(text));
}
