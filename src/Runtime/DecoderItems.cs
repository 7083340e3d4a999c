/*
 * Builds a networked, grabbable decoder item from an asset bundle and then follows each decoder
 * from installation on a safe until it leaves the world. Initialize must run first: it loads the
 * bundle and creates the shared material, the prefab and the Item definition that the other
 * methods compare against. On the server, ValidateAndMount checks that a client is holding a
 * decoder near a safe and records a claim. Tick later despawns a claimed decoder once its
 * installer disconnects or no inventory still refers to it. ObserveMount hides the decoder named
 * by a decoding snapshot, and on the installer's own client removes it from the inventory once.
 * ClearWorld resets the per-world caches, and Shutdown also unloads the bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using GameNetcodeStuff;
using IndustrialGoldSafe.Core;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace IndustrialGoldSafe.Runtime;

internal static class DecoderItems
{
    /// <summary>
    /// Stays loaded after Initialize; Shutdown unloads it with false, so assets already loaded from
    /// it stay alive.
    /// </summary>
    private static AssetBundle bundle;
    /// <summary>
    /// Template cloned by CreateMountedArt, which returns null while this is still unset.
    /// </summary>
    private static GameObject mountedArt;
    /// <summary>
    /// One material shared through sharedMaterial by every renderer of both the held and the
    /// mounted art.
    /// </summary>
    private static Material material;
    /// <summary>
    /// Server-side claims keyed by the decoder's NetworkObjectId. An entry blocks a second
    /// ValidateAndMount for the same id, and Tick removes it.
    /// </summary>
    private static readonly Dictionary<ulong, Claim> claims = new();
    /// <summary>
    /// Records which NetworkObject instance was already destroyed from the local inventory for an
    /// id. Because the instance is compared, a different object under a reused id is handled again.
    /// </summary>
    private static readonly Dictionary<ulong, NetworkObject> consumedLocally = new();
    /// <summary>
    /// Per-safe cache of the resolved decoder object, trusted only while the snapshot's LevelNonce
    /// matches.
    /// </summary>
    private static readonly Dictionary<ulong, ObservedMount> observedMounts = new();
    /// <summary>
    /// Once Prefab is assigned, later Initialize calls return at once.
    /// </summary>
    internal static GameObject Prefab;
    internal static Item Definition;

    internal static void Initialize(string pluginDirectory)
    {
        if (Prefab != null) return;
        var path = Path.Combine(pluginDirectory, "industrialgolddecoder_assets");
        bundle = AssetBundle.LoadFromFile(path);
        if (bundle == null) throw new FileNotFoundException("Missing industrialgolddecoder_assets next to IndustrialGoldSafe.dll.", path);
        mountedArt = bundle.LoadAsset<GameObject>("assets/decodergenerated/industrialdecoderart.prefab");
        var heldArt = bundle.LoadAsset<GameObject>("assets/decodergenerated/industrialdecoderheldart.prefab");
        if (mountedArt == null || heldArt == null) throw new InvalidDataException("Decoder art prefabs are missing from the asset bundle.");
        material = BuildMaterial();
        // The prefab is registered with LethalLib under a fixed name, and the held art, collider,
        // body, scan node and prop are attached to it in the steps below.
        Prefab = NetworkPrefabs.CreateNetworkPrefab("IndustrialGoldSafe.NetworkDecoder.v1");
        var propsLayer = LayerMask.NameToLayer("Props");
        // NameToLayer returns -1 for an undefined layer, so the layer then falls back to 6.
        Prefab.layer = propsLayer >= 0 ? propsLayer : 6; Prefab.tag = "PhysicsProp";
        var art = UnityEngine.Object.Instantiate(heldArt, Prefab.transform); art.name = "DecoderArt";
        art.transform.localPosition = Vector3.zero; art.transform.localRotation = Quaternion.identity; art.transform.localScale = Vector3.one;
        ApplyMaterial(art);
        // The collider is fitted to the art's bounds in prefab-local space, padded by 0.02 per
        // axis (0.01 on each side).
        var propCollider = Prefab.AddComponent<BoxCollider>(); var bounds = ModelBounds(art, Prefab.transform);
        propCollider.center = bounds.center; propCollider.size = bounds.size + new Vector3(0.02f, 0.02f, 0.02f);
        // The body is kinematic and ignores gravity, so the physics engine does not move it. It is
        // handed to the prop as propBody.
        var rb = Prefab.AddComponent<Rigidbody>(); rb.isKinematic = true; rb.useGravity = false;

        var item = ScriptableObject.CreateInstance<Item>(); item.name = "IndustrialGoldSafe.SafeDecoder.Item.v1"; item.itemId = 1768616049;
        item.itemName = "Safe decoder"; item.spawnPositionTypes = new List<ItemGroup>();
        item.twoHanded = false; item.twoHandedAnimation = false; item.canBeGrabbedBeforeGameStart = true; item.disallowUtilitySlot = true;
        item.weight = 1.0380952f;
        item.isConductiveMetal = true; item.isScrap = false; item.itemSpawnsOnGround = true;
        item.requiresBattery = false;
        item.saveItemVariable = false;
        item.spawnPrefab = Prefab; item.allowDroppingAheadOfPlayer = true;
        item.toolTips = new[] { "Install on safe : [E]" };
        item.grabAnim = item.useAnim = item.pocketAnim = item.throwAnim = "";
        item.meshVariants = Array.Empty<Mesh>(); item.materialVariants = Array.Empty<Material>(); item.clinkAudios = Array.Empty<AudioClip>();
        item.positionOffset = new Vector3(0.02f, 0.03f, -0.05f); item.rotationOffset = Vector3.zero;
        // Lifts the item by the distance from the pivot to the model's bottom, at least 0.02. For
        // example, bounds.min.y of -0.08 gives 0.08, and a bottom above the pivot (min.y 0.01)
        // gives 0.02.
        item.verticalOffset = Mathf.Max(0.02f, -bounds.min.y);
        item.itemIcon = bundle.LoadAsset<Sprite>("assets/decodergenerated/decoder_icon.png");
        // If the icon did not import as a Sprite, it is loaded as a texture and wrapped in a
        // full-size sprite with a centred pivot at 100 pixels per unit. If both loads fail,
        // Initialize throws.
        if (item.itemIcon == null)
        {
            var iconTexture = bundle.LoadAsset<Texture2D>("assets/decodergenerated/decoder_icon.png");
            if (iconTexture != null)
                item.itemIcon = Sprite.Create(iconTexture, new Rect(0.0f, 0.0f, iconTexture.width, iconTexture.height), new Vector2(0.5f, 0.5f), 100.0f);
        }
        if (item.itemIcon == null) throw new InvalidDataException("Decoder inventory icon is missing.");

        Definition = item;
        // The scan node uses the same padded box. Its BoxCollider is listed in propColliders next
        // to the physical collider.
        var scanInfo = SafeScanning.Add(Prefab, bounds.center,
            bounds.size + new Vector3(0.02f, 0.02f, 0.02f), item.itemName, "Single-use safe decoder");
        var prop = Prefab.AddComponent<PhysicsProp>();
        prop.itemProperties = item; prop.grabbable = true; prop.grabbableToEnemies = false; prop.isInFactory = true;
        prop.insertedBattery = new Battery(false, 1.0f); prop.propBody = rb;
        prop.propColliders = new Collider[] { propCollider, scanInfo.GetComponent<BoxCollider>() };
        prop.mainObjectRenderer = art.GetComponentInChildren<MeshRenderer>(true);
        // DontDestroyWithOwner keeps the item alive when its owner leaves, which leaves that
        // cleanup to Tick. With AutoObjectParentSync off, netcode does not mirror reparenting.
        var network = Prefab.GetComponent<NetworkObject>(); network.DontDestroyWithOwner = true; network.AutoObjectParentSync = false;
        Items.RegisterItem(item);
        SafePlugin.Log.LogInfo("Safe decoder registered as a one-handed, battery-free 4 lb utility item with native scanning; only safe drops create it.");
    }

    /// <summary>
    /// Succeeds only when the player's selected slot holds this exact item: an exact PhysicsProp
    /// (no subclass) with Definition, held in hand, not pocketed, grabbable, active and spawned. On
    /// failure id stays ulong.MaxValue.
    /// </summary>
    internal static bool IsHeldDecoder(PlayerControllerB player, out ulong id)
    {
        id = ulong.MaxValue;
        if (player == null || Definition == null || player.currentlyHeldObjectServer == null) return false;
        var held = player.currentlyHeldObjectServer; var network = held.NetworkObject; var slot = player.currentItemSlot;
        if (held.GetType() != typeof(PhysicsProp) || held.itemProperties != Definition || !held.isHeld || held.isPocketed ||
            held.playerHeldBy != player || held.deactivated || !held.grabbable || network == null || !network.IsSpawned ||
            player.ItemSlots == null || slot < 0 || slot >= player.ItemSlots.Length || player.ItemSlots[slot] != held) return false;
        id = network.NetworkObjectId; return true;
    }

    /// <summary>
    /// Server-only. It first rejects an unknown sender, an unknown safe, an unspawned item, an item
    /// from another NetworkManager or an id that is already claimed. It then requires the sender's
    /// player to be alive, inside the factory, owner of the item, within the configured Distance of
    /// the safe and holding that decoder. Any rejection returns false and changes nothing.
    /// </summary>
    internal static bool ValidateAndMount(ulong sender, ulong safeId, ulong itemId)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer || !manager.IsListening || manager.ShutdownInProgress ||
            manager.SpawnManager == null || !manager.ConnectedClients.ContainsKey(sender) ||
            !SafeView.Find(safeId, out var view) ||
            !manager.SpawnManager.SpawnedObjects.TryGetValue(itemId, out var item) ||
            item == null || !item.IsSpawned || item.NetworkManager != manager || claims.ContainsKey(itemId)) return false;
        var player = FindPlayer(sender);
        if (player == null || !player.isPlayerControlled || player.isPlayerDead || !player.isInsideFactory ||
            player.OwnerClientId != sender || item.OwnerClientId != sender ||
            Vector3.Distance(player.transform.position, view.transform.position) > SafePlugin.Settings.Distance.Value ||
            !IsHeldDecoder(player, out var heldId) || heldId != itemId || player.currentlyHeldObjectServer.NetworkObject != item) return false;
        var held = player.currentlyHeldObjectServer;
        // The claim is recorded before the item is altered. The ContainsKey test above keeps Add
        // from throwing on a duplicate.
        claims.Add(itemId, new Claim { Item = item, Manager = manager, Installer = sender });
        // The item is only disabled and hidden here. Despawning is left to Tick after the
        // installer's client has removed it from the inventory.
        held.grabbable = false; held.grabbableToEnemies = false; held.deactivated = true; held.isBeingUsed = false;
        held.EnableItemMeshes(false);
        SafeScanning.Hide(held);
        SafePlugin.Log.LogInfo($"Decoder #{itemId} installed on safe #{safeId} by client {sender}.");
        return true;
    }

    internal static void ObserveMount(SafeSnapshot state)
    {
        // Acts only while the safe is decoding, a decoder id is set and the server time has not
        // passed DecodeDeadline.
        if (state == null || state.Mode != SafeMode.Decoding || state.DecoderObjectId == ulong.MaxValue) return;
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening || manager.ShutdownInProgress || manager.SpawnManager == null ||
            manager.ServerTime.Time > state.DecodeDeadline) return;
        NetworkObject item;
        // On a cache hit the stored object is reused; a different id or a despawned object ends
        // the call.
        if (observedMounts.TryGetValue(state.SafeId, out var cached) && cached.LevelNonce == state.LevelNonce)
        {
            item = cached.Item;
            if (cached.ItemId != state.DecoderObjectId || item == null || !item.IsSpawned) return;
        }
        else
        {
            // On a cache miss the spawn table is searched, and an object is cached only if its
            // prop carries Definition.
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(state.DecoderObjectId, out item) || item == null) return;
            var validationProp = item.GetComponent<PhysicsProp>();
            if (validationProp == null || validationProp.itemProperties != Definition) return;
            observedMounts[state.SafeId] = new ObservedMount { LevelNonce = state.LevelNonce, ItemId = state.DecoderObjectId, Item = item };
        }
        var prop = item.GetComponent<PhysicsProp>();
        if (prop == null || prop.itemProperties != Definition) return;
        // Hiding runs on every qualifying call, so repeated snapshots keep the decoder hidden and
        // ungrabbable.
        prop.grabbable = false; prop.grabbableToEnemies = false; prop.deactivated = true; prop.EnableItemMeshes(false);
        SafeScanning.Hide(prop);
        // Only the installer's client goes on, and only if this exact instance has not already
        // been consumed.
        if (state.DecoderInstallerClientId != manager.LocalClientId ||
            consumedLocally.TryGetValue(state.DecoderObjectId, out var consumed) && consumed == item) return;
        var player = FindPlayer(state.DecoderInstallerClientId);
        if (player == null || !player.IsOwner || player.ItemSlots == null) return;
        for (var slot = 0; slot < player.ItemSlots.Length; slot++)
        {
            if (player.ItemSlots[slot] != prop) continue;
            // If that slot is selected but the hand holds another object, it returns without
            // marking, so a later snapshot tries again.
            if (player.currentItemSlot == slot && player.isHoldingObject && player.currentlyHeldObjectServer != prop) return;
            var before = player.carryWeight;
            player.DestroyItemInSlotAndSync(slot);
            // DecoderWeight.Evaluate compares carryWeight before and after the destroy against the
            // item weight. Its corrected value is applied only when it reports one.
            var weight = DecoderWeight.Evaluate(before, player.carryWeight, Definition.weight);
            if (weight.HasCorrection) player.carryWeight = weight.Weight;
            SafePlugin.Log.LogInfo($"Decoder consumption weight: {weight.Outcome}.");
            StartOfRound.Instance?.SendChangedWeightEvent();
            // Marked only after a successful destroy. If no slot holds the decoder, nothing is
            // marked and later calls search again.
            consumedLocally[state.DecoderObjectId] = item;
            return;
        }
    }

    internal static void Tick()
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer || !manager.IsListening || manager.ShutdownInProgress) return;
        // Iterates over a copy, because removing claims from the dictionary while enumerating it
        // would throw.
        foreach (var entry in new List<KeyValuePair<ulong, Claim>>(claims))
        {
            var claim = entry.Value; var item = claim.Item;
            // A claim made under an earlier NetworkManager is dropped without despawning.
            if (claim.Manager != manager) { claims.Remove(entry.Key); continue; }
            // The item is already gone. The claim is dropped only if SafeNetworking releases it;
            // otherwise it is retried next tick.
            if (item == null || !item.IsSpawned)
            {
                if (SafeNetworking.ReleaseConsumedDecoder(entry.Key))
                    claims.Remove(entry.Key);
                continue;
            }
            var prop = item.GetComponent<GrabbableObject>();
            var disconnected = !manager.ConnectedClients.ContainsKey(claim.Installer);
            // Orphaned means no hand, slot or utility slot of any player still holds the prop. A
            // null prop never counts as orphaned.
            var orphaned = prop != null && !prop.isHeld && !prop.heldByPlayerOnServer && !HasInventoryReference(prop);
            if (!disconnected && !orphaned)
                continue;
            // References left in a departed client's inventory are cleared before despawning.
            if (disconnected) RemoveDisconnectedReferences(prop);
            // If Despawn or the release throws, the claim stays and the next Tick tries again.
            try {
                item.Despawn(true);
                if (SafeNetworking.ReleaseConsumedDecoder(entry.Key))
                    claims.Remove(entry.Key);
            }
            catch (Exception exception) { SafePlugin.Log.LogWarning($"Decoder consumption cleanup deferred: {exception.Message}"); }
        }
    }

    /// <summary>
    /// Server-only. It places an extra decoder beside the safe, or straight in front of it when
    /// testPlacement is true.
    /// </summary>
    internal static void Spawn(Transform safe, bool testPlacement = false)
    {
        var manager = NetworkManager.Singleton;
        var round = RoundManager.Instance;
        if (manager == null || !manager.IsServer || round == null || Prefab == null || safe == null) return;
        GameObject instance = null;
        try
        {
            var offset = testPlacement ? new Vector3(0, 0.5f, 1.25f) : new Vector3(0.72f, 0.5f, 1.05f);
            var position = safe.TransformPoint(offset);
            // Casts 3 units down from 1 unit above the offset point. On a hit the decoder rests
            // 0.5 above the floor; otherwise the offset height is kept.
            if (StartOfRound.Instance != null && Physics.Raycast(position + Vector3.up, Vector3.down, out var hit, 3f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                position.y = hit.point.y + 0.5f;
            instance = UnityEngine.Object.Instantiate(Prefab, position, Quaternion.identity, round.spawnedScrapContainer);
            var prop = instance.GetComponent<PhysicsProp>();
            prop.isInFactory = true; prop.isInElevator = prop.isInShipRoom = false; prop.fallTime = 0f;
            instance.SetActive(true);
            var network = instance.GetComponent<NetworkObject>();
            network.Spawn(destroyWithScene: false);
            SafePlugin.Log.LogInfo($"Extra safe decoder #{network.NetworkObjectId} spawned independently of the gold reward batch.");
        }
        catch (Exception exception)
        {
            // Only an instance that never became spawned is destroyed here; a spawned one is left
            // to netcode.
            if (instance != null)
            {
                var instanceNetwork = instance.GetComponent<NetworkObject>();
                if (instanceNetwork == null || !instanceNetwork.IsSpawned)
                    UnityEngine.Object.Destroy(instance);
            }
            SafePlugin.Log.LogError($"Extra safe decoder spawn failed: {exception}");
        }
    }

    internal static GameObject CreateMountedArt(Transform hinge)
    {
        if (mountedArt == null || hinge == null) return null;
        var art = UnityEngine.Object.Instantiate(mountedArt, hinge); art.name = "MountedDecoder";
        // Offsets the art by the hinge's own local position. With no hinge rotation or scale, a
        // hinge at (0.3, 0, 0) puts the art at (-0.3, 0, 0), back at the hinge parent's origin.
        art.transform.localPosition = -hinge.localPosition; art.transform.localRotation = Quaternion.identity; art.transform.localScale = Vector3.one;
        ApplyMaterial(art);
        // Colliders are disabled so the mounted art has no physical presence.
        foreach (var collider in art.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        return art;
    }

    /// <summary>
    /// Leaves Prefab, Definition and the bundle untouched, so the item stays registered across
    /// worlds.
    /// </summary>
    internal static void ClearWorld() { claims.Clear(); consumedLocally.Clear(); observedMounts.Clear(); }

    internal static void Shutdown()
    {
        ClearWorld();
        if (bundle != null) bundle.Unload(false);
        bundle = null;
    }

    /// <summary>
    /// Checks the local player first without the isPlayerControlled test, then every player with
    /// it. Both actualClientId and OwnerClientId must equal client.
    /// </summary>
    private static PlayerControllerB FindPlayer(ulong client)
    {
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (local != null && local.actualClientId == client && local.OwnerClientId == client) return local;
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players != null) foreach (var player in players)
            if (player != null && player.isPlayerControlled && player.actualClientId == client && player.OwnerClientId == client) return player;
        return null;
    }

    /// <summary>
    /// True if any player has the prop in hand, in ItemOnlySlot or in any item slot.
    /// </summary>
    private static bool HasInventoryReference(GrabbableObject prop)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null) return false;
        foreach (var player in players)
        {
            if (player == null) continue;
            if (player.currentlyHeldObjectServer == prop || player.ItemOnlySlot == prop) return true;
            if (player.ItemSlots != null) foreach (var held in player.ItemSlots) if (held == prop) return true;
        }
        return false;
    }

    /// <summary>
    /// Clears every slot, ItemOnlySlot and hand reference to the prop.
    /// </summary>
    private static void RemoveDisconnectedReferences(GrabbableObject prop)
    {
        if (prop == null) return;
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null) return;
        foreach (var player in players)
        {
            if (player == null) continue;
            var removed = false;
            if (player.ItemSlots != null) for (var index = 0; index < player.ItemSlots.Length; index++)
            {
                if (player.ItemSlots[index] != prop) continue;
                player.ItemSlots[index] = null; removed = true;
            }
            if (player.ItemOnlySlot == prop) { player.ItemOnlySlot = null; removed = true; }
            if (player.currentlyHeldObjectServer == prop)
            {
                player.currentlyHeldObjectServer = null;
                player.isHoldingObject = player.twoHanded = player.twoHandedAnimation = player.activatingItem = false;
            }
            // Only slot or utility-slot removals adjust weight. The amount taken off is
            // Definition.weight minus 1, floored at 0, and the result is clamped to
            // DecoderWeight's range; clearing only the hand leaves weight unchanged.
            if (removed) player.carryWeight = Mathf.Clamp(player.carryWeight - Mathf.Max(0.0f, Definition.weight - 1.0f), DecoderWeight.MinimumWeight, DecoderWeight.MaximumWeight);
        }
    }

    private static Material BuildMaterial()
    {
        // If Shader.Find fails, any loaded material that already uses HDRP/Lit provides the
        // shader. Without it, Initialize throws.
        var shader = Shader.Find("HDRP/Lit");
        if (shader == null)
        {
            foreach (var candidate in Resources.FindObjectsOfTypeAll<Material>())
                if (candidate != null && candidate.shader != null && candidate.shader.name == "HDRP/Lit")
                {
                    shader = candidate.shader;
                    break;
                }
        }
        if (shader == null) throw new InvalidOperationException("Game HDRP/Lit shader was not found for the decoder.");
        var created = new Material(shader) { name = "IndustrialGoldSafe.Decoder.HDRP" };
        var basecolor = bundle.LoadAsset<Texture2D>("assets/decodersource/decoder_basecolor_512.png");
        var mask = bundle.LoadAsset<Texture2D>("assets/decodergenerated/decoder_maskmap_512.png");
        if (basecolor == null || mask == null) throw new InvalidDataException("Decoder base-color or HDRP mask texture is missing.");
        created.SetTexture("_BaseColorMap", basecolor); created.SetTexture("_MaskMap", mask);
        created.SetColor("_BaseColor", Color.white);
        created.SetFloat("_Metallic", 1.0f); created.SetFloat("_Smoothness", 1.0f);
        created.SetFloat("_SmoothnessRemapMin", 0.0f); created.SetFloat("_SmoothnessRemapMax", 1.0f);
        created.SetFloat("_SurfaceType", 0); created.SetFloat("_MaterialID", 1);
        created.SetFloat("_NormalMapSpace", 0);
        // ValidateMaterial has HDRP rebuild keywords and passes from the properties just set. A
        // false result is fatal.
        if (!HDMaterial.ValidateMaterial(created)) throw new InvalidOperationException("HDRP could not validate the decoder material.");
        return created;
    }

    private static void ApplyMaterial(GameObject model)
    {
        // Includes inactive renderers, so hidden parts of the art get the same material and
        // lighting settings.
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            renderer.sharedMaterial = material; renderer.renderingLayerMask = 1;
            renderer.shadowCastingMode = ShadowCastingMode.On; renderer.receiveShadows = true;
            renderer.lightProbeUsage = LightProbeUsage.BlendProbes; renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        }
    }

    /// <summary>
    /// Transforms all eight corners of each mesh's local bounds into root space and encloses them.
    /// Bit 0 of corner picks x, bit 1 y and bit 2 z, so corner 5 (binary 101) is (+x, −y, +z). With
    /// no meshes the result is a 0.01 cube at the origin.
    /// </summary>
    private static Bounds ModelBounds(GameObject model, Transform root)
    {
        var bounds = new Bounds(Vector3.zero, Vector3.one * 0.01f); var initialized = false;
        foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null) continue;
            var local = filter.sharedMesh.bounds;
            for (var corner = 0; corner < 8; corner++)
            {
                var point = local.center + Vector3.Scale(local.extents, new Vector3(
                    (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                point = root.InverseTransformPoint(filter.transform.TransformPoint(point));
                if (!initialized) { bounds = new Bounds(point, Vector3.zero); initialized = true; }
                else bounds.Encapsulate(point);
            }
        }
        return bounds;
    }

    /// <summary>
    /// Manager is kept so Tick can tell a claim from an earlier network session.
    /// </summary>
    private sealed class Claim { internal NetworkObject Item; internal NetworkManager Manager; internal ulong Installer; }
    /// <summary>
    /// Pairs a safe's cached decoder with the level nonce and id it was resolved for.
    /// </summary>
    private sealed class ObservedMount
    {
        internal ulong LevelNonce;
        internal ulong ItemId;
        internal NetworkObject Item;
    }
}
