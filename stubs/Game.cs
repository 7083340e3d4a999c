// Stand-in for the host game's own assembly (global namespace and GameNetcodeStuff): rounds and levels, players, items, interaction and scanning.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public class SelectableLevel : ScriptableObject
{
    public int levelID;
    public string riskLevel;
    public bool spawnEnemiesAndScrap = true;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public float totalScrapValueInLevel;
    public Transform spawnedScrapContainer;
    public float scrapValueMultiplier = 1f;
    public SelectableLevel currentLevel;
    public bool dungeonFinishedGeneratingForAllPlayers;
    public GameObject[] insideAINodes = new GameObject[0];
    public RuntimeDungeon dungeonGenerator;

    /// <summary>Host side: the dungeon generator's work on each peer when a level is generated.</summary>
    public event Action<int> GeneratingLevel;

    void Awake()
    {
        Instance = this;
    }

    public static EntranceTeleport FindMainEntranceScript(bool getOutsideEntrance = false)
    {
        foreach (EntranceTeleport entrance in FindObjectsOfType<EntranceTeleport>())
            if (entrance.entranceId == 0 && entrance.isEntranceToBuilding == getOutsideEntrance) return entrance;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        // The server picks the level; every peer then generates it from the seed.
        currentLevel = newLevel;
        dungeonFinishedGeneratingForAllPlayers = false;
        GenerateNewLevelClientRpc(randomSeed, newLevel.levelID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewLevelClientRpc(int randomSeed, int levelID)
    {
        if (SendClientRpc(nameof(GenerateNewLevelClientRpc), randomSeed, levelID)) return;
        GeneratingLevel?.Invoke(randomSeed);
        // Peers in one process generate from the same seed at once, so the server counts them all finished.
        if (NetworkManager.Singleton.IsServer) dungeonFinishedGeneratingForAllPlayers = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncScrapValuesClientRpc(int[] allScrapValue)
    {
        if (SendClientRpc(nameof(SyncScrapValuesClientRpc), allScrapValue)) return;
        // The level's own scrap sets the total; whatever is found later adds to it.
        int total = 0;
        foreach (int value in allScrapValue) total += value;
        totalScrapValueInLevel = total;
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    // Default, Room and Colliders, the layers floors and walls are on.
    public int collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;
    public bool inShipPhase = true;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    void Awake()
    {
        Instance = this;
    }

    public void SendChangedWeightEvent()
    {
        // Other players' weights are not shown anywhere here, so there is nobody to tell.
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    void Awake()
    {
        Instance = this;
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    /// <summary>Host side: the scan elements on screen, by the node each shows.</summary>
    public readonly Dictionary<ScanNodeProperties, Animator> scanNodes = new Dictionary<ScanNodeProperties, Animator>();

    void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateScanNodes(PlayerControllerB playerScript)
    {
        scanNodes.Clear();
        foreach (ScanNodeProperties node in FindObjectsOfType<ScanNodeProperties>())
        {
            if (node == null || !Scannable(node, playerScript)) continue;
            Animator animator = new Animator();
            scanNodes[node] = animator;
            animator.SetInteger("colorNumber", node.nodeType);
        }
    }

    static bool Scannable(ScanNodeProperties node, PlayerControllerB player)
    {
        // In range and with a collider the scan can hit.
        float distance = Vector3.Distance(node.transform.position, player.transform.position);
        if (distance < node.minRange || distance > node.maxRange) return false;
        foreach (Collider collider in node.GetComponents<Collider>()) if (collider.enabled) return true;
        return false;
    }
}

public class EntranceTeleport : MonoBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, scrapValue, creatureScanID, minRange, maxRange;
    public bool requiresLineOfSight;
}

public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : NetworkBehaviour
{
    public bool interactable, holdInteraction, specialCharacterAnimation, isLadder, touchTrigger, triggerOnce, RandomChanceTrigger;
    public bool disableTriggerMesh, oneHandedItemAllowed, twoHandedItemAllowed, interactCooldown;
    public float cooldownTime;
    public string hoverTip, disabledHoverTip, holdTip;
    public Sprite hoverIcon;
    public InteractEvent onInteract;
}

public class ItemGroup : ScriptableObject { }

public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

public class Item : ScriptableObject
{
    public int itemId, minValue, maxValue;
    public string itemName, grabAnim, useAnim, pocketAnim, throwAnim;
    public List<ItemGroup> spawnPositionTypes;
    public bool twoHanded, twoHandedAnimation, canBeGrabbedBeforeGameStart, disallowUtilitySlot, isConductiveMetal, isScrap;
    public bool itemSpawnsOnGround, requiresBattery, saveItemVariable, allowDroppingAheadOfPlayer;
    public float weight = 1f, verticalOffset;
    public GameObject spawnPrefab;
    public string[] toolTips;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public AudioClip[] clinkAudios;
    public Vector3 positionOffset, rotationOffset, restingRotation;
    public Sprite itemIcon;
}

public class GrabbableObject : NetworkBehaviour
{
    public int scrapValue;
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, deactivated, isBeingUsed, isHeld, isPocketed, heldByPlayerOnServer;
    public PlayerControllerB playerHeldBy;
    public bool isInFactory, isInShipRoom, isInElevator;
    public float fallTime;
    public Battery insertedBattery;
    public Rigidbody propBody;
    public Collider[] propColliders;
    public MeshRenderer mainObjectRenderer;

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>(true);
        if (node == null) return;
        node.scrapValue = setValueTo;
        node.subText = "Value: $" + setValueTo;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = enable;
    }
}

public class PhysicsProp : GrabbableObject { }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled, isPlayerDead, isInsideFactory;
        public ulong actualClientId;
        public GrabbableObject currentlyHeldObjectServer;
        public int currentItemSlot;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public float carryWeight = 1f;
        public bool isHoldingObject, twoHanded, twoHandedAnimation, activatingItem;
        public Sprite grabItemIcon;
        public Vector2 moveInputVector;
        /// <summary>Host side: what the crouch and jump inputs did.</summary>
        public bool isCrouching, isJumping;
        Vector3 walkForce;
        float jumpTimer;

        // The owner's frame: keys move, turn, crouch and jump the player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (!IsOwner || !isPlayerControlled) return;
            Keyboard keyboard = Keyboard.current;
            moveInputVector = new Vector2(Axis(keyboard, "d", "a"), Axis(keyboard, "w", "s"));
            // Momentum eases towards the input, so clearing walkForce stops the player at once.
            Vector3 target = transform.rotation * new Vector3(moveInputVector.x, 0, moveInputVector.y) * 4.6f;
            walkForce = walkForce + (target - walkForce) * .5f;
            transform.position = transform.position + walkForce * Time.deltaTime;
            PlayerLookInput();
            if (isJumping && (jumpTimer -= Time.deltaTime) <= 0) isJumping = false;
            if (keyboard.Key("c").wasPressedThisFrame) Crouch_performed(default);
            if (keyboard.Key("space").wasPressedThisFrame) Jump_performed(default);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void PlayerLookInput()
        {
            float turn = Axis(Keyboard.current, "e", "q");
            if (turn != 0) transform.rotation = Quaternion.Multiply(transform.rotation, Quaternion.Euler(0, turn * 120 * Time.deltaTime, 0));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Crouch_performed(InputAction.CallbackContext context)
        {
            isCrouching = !isCrouching;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Jump_performed(InputAction.CallbackContext context)
        {
            isJumping = true;
            jumpTimer = .5f;
        }

        static float Axis(Keyboard keyboard, string positive, string negative)
        {
            return (keyboard.Key(positive).isPressed ? 1 : 0) - (keyboard.Key(negative).isPressed ? 1 : 0);
        }

        /// <summary>Host side: the player picks an item up into a free slot and holds it.</summary>
        public void GrabItem(GrabbableObject item)
        {
            int slot = Array.IndexOf(ItemSlots, null);
            ItemSlots[slot] = item;
            currentItemSlot = slot;
            currentlyHeldObjectServer = item;
            isHoldingObject = true;
            twoHanded = item.itemProperties.twoHanded;
            item.isHeld = true;
            item.isPocketed = false;
            item.playerHeldBy = this;
            item.heldByPlayerOnServer = NetworkManager.Singleton.IsServer;
            item.NetworkObject.ChangeOwnership(actualClientId);
            // Only weight above 1 counts towards the load, as the game weighs it.
            carryWeight = Mathf.Clamp(carryWeight + Mathf.Max(0, item.itemProperties.weight - 1), 1, 10);
        }

        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            GrabbableObject item = ItemSlots[itemSlot];
            if (item == null) return;
            ItemSlots[itemSlot] = null;
            carryWeight = Mathf.Clamp(carryWeight - Mathf.Max(0, item.itemProperties.weight - 1), 1, 10);
            if (currentlyHeldObjectServer == item)
            {
                currentlyHeldObjectServer = null;
                isHoldingObject = twoHanded = false;
            }
            item.isHeld = item.heldByPlayerOnServer = false;
            item.playerHeldBy = null;
            // The server takes it out of the world; a client's copy goes once the server finds it unheld.
            if (NetworkManager.Singleton.IsServer) item.NetworkObject.Despawn(true);
        }
    }
}
