// Stand-in for the LethalLib modding library: network prefab creation and item registration into
// the game's item list.
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>A dormant prefab with a NetworkObject, known to the network.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name) { prefab = true };
            prefab.AddComponent<NetworkObject>();
            if (NetworkManager.Singleton != null) NetworkManager.Singleton.AddNetworkPrefab(prefab);
            return prefab;
        }
    }

    public static class Items
    {
        /// <summary>Adds the item to the game's item list, so spawns and saves can name it.</summary>
        public static void RegisterItem(Item item)
        {
            foreach (var list in Resources.FindObjectsOfTypeAll<AllItemsList>())
                if (!list.itemsList.Contains(item)) list.itemsList.Add(item);
        }
    }
}
