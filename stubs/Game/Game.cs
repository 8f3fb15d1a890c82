// Stand-in for the host game's own classes: rounds, the round manager, the HUD with its chat and
// tips, items and the item list, grabbable objects, the present that opens, the shovel, scan
// nodes, loot markers, enemy types and the enemies whose sounds the plug-in borrows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling }

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public sealed class Item : ScriptableObject
{
    public int itemId, minValue, maxValue;
    public string itemName;
    public bool isScrap, requiresBattery, canBeInspected, itemSpawnsOnGround, syncGrabFunction, syncUseFunction, syncDiscardFunction, isDefensiveWeapon;
    public float weight = 1f, verticalOffset, grabAnimationTime;
    public Vector3 restingRotation;
    public string[] toolTips;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
}

public sealed class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public sealed class EnemyType : ScriptableObject
{
    public GameObject enemyPrefab;
}

public sealed class CrawlerAI : MonoBehaviour
{
    public AudioClip[] longRoarSFX;
    public AudioClip shortRoar, bitePlayerSFX;
    public AudioSource creatureVoice;
}

public sealed class FlowermanAI : MonoBehaviour
{
    public AudioSource creatureAngerVoice;
}

public sealed class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, scrapValue, minRange, maxRange;
    public bool requiresLineOfSight;
}

public sealed class RandomScrapSpawn : MonoBehaviour
{
    public bool spawnUsed;
}

public sealed class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    void Awake() => Instance = this;
}

public sealed class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public AllItemsList allItemsList;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving;
    public int randomMapSeed;
    /// <summary>Default, Room and Colliders layers.</summary>
    public int collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => Instance = this;

    /// <summary>The ship lands on the moon and the dungeon is generated.</summary>
    public void LandShip()
    {
        inShipPhase = false; shipHasLanded = true; shipIsLeaving = false;
        RoundManager.Instance.dungeonFinishedGeneratingForAllPlayers = true;
    }
    /// <summary>The ship takes off; once gone the round is back in ship phase.</summary>
    public void ShipLeave() => shipIsLeaving = true;
    public void ShipLeft()
    {
        shipIsLeaving = false; shipHasLanded = false; inShipPhase = true;
        RoundManager.Instance.dungeonFinishedGeneratingForAllPlayers = false;
    }
}

public sealed class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public float scrapValueMultiplier = .4f;
    public bool dungeonFinishedGeneratingForAllPlayers;
    void Awake() => Instance = this;
}

public sealed class HUDManager : NetworkBehaviour
{
    public sealed class TextField { public string text = ""; }
    public static HUDManager Instance { get; private set; }
    public TextField chatTextField = new();
    /// <summary>Chat messages sent and tips shown, in order.</summary>
    public readonly List<string> sentChat = new(), tips = new();
    void Awake() => Instance = this;

    /// <summary>
    /// This stub only records the body text and prints a line, ignoring isWarning, useSave and
    /// prefsKey, while the game shows the tip in a panel on the HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        tips.Add(bodyText);
        Console.WriteLine($"[Tip] {headerText}: {bodyText}");
    }

    /// <summary>The local player types text into the chat and submits it.</summary>
    public void SubmitChat(string text)
    {
        var player = GameNetworkManager.Instance.localPlayerController;
        player.isTypingChat = true;
        chatTextField.text = text;
        SubmitChat_performed(new InputAction.CallbackContext(true));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SubmitChat_performed(InputAction.CallbackContext context)
    {
        var player = GameNetworkManager.Instance.localPlayerController;
        if (!context.performed || player == null || !player.isTypingChat) return;
        player.isTypingChat = false;
        if (!string.IsNullOrEmpty(chatTextField.text)) { sentChat.Add(chatTextField.text); Console.WriteLine("[Chat] " + chatTextField.text); }
        chatTextField.text = "";
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, isHeld, deactivated, isInElevator, isInShipRoom;
    public Rigidbody propBody;
    public MeshRenderer mainObjectRenderer;
    public PlayerControllerB playerHeldBy;
    public int scrapValue;
    public Vector3 targetFloorPosition, startFallingPosition;
    public float fallTime = 1f;

    public virtual void Start()
    {
        if (propBody == null) propBody = GetComponent<Rigidbody>();
        if (!isHeld) DropTo(GetItemFloorPosition(transform.position));
    }
    public virtual void Update()
    {
        if (isHeld || fallTime >= 1f) return;
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 4f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
    }
    public virtual void LateUpdate()
    {
        if (!isHeld || playerHeldBy == null) return;
        transform.position = playerHeldBy.transform.position + playerHeldBy.transform.forward * .4f + Vector3.up * 1.1f;
        transform.rotation = playerHeldBy.transform.rotation;
    }
    public virtual void GrabItem() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void LoadItemSaveData(int saveData) { }
    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;

    /// <summary>The floor point below, lifted by the item's vertical offset; the start point when there is no floor.</summary>
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers;
        return Physics.Raycast(startPosition + Vector3.up * .5f, Vector3.down, out var hit, 80f, mask, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f) : startPosition;
    }
    internal void DropTo(Vector3 floor)
    {
        startFallingPosition = transform.position;
        targetFloorPosition = floor;
        fallTime = 0f;
    }
}

public sealed class GiftBoxItem : GrabbableObject
{
    private GameObject objectInPresent;
    private Item objectInPresentItem;
    private int objectInPresentValue;
    private bool loadedItemFromSave;
    static readonly System.Random random = new();

    public override void Start()
    {
        base.Start();
        if (loadedItemFromSave || StartOfRound.Instance == null) return;
        var scrap = StartOfRound.Instance.allItemsList.itemsList.Where(i => i != null && i.isScrap && i.spawnPrefab != null &&
            i.spawnPrefab.GetComponent<GrabbableObject>() != null && i.spawnPrefab.GetComponent<GiftBoxItem>() == null).ToArray();
        if (scrap.Length == 0) return;
        objectInPresentItem = scrap[random.Next(scrap.Length)];
        objectInPresent = objectInPresentItem.spawnPrefab;
        objectInPresentValue = random.Next(objectInPresentItem.minValue, objectInPresentItem.maxValue + 1);
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (!deactivated) OpenGiftBoxServerRpc();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenGiftBoxServerRpc()
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute) { SendServerRpc(OpenGiftBoxServerRpc); return; }
        if (objectInPresent == null) return;
        var contents = Instantiate(objectInPresent, transform.position, Quaternion.identity);
        contents.GetComponent<GrabbableObject>()?.SetScrapValue(objectInPresentValue);
        contents.GetComponent<NetworkObject>().Spawn();
        deactivated = true;
        playerHeldBy?.Release(this);
        NetworkObject.Despawn(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void LoadItemSaveData(int saveData)
    {
        objectInPresentItem = StartOfRound.Instance.allItemsList.itemsList[saveData];
        objectInPresent = objectInPresentItem.spawnPrefab;
        loadedItemFromSave = true;
    }
}

public sealed class Shovel : GrabbableObject
{
    /// <summary>A swing: every hittable thing within reach in front of the holder is hit once.</summary>
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (playerHeldBy == null) return;
        var eye = playerHeldBy.gameplayCamera.transform;
        var hit = new HashSet<IHittable>();
        foreach (var collider in Physics.OverlapSphere(eye.position + eye.forward * 1.2f, 1.2f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            if (collider.GetComponent<IHittable>() is IHittable target && hit.Add(target))
                target.Hit(1, eye.forward, playerHeldBy, true, 1);
    }
}

namespace GameNetcodeStuff
{
    public sealed class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled = true, isPlayerDead, isTypingChat, isInsideFactory, isInHangarShipRoom;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot, currentlyHeldObjectServer;
        public int currentItemSlot, health = 100;
        public Camera gameplayCamera;
        public ulong actualClientId;
        public CauseOfDeath causeOfDeath;

        /// <summary>Picks up an item into a free slot: it is held by this player, who owns it.</summary>
        public bool GrabObject(GrabbableObject item)
        {
            int slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : Array.IndexOf(ItemSlots, null);
            if (isPlayerDead || item == null || !item.grabbable || item.isHeld || slot < 0) return false;
            ItemSlots[slot] = item; currentItemSlot = slot; currentlyHeldObjectServer = item;
            item.isHeld = true; item.playerHeldBy = this;
            item.NetworkObject?.ChangeOwnership(actualClientId);
            item.GrabItem();
            return true;
        }
        public void SwitchToItemSlot(int slot)
        {
            currentItemSlot = slot;
            currentlyHeldObjectServer = ItemSlots[slot];
        }
        /// <summary>Uses the held item.</summary>
        public void ActivateItem() => currentlyHeldObjectServer?.ItemActivate(true, true);
        /// <summary>Drops the held item onto the floor in front.</summary>
        public void DiscardHeldObject()
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            Release(item);
            item.transform.position = transform.position + transform.forward * .5f + Vector3.up;
            item.DropTo(item.GetItemFloorPosition(item.transform.position));
        }
        internal void Release(GrabbableObject item)
        {
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == item) ItemSlots[i] = null;
            if (currentlyHeldObjectServer == item) currentlyHeldObjectServer = null;
            item.isHeld = false; item.playerHeldBy = null;
        }
        /// <summary>
        /// hasDamageSFX, callRPC and deathAnimation are ignored here. On death only the held item
        /// is dropped, while the game kills the player through its death routine and drops every
        /// held item.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            if (health > 0) return;
            health = 0; isPlayerDead = true; isPlayerControlled = false; this.causeOfDeath = causeOfDeath;
            if (currentlyHeldObjectServer != null) DiscardHeldObject();
        }
    }
}
