// Stand-in level for the host's part, shared by the example and the tests: a building with a
// floor, walls, a nav area and loot markers, the ship beside it, the round objects, one local
// player, and the game's present (a plain box mesh), a scrap item and a shovel.
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

public static class Level
{
    public static readonly Vector3 ShipPosition = new(40f, 0f, 0f), EntrancePosition = new(0f, 0f, -10f);
    public static AllItemsList Items { get; private set; }
    public static Item Present { get; private set; }
    public static Item Scrap { get; private set; }
    public static Item ShovelItem { get; private set; }

    /// <summary>Clears the scene and builds the level with the network started as the host, or not at all.</summary>
    public static PlayerControllerB Build(bool startHost = true)
    {
        Engine.Reset();
        NavMesh.ClearAreas();
        if (Items == null) BuildAssets();
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (startHost) network.StartHost();

        Box("Building floor", new Vector3(0f, -.5f, 0f), new Vector3(24f, 1f, 24f));
        Box("North wall", new Vector3(0f, 2f, 12.25f), new Vector3(24f, 4f, .5f));
        Box("South wall", new Vector3(0f, 2f, -12.25f), new Vector3(24f, 4f, .5f));
        Box("East wall", new Vector3(12.25f, 2f, 0f), new Vector3(.5f, 4f, 24f));
        Box("West wall", new Vector3(-12.25f, 2f, 0f), new Vector3(.5f, 4f, 24f));
        Box("Ship floor", ShipPosition + new Vector3(0f, -.5f, 0f), new Vector3(10f, 1f, 10f));
        NavMesh.AddArea(Vector3.zero, new Vector2(23f, 23f));
        foreach (var marker in new[] { new Vector3(8f, 0f, 8f), new Vector3(-8f, 0f, 8f), new Vector3(8f, 0f, -8f), new Vector3(-8f, 0f, -8f) })
            new GameObject("Loot marker").AddComponent<RandomScrapSpawn>().transform.position = marker;

        var roundObject = new GameObject("Round");
        roundObject.AddComponent<RoundManager>();
        roundObject.AddComponent<HUDManager>();
        var game = roundObject.AddComponent<GameNetworkManager>();
        var round = roundObject.AddComponent<StartOfRound>();
        round.allItemsList = Items;
        // The seed is fixed here, while the game picks a new map seed each round.
        round.randomMapSeed = 1234;

        var player = AddPlayer(NetworkManager.ServerClientId, ShipPosition);
        player.isInHangarShipRoom = true;
        round.localPlayerController = game.localPlayerController = player;
        if (startHost) Spawn<Shovel>(ShovelItem, ShipPosition + new Vector3(0f, 0f, 1f));
        return player;
    }

    /// <summary>A player of the given client joins the round at a position.</summary>
    public static PlayerControllerB AddPlayer(ulong clientId, Vector3 position)
    {
        var player = new GameObject("Player " + clientId).AddComponent<PlayerControllerB>();
        player.actualClientId = clientId;
        player.transform.position = position;
        var eye = new GameObject("Camera");
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.gameplayCamera = eye.AddComponent<Camera>();
        var round = StartOfRound.Instance;
        round.allPlayerScripts = round.allPlayerScripts.Append(player).ToArray();
        return player;
    }

    public static void EnterBuilding(PlayerControllerB player)
    {
        player.transform.position = EntrancePosition;
        player.transform.rotation = Quaternion.identity;
        player.isInsideFactory = true; player.isInHangarShipRoom = false;
    }
    public static void ReturnToShip(PlayerControllerB player)
    {
        player.transform.position = ShipPosition;
        player.isInsideFactory = false; player.isInHangarShipRoom = true;
    }

    /// <summary>Instantiates an item's prefab and spawns it on the network.</summary>
    public static T Spawn<T>(Item item, Vector3 position) where T : GrabbableObject
    {
        var instance = Object.Instantiate(item.spawnPrefab, position, Quaternion.identity);
        instance.GetComponent<NetworkObject>().Spawn();
        return instance.GetComponent<T>();
    }

    /// <summary>The nearest free item within reach of the player.</summary>
    public static GrabbableObject ItemInFront(PlayerControllerB player)
    {
        GrabbableObject nearest = null;
        foreach (var item in Object.FindObjectsOfType<GrabbableObject>())
            if (!item.isHeld && item.grabbable && Vector3.Distance(item.transform.position, player.transform.position) < 2.5f &&
                (nearest == null || Vector3.Distance(item.transform.position, player.transform.position) < Vector3.Distance(nearest.transform.position, player.transform.position)))
                nearest = item;
        return nearest;
    }

    static void Box(string name, Vector3 center, Vector3 size)
    {
        var box = new GameObject(name) { layer = 8 };
        box.transform.position = center;
        box.AddComponent<BoxCollider>().size = size;
    }

    static GameObject Prefab<T>(string name, Item item) where T : GrabbableObject
    {
        var prefab = new GameObject(name) { prefab = true, layer = 6, tag = "PhysicsProp" };
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<T>().itemProperties = item;
        item.spawnPrefab = prefab;
        return prefab;
    }

    static void BuildAssets()
    {
        Present = ScriptableObject.CreateInstance<Item>();
        Present.name = Present.itemName = "Gift"; Present.isScrap = true; Present.minValue = 10; Present.maxValue = 30; Present.verticalOffset = .1f;
        Present.itemIcon = new Sprite { name = "Gift icon" };
        var gift = Prefab<GiftBoxItem>("GiftBox", Present);
        // The present's box sits on a child, imported lying on its side and scaled, as art often is.
        var model = new GameObject("Gift model");
        model.transform.SetParent(gift.transform, false);
        model.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        model.transform.localScale = new Vector3(1.25f, 1.25f, 1f);
        model.AddComponent<MeshFilter>().sharedMesh = BoxMesh(new Vector3(.32f, .32f, .34f));
        var lit = Shader.Find("HDRP/Lit");
        model.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(lit) { name = "Wrapping paper" }, new Material(lit) { name = "Ribbon" } };

        Scrap = ScriptableObject.CreateInstance<Item>();
        Scrap.name = Scrap.itemName = "Golden cup"; Scrap.isScrap = true; Scrap.minValue = 20; Scrap.maxValue = 60;
        Prefab<GrabbableObject>("GoldenCup", Scrap);

        ShovelItem = ScriptableObject.CreateInstance<Item>();
        ShovelItem.name = ShovelItem.itemName = "Shovel"; ShovelItem.isDefensiveWeapon = true; ShovelItem.weight = 1.18f;
        Prefab<Shovel>("Shovel", ShovelItem);

        Items = ScriptableObject.CreateInstance<AllItemsList>();
        Items.itemsList.AddRange(new[] { Present, Scrap, ShovelItem });
    }

    /// <summary>A box with normals, tangents and UVs; the four sides are the wrapping, top and bottom the ribbon.</summary>
    public static Mesh BoxMesh(Vector3 size)
    {
        var vertices = new Vector3[24]; var normals = new Vector3[24]; var tangents = new Vector4[24]; var uv = new Vector2[24];
        var sides = new int[24]; var caps = new int[12];
        Vector3[] faces = { Vector3.forward, Vector3.back, Vector3.right, -Vector3.right, Vector3.up, Vector3.down };
        for (int f = 0; f < 6; f++)
        {
            Vector3 n = faces[f], u = f < 4 ? Vector3.Cross(Vector3.up, n) : Vector3.right, v = Vector3.Cross(n, u);
            for (int c = 0; c < 4; c++)
            {
                float su = c == 1 || c == 2 ? 1 : -1, sv = c >= 2 ? 1 : -1;
                int i = f * 4 + c;
                vertices[i] = Vector3.Scale(n + u * su + v * sv, size * .5f);
                normals[i] = n; tangents[i] = new Vector4(u.x, u.y, u.z, 1f); uv[i] = new Vector2((su + 1) / 2, (sv + 1) / 2);
            }
            int[] quad = { f * 4, f * 4 + 2, f * 4 + 1, f * 4, f * 4 + 3, f * 4 + 2 };
            if (f < 4) quad.CopyTo(sides, f * 6); else quad.CopyTo(caps, (f - 4) * 6);
        }
        var mesh = new Mesh { name = "Gift box", indexFormat = IndexFormat.UInt16, vertices = vertices, normals = normals, tangents = tangents, uv = uv, subMeshCount = 2 };
        mesh.SetTriangles(sides, 0); mesh.SetTriangles(caps, 1);
        mesh.RecalculateBounds();
        return mesh;
    }
}
