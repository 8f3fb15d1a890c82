/*
 * Runs networked gift-box mimics. The server rolls once per landing on whether to place one at a
 * free indoor scrap marker, then each frame moves every registered gift through phases 0 to 4
 * (hidden, revealing, chasing, no target, dying), steering it on the nav mesh and timing its
 * bites. Clients keep mirrors only: they ask the server for reveals and hits, and send a periodic
 * hello that makes the server push fresh snapshots. All traffic is JSON packets on one named
 * channel, told apart by kind (0 hello, 1 reveal, 2 hit, 3 snapshot, 4 damage) and ordered by
 * sequence counters that Disconnect resets whenever the network manager changes or stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace PresentMimic
{
    internal sealed class MimicService : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component.
        /// </summary>
        internal static MimicService Instance;
        /// <summary>
        /// Both peers must register the same name, and Receive also rejects any packet whose
        /// version is not 2.
        /// </summary>
        private const string Channel = "JalbeRo.PresentMimic.v2";
        private NetworkManager manager;
        private StartOfRound round;
        /// <summary>
        /// Server-side set of live gifts, filled by Register and by the scan on connect; null or
        /// despawned entries are pruned in Update.
        /// </summary>
        private readonly HashSet<MimicGift> gifts = new HashSet<MimicGift>();
        /// <summary>
        /// Time of the last accepted hit per client, used to allow at most one hit every 0.5
        /// seconds.
        /// </summary>
        private readonly Dictionary<ulong, float> strikes = new Dictionary<ulong, float>();
        /// <summary>
        /// Client-side highest snapshot sequence seen per gift network id; equal or older snapshots
        /// are dropped.
        /// </summary>
        private readonly Dictionary<ulong, uint> latest = new Dictionary<ulong, uint>();
        /// <summary>
        /// Server-side time of the last hello honored per client, so hellos trigger a broadcast at
        /// most every 3 seconds.
        /// </summary>
        private readonly Dictionary<ulong, float> helloTimes = new Dictionary<ulong, float>();
        /// <summary>
        /// True once this landing's spawn roll has run; cleared in ship phase or when the round
        /// object changes.
        /// </summary>
        private bool rolled;
        private float nextSnapshot;
        private float nextHello;
        /// <summary>
        /// Snapshot counter shared by all gifts, so per-gift sequences rise but are not
        /// consecutive.
        /// </summary>
        private uint sequence;
        /// <summary>
        /// Damage packet counter on the server; lastAttack is the highest one a client has applied.
        /// </summary>
        private uint attackSequence;
        private uint lastAttack;

        private void Awake() { Instance = this; }
        internal void Register(MimicGift gift) { gifts.Add(gift); }
        internal void Unregister(MimicGift gift) { gifts.Remove(gift); }

        private void Update()
        {
            var current = NetworkManager.Singleton;
            // Any stop or shutdown tears everything down through Disconnect before any other work.
            bool active = current != null && current.IsListening && !current.ShutdownInProgress;
            if (!active) { Disconnect(); return; }
            // A new manager gets the handler registered again, and gifts that were already spawned
            // are collected because Disconnect emptied the set.
            if (manager != current)
            {
                Disconnect(); manager = current;
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
                foreach (var spawned in FindObjectsOfType<MimicGift>())
                    if (spawned.IsSpawned)
                        gifts.Add(spawned);
            }
            if (round != StartOfRound.Instance) { round = StartOfRound.Instance; rolled = false; }
            if (round == null) return;
            if (manager.IsServer)
            {
                PresentCommand.TickPickupAmbushes();
                // Clearing the flag during ship phase lets the next landing roll again.
                if (round.inShipPhase) rolled = false;
                if (!rolled && Plugin.Enabled.Value && round.shipHasLanded && !round.inShipPhase && RoundManager.Instance != null && RoundManager.Instance.dungeonFinishedGeneratingForAllPlayers)
                { rolled = true; TrySpawn(); }
                // Iterates a copy because the loop removes entries. Unheld gifts are despawned
                // when the mod is off, the ship is leaving, or the ship phase has begun for a gift
                // without RevealOnSpawn; held gifts are kept.
                foreach (var gift in gifts.ToArray())
                {
                    if (gift == null || !gift.IsSpawned)
                        gifts.Remove(gift);
                    else if ((!Plugin.Enabled.Value || round.shipIsLeaving || (round.inShipPhase && !gift.RevealOnSpawn)) && !gift.isHeld)
                        gift.NetworkObject.Despawn(true);
                    else Tick(gift);
                }
                // Snapshots go out at most every 0.12 seconds, roughly eight per second.
                if (Time.unscaledTime >= nextSnapshot) { nextSnapshot = Time.unscaledTime + 0.12f; Broadcast(); }
            }
            else if (Time.unscaledTime >= nextHello)
            {
                // Clients send hello every 5 seconds; the server answers at most every 3 seconds
                // per client.
                nextHello = Time.unscaledTime + 5;
                Send(NetworkManager.ServerClientId, new Packet { kind = 0 });
            }
        }

        private void TrySpawn()
        {
            // The generator is seeded from the map seed, so each round always makes the same roll
            // and placement. With SpawnChance 0.1 the spawn goes ahead only when NextDouble
            // returns less than 0.1; values are clamped to 0 to 1.
            var rng = new System.Random(round.randomMapSeed ^ 80849204);
            if (rng.NextDouble() >= Mathf.Clamp01(Plugin.SpawnChance.Value))
            { Plugin.Log.LogInfo("This round's rare mimic spawn roll did not pass."); return; }
            // Only one live gift at a time is placed by this path.
            if (gifts.Any(g => g != null && g.IsSpawned)) return;
            // Sorting by x then z makes the seeded pick independent of the order in which
            // FindObjectsOfType returns markers.
            var candidates = FindObjectsOfType<RandomScrapSpawn>().Where(s => !s.spawnUsed).OrderBy(s => s.transform.position.x).ThenBy(s => s.transform.position.z).ToList();
            while (candidates.Count > 0)
            {
                int pick = rng.Next(candidates.Count); var scrap = candidates[pick]; candidates.RemoveAt(pick);
                // A marker is dropped if no nav mesh lies within 1.3 m, if a living player is
                // within 7 m, or if a 0.3 m capsule from 0.35 to 1.4 m above the floor hits
                // geometry.
                if (!NavMesh.SamplePosition(scrap.transform.position, out var hit, 1.3f, NavMesh.AllAreas)) continue;
                if (round.allPlayerScripts.Any(p => p != null && p.isPlayerControlled && !p.isPlayerDead && Vector3.Distance(p.transform.position, hit.position) < 7f)) continue;
                if (Physics.CheckCapsule(hit.position + Vector3.up * .35f, hit.position + Vector3.up * 1.4f, .3f, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
                // Lifted 0.02 m off the floor, with a yaw of 0 to 359 degrees taken from the same
                // seeded generator.
                var gift = Instantiate(MimicAssets.Prefab, hit.position + Vector3.up * .02f, Quaternion.Euler(0, rng.Next(360), 0));
                gift.GetComponent<NetworkObject>().Spawn();
                Plugin.Log.LogInfo("Spawned one independent indoor mimic at a loot marker.");
                return;
            }
            Plugin.Log.LogInfo("Mimic spawn skipped: no clear, unoccupied indoor loot marker.");
        }

        internal void RequestReveal(MimicGift gift) { Request(new Packet { kind = 1, id = gift.NetworkObjectId }); }
        internal void RequestHit(MimicGift gift) { Request(new Packet { kind = 2, id = gift.NetworkObjectId }); }
        /// <summary>
        /// The host handles its own request under its own client id; other clients send it to the
        /// server.
        /// </summary>
        private void Request(Packet packet)
        {
            if (manager == null) return;
            if (manager.IsServer) Handle(manager.LocalClientId, packet); else Send(NetworkManager.ServerClientId, packet);
        }

        private MimicGift Find(ulong id) { return gifts.FirstOrDefault(g => g != null && g.IsSpawned && g.NetworkObjectId == id); }
        /// <summary>
        /// Returns only controlled, living players, so a dead player or the empty target
        /// ulong.MaxValue gives null.
        /// </summary>
        private PlayerControllerB Player(ulong id) { return round == null ? null : round.allPlayerScripts.FirstOrDefault(p => p != null && p.actualClientId == id && p.isPlayerControlled && !p.isPlayerDead); }

        /// <summary>
        /// Server-side check of client requests. A reveal needs the gift in phase 0, held by the
        /// sender and in their item slots.
        /// </summary>
        private void Handle(ulong sender, Packet packet)
        {
            var gift = Find(packet.id); var player = Player(sender);
            if (gift == null || player == null || !Plugin.Enabled.Value) return;
            if (packet.kind == 1 && gift.Phase == 0 && gift.isHeld && gift.playerHeldBy == player && player.ItemSlots != null && player.ItemSlots.Contains(gift)) RevealGift(gift);
            // Hits count only in phases 1 to 3, at most once per 0.5 s per client, with a
            // defensive weapon in the current slot, within 3.5 m, and with a clear line from the
            // camera to 1 m above the gift.
            if (packet.kind != 2 || gift.Phase < 1 || gift.Phase >= 4) return;
            if (strikes.TryGetValue(sender, out var last) && Time.unscaledTime - last < .5f) return;
            var held = player.ItemSlots != null && player.currentItemSlot >= 0 && player.currentItemSlot < player.ItemSlots.Length ? player.ItemSlots[player.currentItemSlot] : null;
            if (held == null || !held.itemProperties.isDefensiveWeapon || Vector3.Distance(player.transform.position, gift.transform.position) > 3.5f || !Clear(player.gameplayCamera.transform.position, gift.transform.position + Vector3.up)) return;
            strikes[sender] = Time.unscaledTime; gift.Health--;
            // A gift with Health 1 reaches phase 4 on its next accepted hit.
            if (gift.Health <= 0)
            {
                // PhaseAt starts the 2-second despawn timer in Tick, and disabling the collider
                // stops further interaction.
                gift.Phase = 4; gift.PhaseAt = manager.ServerTime.Time;
                if (gift.Agent != null && gift.Agent.enabled) gift.Agent.isStopped = true;
                gift.GetComponent<BoxCollider>().enabled = false;
            }
            // Broadcast at once so clients see the new health without waiting for the next
            // snapshot.
            Broadcast();
        }
        /// <summary>
        /// Reveals only from phase 0 and snaps the spot to nav mesh within 2 m of the last ground
        /// position. Scale is clamped to 1.1 to 4 and duration to 0.5 to 5 seconds.
        /// </summary>
        private void RevealGift(MimicGift gift)
        {
            if (gift.Phase != 0) return;
            var reveal = gift.LastGroundPosition;
            if (NavMesh.SamplePosition(reveal, out var floor, 2f, NavMesh.AllAreas)) reveal = floor.position;
            gift.BeginReveal(reveal, manager.ServerTime.Time, Mathf.Clamp(Plugin.RevealedBoxScale.Value, 1.1f, 4f), Mathf.Clamp(Plugin.RevealSeconds.Value, .5f, 5f));
            Broadcast();
        }

        /// <summary>
        /// Server-side per-frame update for one gift, covering phase changes, targeting, movement,
        /// facing and bites.
        /// </summary>
        private void Tick(MimicGift gift)
        {
            if (gift.Phase == 0)
            {
                // A hidden gift reveals when flagged RevealOnSpawn or once a living player holds
                // it.
                if (gift.RevealOnSpawn || (gift.isHeld && gift.playerHeldBy != null && !gift.playerHeldBy.isPlayerDead)) RevealGift(gift);
                return;
            }
            double now = manager.ServerTime.Time;
            // A dying gift despawns 2 seconds after PhaseAt, but only once nobody holds it.
            if (gift.Phase == 4) { if (!gift.isHeld && now - gift.PhaseAt > 2) gift.NetworkObject.Despawn(true); return; }
            if (gift.isHeld) return;
            if (gift.Phase == 1)
            {
                // During the reveal the gift is pinned to its stored pose. With duration 2 the
                // chase starts 2.8 s after RevealedAt, at speed 3.
                gift.transform.position = gift.ServerPosition; gift.transform.rotation = gift.ServerRotation;
                if (now - gift.RevealedAt < gift.RevealDuration + .8) return;
                gift.Phase = 2; gift.PhaseAt = now; gift.PursuitSpeed = 3f;
            }
            var target = Player(gift.Target);
            // A new target is picked when the current one is gone, outside the facility or in the
            // ship. During an attack the local target becomes null but the stored Target id is
            // kept.
            if (target == null || !target.isInsideFactory || target.isInHangarShipRoom)
            {
                // Picks the nearest eligible player within 24 m who can be seen from 1.4 m above
                // the gift.
                target = gift.AttackAt > 0 ? null : round.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory && !p.isInHangarShipRoom && Vector3.Distance(p.transform.position, gift.transform.position) < 24f && Clear(gift.transform.position + Vector3.up * 1.4f, p.gameplayCamera.transform.position)).OrderBy(p => (p.transform.position - gift.transform.position).sqrMagnitude).FirstOrDefault();
                if (gift.AttackAt <= 0) gift.Target = target != null ? target.actualClientId : ulong.MaxValue;
            }
            gift.Phase = target == null ? 3 : 2;
            bool attacking = gift.AttackAt > 0;
            bool inReach = target != null && Vector3.Distance(target.transform.position, gift.transform.position) <= MimicRules.BiteRange;
            // An attack starts only when none is running, the target is within bite range, the
            // cooldown has passed and the line is clear.
            if (!attacking && target != null && inReach && now >= gift.NextAttack && Clear(gift.transform.position + Vector3.up * 1.3f, target.gameplayCamera.transform.position)) { gift.AttackAt = now; gift.AttackLanded = false; attacking = true; Broadcast(); }
            // Speed grows by 1.2 per second up to ChaseSpeed, clamped to 3 to 12, and drops back
            // to 3 while attacking or idle. A cap of 6 is reached 2.5 s after the chase starts.
            gift.PursuitSpeed = target != null && !attacking ? Mathf.Min(Mathf.Clamp(Plugin.ChaseSpeed.Value, 3f, 12f), gift.PursuitSpeed + 1.2f * Time.deltaTime) : 3f;
            bool hasAgent = gift.Agent != null && gift.Agent.enabled && gift.Agent.isOnNavMesh;
            // If the agent is off the mesh, a warp within 1.5 m is tried once per second. On
            // success NextPath is zeroed so a path is built this same frame.
            if (!hasAgent && gift.Agent != null && now >= gift.NextPath)
            {
                gift.NextPath = now + 1;
                if (NavMesh.SamplePosition(gift.transform.position, out var safe, 1.5f, NavMesh.AllAreas))
                {
                    gift.Agent.enabled = true; hasAgent = gift.Agent.Warp(safe.position);
                    if (!hasAgent) gift.Agent.enabled = false; else gift.NextPath = 0;
                }
            }
            var previous = gift.transform.position; bool blocked = false;
            if (hasAgent)
            {
                gift.Agent.speed = gift.PursuitSpeed; gift.Agent.isStopped = attacking || target == null;
                // The path is rebuilt every 0.2 s toward the target's nearest nav point and reset
                // if no point or valid path exists.
                if (target != null && now >= gift.NextPath)
                {
                    gift.NextPath = now + .2;
                    if (NavMesh.SamplePosition(target.transform.position, out var reachable, 1.5f, NavMesh.AllAreas))
                    {
                        var path = new NavMeshPath(); if (gift.Agent.CalculatePath(reachable.position, path) && path.status != NavMeshPathStatus.PathInvalid) gift.Agent.SetPath(path); else gift.Agent.ResetPath();
                    }
                    else gift.Agent.ResetPath();
                }
                // The transform follows the agent's proposed step only when a 0.3 m sphere cast at
                // 0.6 m height finds nothing. Writing nextPosition back keeps the agent from
                // drifting ahead of a blocked gift.
                var requested = gift.Agent.nextPosition - previous;
                if (!attacking && requested.sqrMagnitude > 0.000001f)
                {
                    blocked = Physics.SphereCast(previous + Vector3.up * .6f, .3f, requested.normalized, out _, requested.magnitude + .03f, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
                    if (!blocked) gift.transform.position += requested;
                }
                gift.Agent.nextPosition = gift.transform.position;
            }
            // Only horizontal motion counts toward TravelDistance. MoveSpeed is zero when blocked,
            // attacking or idle, and otherwise capped at 15.
            var actual = Vector3.ProjectOnPlane(gift.transform.position - previous, Vector3.up);
            gift.TravelDistance += actual.magnitude;
            gift.MoveSpeed = hasAgent && target != null && !attacking && !blocked ? Mathf.Min(15f, Vector3.ProjectOnPlane(gift.Agent.velocity, Vector3.up).magnitude) : 0f;
            // Faces the target while attacking, otherwise the agent's desired velocity, or the
            // actual motion when blocked or without an agent, turning at up to 300 degrees per
            // second.
            var facing = attacking && target != null ? Vector3.ProjectOnPlane(target.transform.position - previous, Vector3.up) : hasAgent && !blocked ? Vector3.ProjectOnPlane(gift.Agent.desiredVelocity, Vector3.up) : actual;
            if (facing.sqrMagnitude > 0.00001f) gift.transform.rotation = Quaternion.RotateTowards(gift.transform.rotation, Quaternion.LookRotation(facing), 300f * Time.deltaTime);
            // Stored pose is what snapshots send for revealed gifts.
            gift.ServerPosition = gift.transform.position; gift.ServerRotation = gift.transform.rotation;
            // Each attack resolves its bite once, after BiteContact, and MimicRules.CanBite checks
            // range, state and line of sight again at that moment.
            if (gift.AttackAt > 0 && !gift.AttackLanded && now - gift.AttackAt >= MimicRules.BiteContact)
            {
                gift.AttackLanded = true;
                var victim = Player(gift.Target);
                if (victim != null && MimicRules.CanBite(now, gift.RevealedAt, gift.RevealDuration, gift.AttackAt, Vector3.Distance(victim.transform.position, gift.transform.position), victim.isInsideFactory && !victim.isPlayerDead && !victim.isInHangarShipRoom, Clear(gift.transform.position + Vector3.up * 1.3f, victim.gameplayCamera.transform.position)))
                {
                    // Damage is clamped to 5 to 40 and numbered so clients ignore repeats. Damage
                    // aimed at the host is applied directly.
                    var hit = new Packet { kind = 4, id = gift.NetworkObjectId, target = victim.actualClientId, damage = Mathf.Clamp(Plugin.Damage.Value, 5, 40), sequence = ++attackSequence };
                    if (victim.actualClientId == manager.LocalClientId) ApplyDamage(hit); else Send(victim.actualClientId, hit);
                }
            }
            // After BiteDuration the cooldown runs from the attack start, so the next bite comes
            // no sooner than AttackAt plus BiteInterval.
            if (gift.AttackAt > 0 && now - gift.AttackAt >= MimicRules.BiteDuration) { gift.NextAttack = gift.AttackAt + MimicRules.BiteInterval; gift.AttackAt = 0; Broadcast(); }
        }
        /// <summary>
        /// True when no collider on the room and default mask lies between the points; trigger
        /// colliders are ignored.
        /// </summary>
        private bool Clear(Vector3 a, Vector3 b) => !Physics.Linecast(a, b, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        /// <summary>
        /// Server only. Each live gift gets one packet per non-server client. Hidden gifts send
        /// their live transform because they may be carried; revealed ones send the stored pose.
        /// </summary>
        private void Broadcast()
        {
            if (manager == null || !manager.IsServer || !manager.IsListening) return;
            foreach (var gift in gifts.ToArray()) {
                if (gift == null || !gift.IsSpawned) continue;
                var packet = new Packet { kind = 3, id = gift.NetworkObjectId, sequence = ++sequence, phase = gift.Phase, health = gift.Health, target = gift.Target, position = gift.Phase == 0 ? gift.transform.position : gift.ServerPosition, rotation = gift.Phase == 0 ? gift.transform.rotation : gift.ServerRotation, revealed = gift.RevealedAt, phaseAt = gift.PhaseAt, attackAt = gift.AttackAt, growth = gift.BoxGrowth, duration = gift.RevealDuration, travel = gift.TravelDistance, speed = gift.MoveSpeed };
                foreach (var client in manager.ConnectedClientsIds) if (client != NetworkManager.ServerClientId) Send(client, packet);
            }
        }
        /// <summary>
        /// Skips damage packets that are stale, repeated or meant for another client, and clamps
        /// the damage again before applying it.
        /// </summary>
        private void ApplyDamage(Packet packet)
        {
            if (packet.sequence <= lastAttack || packet.target != manager.LocalClientId) return;
            lastAttack = packet.sequence;
            var local = round.localPlayerController;
            if (local != null && !local.isPlayerDead) local.DamagePlayer(Mathf.Clamp(packet.damage, 5, 40), true, true, CauseOfDeath.Mauling, 0);
        }

        /// <summary>
        /// Messages over 5000 bytes or arriving before a round exists are dropped, and any parse
        /// failure is logged by exception type only.
        /// </summary>
        private void Receive(ulong sender, FastBufferReader reader)
        {
            if (reader.Length > 5000 || round == null) return;
            try
            {
                reader.ReadValueSafe(out string payload);
                var packet = JsonUtility.FromJson<Packet>(payload);
                if (packet == null || packet.version != 2) return;
                if (manager.IsServer)
                {
                    // The server acts on hello, reveal and hit. Clients act only on damage and
                    // snapshot packets from the server.
                    if (packet.kind == 0 && (!helloTimes.TryGetValue(sender, out var last) || Time.unscaledTime - last >= 3)) { helloTimes[sender] = Time.unscaledTime; Broadcast(); }
                    else if (packet.kind == 1 || packet.kind == 2) Handle(sender, packet);
                    return;
                }
                if (sender != NetworkManager.ServerClientId) return;
                if (packet.kind == 4) { ApplyDamage(packet); return; }
                // Snapshots with a phase outside 0 to 4, non-finite numbers or negative travel are
                // discarded whole.
                if (packet.kind != 3 || packet.phase < 0 || packet.phase > 4 || !float.IsFinite(packet.position.x) || !float.IsFinite(packet.position.y) || !float.IsFinite(packet.position.z) || !float.IsFinite(packet.travel) || packet.travel < 0 || !float.IsFinite(packet.speed) || !float.IsFinite(packet.rotation.x) || !float.IsFinite(packet.rotation.y) || !float.IsFinite(packet.rotation.z) || !float.IsFinite(packet.rotation.w) || !double.IsFinite(packet.attackAt) || !double.IsFinite(packet.revealed) || !float.IsFinite(packet.duration) || !float.IsFinite(packet.growth)) return;
                if (latest.TryGetValue(packet.id, out var previous) && packet.sequence <= previous) return;
                var gift = Find(packet.id);
                if (gift == null) return;
                // The sequence is recorded only once the gift is found, so a snapshot for an
                // unknown gift does not block later ones.
                latest[packet.id] = packet.sequence;
                // A client mirror starts its own reveal when the first snapshot past phase 0
                // arrives.
                if (gift.Phase == 0 && packet.phase > 0) gift.BeginReveal(packet.position, packet.revealed, packet.growth, Mathf.Clamp(packet.duration, .5f, 5f));
                gift.Phase = packet.phase; gift.PhaseAt = packet.phaseAt; gift.Health = packet.health; gift.Target = packet.target; gift.AttackAt = packet.attackAt;
                gift.ServerPosition = packet.position; gift.ServerRotation = packet.rotation; gift.TravelDistance = packet.travel; gift.MoveSpeed = Mathf.Clamp(packet.speed, 0f, 15f); gift.SnapshotAt = Time.unscaledTime;
                // An unheld hidden gift is snapped to the server position, and its floor target is
                // set to match so it stays there.
                if (gift.Phase == 0 && !gift.isHeld) { gift.transform.position = packet.position; gift.targetFloorPosition = gift.transform.localPosition; gift.fallTime = 1f; }
                if (gift.Phase == 4) gift.GetComponent<BoxCollider>().enabled = false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Ignored invalid mimic message: " + e.GetType().Name); }
        }
        /// <summary>
        /// The 6000-byte temp buffer is disposed by the using block. Sequenced fragmented delivery
        /// carries payloads past one packet, within the 5000-byte receive limit.
        /// </summary>
        private void Send(ulong client, Packet packet)
        {
            if (manager == null || !manager.IsListening || manager.ShutdownInProgress) return;
            using (var writer = new FastBufferWriter(6000, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(JsonUtility.ToJson(packet), false);
                manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }
        /// <summary>
        /// Called on network loss, on a manager change and on destroy. Clears handlers, ambushes,
        /// caches and counters so sequence numbering starts over.
        /// </summary>
        private void Disconnect()
        {
            if (manager != null) PresentCommand.ResetAmbushes();
            if (manager != null && manager.CustomMessagingManager != null) manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            manager = null; round = null; rolled = false; lastAttack = 0;
            latest.Clear(); strikes.Clear(); helloTimes.Clear(); gifts.Clear(); sequence = 0; attackSequence = 0;
        }
        private void OnDestroy() { Disconnect(); if (Instance == this) Instance = null; }
        /// <summary>
        /// JsonUtility serializes the public fields, and version defaults to 2 on every new packet.
        /// </summary>
        [Serializable]
        private sealed class Packet
        {
            public int version = 2;
            public int kind, phase, health, damage;
            public ulong id, target;
            public uint sequence;
            public Vector3 position;
            public Quaternion rotation;
            public double revealed, phaseAt, attackAt;
            public float growth, duration, travel, speed;
        }
    }
}
