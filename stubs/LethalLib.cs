// Stand-in for LethalLib (LethalLib.Modules): network prefab creation and item registration.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        public static GameObject CreateNetworkPrefab(string name)
        {
            // Inactive and outside any scene, so only its instances wake; registered so every peer can spawn it.
            GameObject prefab = new GameObject(name) { asset = true };
            prefab.SetActive(false);
            prefab.AddComponent<NetworkObject>().prefabName = name;
            NetworkManager.Register(prefab);
            return prefab;
        }
    }

    public static class Items
    {
        /// <summary>Host side: every item registered with the game.</summary>
        public static readonly List<Item> registered = new List<Item>();

        public static void RegisterItem(Item plugin) => registered.Add(plugin);
    }
}
