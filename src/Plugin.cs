/*
 * Binds the host, visual and development settings, migrates old values, builds the mimic assets,
 * applies every Harmony patch, and creates a persistent runtime object carrying MimicService and
 * PresentMimicPreview. If that runtime object has been destroyed, a StartOfRound.Awake postfix
 * creates it again. On application quit, Shutdown destroys the runtime object, removes the patches
 * and unhooks itself.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using PresentMimic.Visuals;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PresentMimic;

/// <summary>
/// Cursed variant of the game's /present gift roll. Safe gifts retain the
/// vanilla open behaviour; an ambush gift becomes a fast chasing mimic.
/// </summary>
[BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
[BepInDependency("evaisa.lethallib", DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// These static entries are read by the other classes; they are valid only after Awake has
    /// bound them.
    /// </summary>
    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> EnableVisualPreview;
    internal static ConfigEntry<float> RevealedBoxScale;
    internal static ConfigEntry<float> RevealSeconds;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> SpawnChance;
    internal static ConfigEntry<float> ChaseSpeed;
    internal static ConfigEntry<int> Damage;
    internal static ConfigEntry<int> Health;
    /// <summary>
    /// A non-null value means initialisation has already run; a second Awake returns at once
    /// instead of binding and patching twice.
    /// </summary>
    private static Harmony patches;
    /// <summary>
    /// The single persistent host for the runtime components; EnsureRuntime creates it on demand.
    /// </summary>
    private static GameObject runtime;

    private void Awake()
    {
        if (patches != null) return;
        Log = Logger;
        EnableVisualPreview = Config.Bind("Development", "EnableVisualPreview", false, "Local visual preview only: F8 place a dormant mimic, F9 reveal/reset, F10 remove. Does not spawn a network enemy or change real gifts.");
        RevealedBoxScale = Config.Bind("Visuals", "RevealedBoxScale", 2.4f, new ConfigDescription("Uniform box growth after revealing; original wrapping, ribbon and mesh proportions are retained.", new AcceptableValueRange<float>(1.1f, 4f)));
        RevealSeconds = Config.Bind("Visuals", "RevealSeconds", 1.8f, new ConfigDescription("Transformation duration; the host supplies this value for network mimics.", new AcceptableValueRange<float>(0.5f, 5f)));
        Enabled = Config.Bind("Host", "Enabled", true, "Enable rare indoor mimic spawns; host controls gameplay.");
        SpawnChance = Config.Bind("Host", "SpawnChance", 0.10f, new ConfigDescription("Chance of one mimic per indoor round. Set to 1 for the final playtest.", new AcceptableValueRange<float>(0f, 1f)));
        ChaseSpeed = Config.Bind("Host", "ChaseSpeed", 12f, new ConfigDescription("Maximum pursuit speed. Accelerates from 3 m/s at the native Bracken's 1.2 m/s per second.", new AcceptableValueRange<float>(3f, 12f)));
        Damage = Config.Bind("Host", "AttackDamage", 40, new ConfigDescription("Damage on jaw contact. Default 40 matches the installed Thumper; bites repeat while the victim remains reachable.", new AcceptableValueRange<int>(5, 40)));
        Health = Config.Bind("Host", "Health", 3, new ConfigDescription("Number of validated melee hits to defeat the mimic.", new AcceptableValueRange<int>(1, 8)));
        // SettingsRevision runs the migration once per config file. Below 4, it forces damage to
        // 40 and replaces a chase speed of exactly 3.2 with 12; any other chase speed is kept. It
        // then stores 4.
        var revision = Config.Bind("Host", "SettingsRevision", 0, "Internal migration version for requested mimic behavior.");
        if (revision.Value < 4)
        {
            Damage.Value = 40;
            if (Mathf.Approximately(ChaseSpeed.Value, 3.2f)) ChaseSpeed.Value = 12f;
            revision.Value = 4;
        }
        // Assets are built before patching because the patched save-load code compares items
        // against MimicAssets.Definition.
        MimicAssets.Build();
        patches = new Harmony(PluginInfo.PLUGIN_GUID);
        patches.PatchAll();
        EnsureRuntime();
        Application.quitting += Shutdown;
        Logger.LogInfo("Present Mimic 0.4.0 loaded: /present retains its 50% roll; cursed gifts ambush on pickup. Bracken-style acceleration, grounded gait, repeated 40-damage bites and creature vocals enabled.");
    }

    internal static void EnsureRuntime()
    {
        // Unity's overloaded null check also treats a destroyed object as null, so a destroyed
        // runtime is rebuilt here.
        if (runtime != null) return;
        runtime = new GameObject("PresentMimic.Runtime");
        // The object survives scene loads; the two components added to it do the per-frame work.
        DontDestroyOnLoad(runtime);
        runtime.AddComponent<MimicService>();
        runtime.AddComponent<PresentMimicPreview>();
    }

    private static void Shutdown()
    {
        if (runtime != null) Destroy(runtime);
        runtime = null;
        patches?.UnpatchSelf();
        patches = null;
        // The handler is removed so quitting does not run Shutdown a second time through a stale
        // subscription.
        Application.quitting -= Shutdown;
    }
}

[HarmonyPatch(typeof(StartOfRound), "Awake")]
internal static class RestoreMimicRuntime
{
    /// <summary>
    /// Runs after each StartOfRound Awake so a lost runtime is restored for the new round.
    /// </summary>
    private static void Postfix() => Plugin.EnsureRuntime();
}
