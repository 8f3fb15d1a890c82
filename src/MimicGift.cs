/*
 * A grabbable item that poses as a present and, once revealed, turns into an animated enemy. While
 * Phase is 0 it behaves as a normal item, and grabbing it or holding it as owner sends reveal
 * requests to MimicService. BeginReveal moves it to phase 1: enemy layer and tag, a tall solid
 * hitbox and new scan text. After that Update only presents state: clients ease toward
 * ServerPosition and ServerRotation, and the visual and voice are driven from server time,
 * TravelDistance, MoveSpeed and AttackAt, which this class reads but never writes. Hits from the
 * local player go to MimicService, where the object registers in Start and unregisters on destroy.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using PresentMimic.Visuals;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace PresentMimic
{
    public sealed class MimicGift : GrabbableObject, IHittable
    {
        public bool RevealOnSpawn;
        internal int Phase;
        internal ulong Target = ulong.MaxValue;
        internal int Health;
        /// <summary>
        /// Times are server time in seconds; AttackAt above zero is treated as an attack under way.
        /// </summary>
        internal double RevealedAt, PhaseAt, AttackAt, NextAttack, NextPath;
        internal Vector3 LastGroundPosition;
        internal Vector3 ServerPosition;
        internal Quaternion ServerRotation;
        internal float TravelDistance, MoveSpeed, SnapshotAt;
        internal bool AttackLanded;
        internal NavMeshAgent Agent;
        float nextCreak, nextRequest;
        /// <summary>
        /// Smoothed copies of TravelDistance and MoveSpeed that feed the visual and voice.
        /// </summary>
        float visualDistance, visualSpeed;
        /// <summary>
        /// Defaults until BeginReveal overwrites them with the values it receives.
        /// </summary>
        internal float BoxGrowth = 2.4f;
        internal float RevealDuration = 1.8f;
        internal float PursuitSpeed = 3f;
        PresentMimicVisual visual;
        AudioSource voice;
        MimicVoice vocals;
        BoxCollider hitbox;

        public override void Start()
        {
            base.Start();
            // Server pose starts at the spawn point, so clients have a target from the start; an
            // opened spawn moves its ground position to the floor below.
            LastGroundPosition = ServerPosition = transform.position;
            ServerRotation = transform.rotation;
            if (RevealOnSpawn) LastGroundPosition = GetItemFloorPosition(transform.position);
            hitbox = GetComponent<BoxCollider>();
            voice = GetComponent<AudioSource>();
            nextCreak = Time.time + 15f;
            vocals = gameObject.AddComponent<MimicVoice>();
            vocals.Initialize(voice);
            // Any failure in this block, including a missing vanilla present or no MeshRenderer
            // under the visual, ends in the catch.
            try
            {
                Item sourcePresent = MimicAssets.VanillaGift();
                if (sourcePresent == null) throw new InvalidOperationException("Vanilla present prefab was not found.");
                itemProperties.itemIcon = sourcePresent.itemIcon;
                GameObject visualObject = new GameObject("Present mimic visual");
                visualObject.transform.SetParent(transform, false);
                visual = visualObject.AddComponent<PresentMimicVisual>();
                visual.Initialize(sourcePresent.spawnPrefab, Quaternion.Euler(sourcePresent.restingRotation), BoxGrowth);
                mainObjectRenderer = visualObject.GetComponentInChildren<MeshRenderer>();

                // Size the hitbox to the combined bounds of the visual.
                Bounds morphedBounds = mainObjectRenderer.bounds;
                foreach (MeshRenderer renderer in visualObject.GetComponentsInChildren<MeshRenderer>())
                    morphedBounds.Encapsulate(renderer.bounds);
                hitbox.size = morphedBounds.size;
                hitbox.center = transform.InverseTransformPoint(morphedBounds.center);
                if (IsServer)
                {
                    // Only the server gets a navigation agent, added disabled and with
                    // updatePosition and updateRotation off, so it never moves the transform
                    // itself.
                    Agent = gameObject.AddComponent<NavMeshAgent>();
                    Agent.enabled = false;
                    Agent.radius = 0.35f; Agent.height = 2.1f;
                    Agent.speed = 3f; Agent.acceleration = 18f; Agent.angularSpeed = 300f;
                    Agent.stoppingDistance = 1.15f;
                    Agent.updatePosition = false;
                    Agent.updateRotation = false;
                    // Config health is clamped: 0 becomes 1, 20 becomes 8.
                    Health = Mathf.Clamp(Plugin.Health.Value, 1, 8);
                }
                // Registered only after setup has succeeded.
                MimicService.Instance?.Register(this);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Mimic visual could not initialize; disabling this mimic: " + exception);
                grabbable = false;
                hitbox.enabled = false;
                // Never leave a half-built mimic posing as a gift.
                if (IsServer && IsSpawned) NetworkObject.Despawn(true);
            }
        }

        public override void GrabItem()
        {
            // Only the owning client that is holding it asks for a reveal.
            if (IsOwner && playerHeldBy != null) MimicService.Instance?.RequestReveal(this);
        }

        public override void Update()
        {
            if (Phase == 0)
            {
                base.Update();
                if (!isHeld && !RevealOnSpawn) LastGroundPosition = transform.position;
                // Keeps asking every 0.3 s until Phase leaves 0.
                if (isHeld && IsOwner && Time.time >= nextRequest)
                {
                    nextRequest = Time.time + 0.30f;
                    MimicService.Instance?.RequestReveal(this);
                }
                if (Time.time >= nextCreak)
                {
                    // Later creaks come 18 to 24 s apart, offset by NetworkObjectId % 7 so nearby
                    // mimics spread out; id 10 waits 21 s.
                    nextCreak = Time.time + 18f + NetworkObjectId % 7u;
                    voice?.PlayOneShot(MimicAssets.Creak, 0.3f);
                }
                return;
            }

            // From here on the object is revealed and cannot be picked up by players or enemies.
            grabbable = false; grabbableToEnemies = false;
            // A revealed mimic is dropped by the local player holding it.
            if (isHeld && IsOwner && playerHeldBy != null && StartOfRound.Instance != null && playerHeldBy == StartOfRound.Instance.localPlayerController && playerHeldBy.currentlyHeldObjectServer == this) playerHeldBy.DiscardHeldObject();
            // Clients not holding it ease toward the server pose; 1 - exp(-dt*18) keeps the rate
            // frame-independent, covering about 26% of the gap per frame at 60 fps.
            if (!IsServer && !isHeld)
            {
                transform.position = Vector3.Lerp(transform.position, ServerPosition, 1f - Mathf.Exp(-Time.deltaTime * 18f));
                transform.rotation = Quaternion.Slerp(transform.rotation, ServerRotation, 1f - Mathf.Exp(-Time.deltaTime * 18f));
            }
            // Falls back to local time when no NetworkManager exists.
            double serverTime = NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : Time.timeAsDouble;
            float elapsed = (float)Math.Max(0d, serverTime - RevealedAt);
            // Clients extrapolate travel by the snapshot's age, capped at 0.15 s: at MoveSpeed 3
            // and age 0.1 s the target is 0.3 units ahead.
            float snapshotAge = IsServer ? 0f : Mathf.Clamp(Time.unscaledTime - SnapshotAt, 0f, 0.15f);
            visualDistance = Mathf.Lerp(visualDistance, TravelDistance + MoveSpeed * snapshotAge, 1f - Mathf.Exp(-Time.deltaTime * 18f));
            // Walking speed only counts in phase 2 with no attack set; otherwise it eases to 0.
            visualSpeed = Mathf.Lerp(visualSpeed, Phase == 2 && AttackAt <= 0d ? MoveSpeed : 0f, 1f - Mathf.Exp(-Time.deltaTime * 12f));
            // Attack time is passed as seconds since AttackAt, or -1 when none is set.
            visual?.SetMotion(visualDistance, visualSpeed, AttackAt > 0d ? (float)(serverTime - AttackAt) : -1f);
            // Reveal progress runs 0 to 1 over RevealDuration: with 1.8 s, 0.9 s after the reveal
            // it is 0.5.
            visual?.SetPose(Mathf.Clamp01(elapsed / RevealDuration), elapsed);
            // Phase 4 tips the visual 65 degrees onto its side every frame.
            if (Phase == 4 && visual != null) visual.transform.localRotation = Quaternion.Euler(0f, 0f, 65f);
            vocals?.Animate(Phase, AttackAt, serverTime, visualDistance, visualSpeed);
        }

        public override void LateUpdate()
        {
            // Base item behaviour runs only while still a present or while held; after reveal,
            // placement comes from server state and the smoothing in Update.
            if (Phase == 0 || isHeld) base.LateUpdate();
        }

        internal void BeginReveal(Vector3 position, double time, float growth, float duration)
        {
            // Ignored once revealed, so a second call changes nothing.
            if (Phase != 0) return;
            Phase = 1; RevealedAt = PhaseAt = time; BoxGrowth = growth; RevealDuration = duration;
            visual?.SetGrowth(growth);
            ServerPosition = position;
            // Only yaw is kept, so the mimic stands upright whatever angle the box had.
            ServerRotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            grabbable = false; grabbableToEnemies = false;
            // A held mimic stays in the hand until Update makes the holder drop it.
            if (!isHeld)
            {
                transform.position = position;
                transform.rotation = ServerRotation;
            }
            gameObject.layer = 19;
            gameObject.tag = "Enemy";
            // The hitbox becomes a solid 1 x 2.7 x 0.9 body standing on its origin.
            hitbox.center = Vector3.up * 1.35f;
            hitbox.size = new Vector3(1f, 2.7f, 0.9f);
            hitbox.isTrigger = false;
            hitbox.enabled = true;
            ScanNodeProperties scan = GetComponentInChildren<ScanNodeProperties>();
            if (scan != null) { scan.headerText = "Present mimic"; scan.subText = "Ambush predator"; scan.nodeType = 1; }
            vocals?.Roar(time);
        }

        bool IHittable.Hit(int force, Vector3 direction, PlayerControllerB attacker, bool playHitSFX, int hitID)
        {
            // Declines hits while disguised or in phase 4, and from anyone but the local player,
            // so each swing is forwarded once by the client that made it.
            if (Phase == 0 || Phase == 4 || attacker == null || attacker != StartOfRound.Instance.localPlayerController) return false;
            MimicService.Instance?.RequestHit(this);
            return true;
        }

        public override void OnDestroy()
        {
            MimicService.Instance?.Unregister(this);
            base.OnDestroy();
        }
    }
}
