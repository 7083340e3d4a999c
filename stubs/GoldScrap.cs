// Stand-in for the gold-scrap mod (LCGoldScrapMod, global namespace): a small replacement plug-in with a handful of networked gold scrap items.
using System.Linq;
using BepInEx;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

public sealed class ItemData
{
    public Item itemProperties;
    public bool isScrap, isStoreItem;
    public string folderName;
}

[BepInPlugin("LCGoldScrapMod", "GoldScrap", "2.2.7.2")]
public sealed class GoldScrapPlugin : BaseUnityPlugin
{
    public static ItemData[] allGoldGrabbableObjects;
    public static bool appliedHostConfigs;

    void Awake()
    {
        // Folder name, value range and weight of each gold item.
        (string folder, int min, int max, float weight)[] kinds =
        {
            ("GoldBar", 120, 190, 2.2f), ("GoldenCup", 60, 95, 1.3f), ("GoldNugget", 25, 45, 1.05f), ("GoldenClock", 80, 130, 1.4f), ("GoldCoin", 10, 30, 1f)
        };
        allGoldGrabbableObjects = kinds.Select(kind => Create(kind.folder, kind.min, kind.max, kind.weight)).ToArray();
        Logger.LogInfo("Gold scrap ready: " + allGoldGrabbableObjects.Length + " items.");
    }

    void Update()
    {
        // The host's settings apply to its own session at once, and to a client as it joins.
        NetworkManager manager = NetworkManager.Singleton;
        appliedHostConfigs = manager != null && manager.IsListening && (manager.IsServer || manager.IsConnectedClient);
    }

    static ItemData Create(string folder, int minimum, int maximum, float weight)
    {
        // The mod's prefabs come active, so what is made from them is too.
        GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("GoldScrap." + folder);
        prefab.SetActive(true);
        prefab.layer = LayerMask.NameToLayer("Props");
        prefab.AddComponent<BoxCollider>().size = new Vector3(.3f, .2f, .3f);
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = folder;
        item.isScrap = true;
        item.minValue = minimum;
        item.maxValue = maximum;
        item.weight = weight;
        item.spawnPrefab = prefab;
        PhysicsProp prop = prefab.AddComponent<PhysicsProp>();
        prop.itemProperties = item;
        GameObject node = new GameObject("ScanNode") { layer = LayerMask.NameToLayer("ScanNode") };
        node.transform.SetParent(prefab.transform, false);
        node.AddComponent<BoxCollider>();
        ScanNodeProperties scan = node.AddComponent<ScanNodeProperties>();
        scan.headerText = folder;
        scan.nodeType = 2;
        scan.maxRange = 13;
        return new ItemData { itemProperties = item, isScrap = true, folderName = folder };
    }
}
