/*
 * Builds, at load time, the item definition, two network prefabs and five synthesized audio clips
 * that mimics share, then registers the item. Build has to run before any mimic spawns, and inside
 * it Definition must be filled before BuildPrefab, because each prefab's MimicGift copies that
 * reference. Sounds are generated from sine waves and seeded noise rather than loaded, so every
 * run produces identical clips. VanillaGift is separate and only works once a round exists,
 * finding the game's own present so MimicGift can borrow its icon and model.
 */
using System;
using BepInEx.Configuration;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace PresentMimic
{
    internal static class MimicAssets
    {
        /// <summary>
        /// Prefab is the disguised present; OpenedPrefab is the same build with RevealOnSpawn set
        /// and grabbing disabled.
        /// </summary>
        internal static GameObject Prefab;
        internal static GameObject OpenedPrefab;
        internal static Item Definition;
        internal static AudioClip Creak;
        internal static AudioClip Reveal;
        internal static AudioClip Bite;
        internal static AudioClip Growl;
        internal static AudioClip Footstep;

        internal static void Build()
        {
            Definition = ScriptableObject.CreateInstance<Item>();
            Definition.name = "PresentMimicItem";
            Definition.itemId = 940502;
            Definition.itemName = "Present";
            Definition.isScrap = false;
            // Chained assignment: both bounds are 0, so the item never carries a value.
            Definition.minValue = Definition.maxValue = 0;
            Definition.requiresBattery = false;
            Definition.weight = 1.04f;
            Definition.canBeInspected = false;
            Definition.itemSpawnsOnGround = true;
            Definition.restingRotation = Vector3.zero;
            Definition.verticalOffset = 0.02f;
            Definition.syncGrabFunction = false;
            Definition.syncUseFunction = false;
            Definition.syncDiscardFunction = false;
            Definition.toolTips = new[] { "Something shifts inside..." };
            Definition.grabAnimationTime = 0.25f;

            const string assetVersion = "v1";
            // The suffix becomes part of each network prefab's name; both prefabs share
            // Definition, but only Prefab becomes its spawnPrefab.
            Prefab = BuildPrefab("JalbeRo.PresentMimic.Gift." + assetVersion, false);
            OpenedPrefab = BuildPrefab("JalbeRo.PresentMimic.OpenedGift." + assetVersion, true);
            Definition.spawnPrefab = Prefab;
            Creak = Sound("Original cardboard creak", 0.45f, 155f, 0.15f);
            // The integer is the noise seed, so each clip comes out the same on every run; Growl
            // is the only looping clip.
            Reveal = CreatureSound("Mimic fallback chest roar", 2.1f, false, 712);
            Growl = CreatureSound("Mimic fallback breathing growl", 3.6f, true, 918);
            Bite = CreatureSound("Mimic fallback jaw impact", 0.22f, false, 310);
            Footstep = Sound("Mimic footfall", 0.12f, 48f, 0.6f);
            // Registered last, after spawnPrefab is set.
            Items.RegisterItem(Definition);
        }

        /// <summary>
        /// Creates one network prefab: a cube hitbox, a kinematic rigidbody, the MimicGift
        /// behaviour, a scan node child and a 3D audio source; opened switches it between a
        /// grabbable present and one that reveals as soon as it starts.
        /// </summary>
        private static GameObject BuildPrefab(string name, bool opened)
        {
            GameObject gift = NetworkPrefabs.CreateNetworkPrefab(name);
            gift.GetComponent<NetworkObject>().AutoObjectParentSync = false;
            gift.layer = 6;
            gift.tag = "PhysicsProp";

            BoxCollider hitbox = gift.AddComponent<BoxCollider>();
            hitbox.size = new Vector3(0.55f, 0.55f, 0.55f);
            hitbox.center = new Vector3(0f, 0.27f, 0f);
            Rigidbody body = gift.AddComponent<Rigidbody>();
            // Kinematic with gravity off, so physics never moves the box; its position is set from
            // code.
            body.isKinematic = true;
            body.useGravity = false;
            MimicGift component = gift.AddComponent<MimicGift>();
            component.itemProperties = Definition;
            component.grabbable = !opened;
            component.grabbableToEnemies = false;
            component.propBody = body;
            component.RevealOnSpawn = opened;

            // Separate child with a trigger sphere and scan data, scannable from 1 to 12 units
            // with line of sight; BeginReveal rewrites its text later.
            GameObject scanTell = new GameObject("Suspicious scanner tell");
            scanTell.transform.SetParent(gift.transform, false);
            scanTell.transform.localPosition = Vector3.up * 0.28f;
            scanTell.layer = 22;
            scanTell.tag = "DoNotSet";
            SphereCollider tell = scanTell.AddComponent<SphereCollider>();
            tell.radius = 0.3f;
            tell.isTrigger = true;
            ScanNodeProperties scan = scanTell.AddComponent<ScanNodeProperties>();
            scan.headerText = "Unsettling present";
            scan.subText = "No sale value";
            scan.nodeType = 0;
            scan.scrapValue = 0;
            scan.minRange = 1;
            scan.maxRange = 12;
            scan.requiresLineOfSight = true;

            AudioSource source = gift.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.minDistance = 1f;
            source.maxDistance = 13f;
            // Fully 3D with linear rolloff: full volume within 1 unit, silent beyond 13.
            source.rolloffMode = AudioRolloffMode.Linear;
            return gift;
        }

        internal static Item VanillaGift()
        {
            // Returns the first item whose spawn prefab has a GiftBoxItem, or null before
            // StartOfRound exists or when nothing matches.
            AllItemsList all = StartOfRound.Instance != null ? StartOfRound.Instance.allItemsList : null;
            if (all == null) return null;
            foreach (Item item in all.itemsList)
                if (item != null && item.spawnPrefab != null && item.spawnPrefab.GetComponent<GiftBoxItem>() != null)
                    return item;
            return null;
        }

        /// <summary>
        /// Mono 22050 Hz clip made of a downward-bending sine plus noise under a half-sine
        /// envelope; every call uses seed 1709, so the noise pattern is identical across clips.
        /// </summary>
        private static AudioClip Sound(string name, float duration, float frequency, float volume)
        {
            const int rate = 22050;
            // Sample count truncates: 0.45 s gives 9922 samples, 0.12 s gives 2646.
            var samples = new float[(int)(duration * rate)];
            var random = new System.Random(1709);
            for (int i = 0; i < samples.Length; i++)
            {
                float time = i / (float)rate;
                float envelope = Mathf.Sin(Mathf.PI * i / samples.Length);
                // The phase argument is scaled by 1 - time*0.25, which bends the tone downward
                // over the clip; the sine weighs 0.5 and noise 0.28 before envelope and volume.
                samples[i] = (Mathf.Sin(time * frequency * Mathf.PI * 2f * (1f - time * 0.25f)) * 0.5f
                    + ((float)random.NextDouble() * 2f - 1f) * 0.28f) * envelope * volume;
            }
            var clip = AudioClip.Create(name, samples.Length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Growl-like clip: a sine with two overtones whose pitch drifts with slowly filtered
        /// noise, plus coarser noise, under an envelope chosen by loop.
        /// </summary>
        private static AudioClip CreatureSound(string name, float duration, bool loop, int seed)
        {
            const int rate = 22050;
            var samples = new float[(int)(duration * rate)];
            var random = new System.Random(seed);
            float n1 = 0f, n2 = 0f, phase = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / (float)rate, pos = t / duration;
                float raw = (float)random.NextDouble() * 2f - 1f;
                // Two one-pole low-pass filters over the same white noise: n1 (0.06) moves slowly
                // and steers pitch and loudness, n2 (0.30) is rougher and adds texture.
                n1 += 0.06f * (raw - n1); n2 += 0.30f * (raw - n2);
                float freq = (loop ? 46f : 68f) + 13f * Mathf.Sin(t * 2.7f) + n1 * 23f;
                // Pitch is integrated into phase each sample, so changes in freq never cause jumps
                // in the waveform.
                phase += 2f * Mathf.PI * freq / rate;
                float source = Mathf.Sin(phase) + 0.55f * Mathf.Sin(phase * 2f + n1) + 0.22f * Mathf.Sin(phase * 3.03f);
                float shape = loop
                    ? (0.56f + 0.23f * Mathf.Sin(2f * Mathf.PI * pos)) * Mathf.Clamp01(Mathf.Min(pos, 1f - pos) * 80f)
                    : Mathf.Pow(Mathf.Sin(Mathf.PI * pos), 0.65f);
                // Clamped to ±0.85 so the summed layers cannot exceed that range.
                samples[i] = Mathf.Clamp((source * (0.18f + Mathf.Abs(n1)) + n2 * 0.35f) * shape, -0.85f, 0.85f);
            }
            var clip = AudioClip.Create(name, samples.Length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
