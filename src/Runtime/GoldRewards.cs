/*
 * Spawns the gold scrap reward on the server when a safe opens, and later finds those items again
 * by network id. Spawn builds a pool of eligible gold items and places the plan's count of them in
 * a three-wide grid in front of the safe. It rolls each item's value, network-spawns it and
 * records it through SafeNetworking. ReadCurrentValue and ApplyValue look an item up again by its
 * network object id, and AddStatistics shifts the level's scrap total by a signed delta.
 */
using Unity.Collections;
using Unity.Netcode;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using IndustrialGoldSafe.Core;
using HarmonyX = HarmonyLib.Harmony;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IndustrialGoldSafe.Runtime
{
    internal static class GoldRewards
    {
        /// <summary>
        /// Returns null when there is no network manager, the id is not currently spawned, or the
        /// object has no GrabbableObject. Otherwise it returns the item's live scrap value.
        /// </summary>
        internal static int? ReadCurrentValue(ulong id)
        {
            NetworkManager manager=NetworkManager.Singleton;
            NetworkObject networkObject;
            if (manager!=null&&manager.SpawnManager!=null&&manager.SpawnManager.SpawnedObjects.TryGetValue(id,out networkObject)&&networkObject!=null)
            {
                GrabbableObject item=networkObject.GetComponent<GrabbableObject>();
                if (item!=null)
                    return item.scrapValue;
            }
            return null;
        }

        /// <summary>
        /// Uses the same lookup as ReadCurrentValue; a missing object or component is ignored
        /// silently instead of reported.
        /// </summary>
        internal static void ApplyValue(ulong id,int value)
        {
            NetworkManager manager=NetworkManager.Singleton;
            NetworkObject networkObject;
            if (manager!=null&&manager.SpawnManager!=null&&manager.SpawnManager.SpawnedObjects.TryGetValue(id,out networkObject)&&networkObject!=null)
            {
                GrabbableObject item=networkObject.GetComponent<GrabbableObject>();
                if (item!=null)
                    item.SetScrapValue(value);
            }
        }

        /// <summary>
        /// The delta may be negative, so value added earlier for a reward can be taken back.
        /// </summary>
        internal static void AddStatistics(int delta)
        {
            if (RoundManager.Instance!=null)
                RoundManager.Instance.totalScrapValueInLevel+=delta;
        }

        internal static void Spawn(Transform safe,SafeSettings settings,SafeRewardPlan plan)
        {
            NetworkManager manager=NetworkManager.Singleton;
            RoundManager round=RoundManager.Instance;
            // Only the server spawns rewards. Clients, and calls made outside a round, return
            // quietly before the plan is even checked.
            if (manager==null||!manager.IsServer||round==null)
                return;
            if (plan==null)
                throw new ArgumentNullException(nameof(plan));

            // ExcludedGold is a comma-separated list; each entry is trimmed and compared
            // case-insensitively with an item's folderName.
            HashSet<string> exclude=new HashSet<string>(
                (settings.ExcludedGold.Value??"").Split(',').Select(s=>s.Trim()),
                StringComparer.OrdinalIgnoreCase);
            // An eligible item is non-store scrap that has an item definition and a spawn prefab,
            // and whose folder name is not excluded.
            ItemData[] pool=(GoldScrapPlugin.allGoldGrabbableObjects??new ItemData[0])
                .Where(i=>i!=null&&i.isScrap&&!i.isStoreItem&&i.itemProperties!=null
                    &&i.itemProperties.spawnPrefab!=null&&!exclude.Contains(i.folderName))
                .ToArray();
            if (pool.Length==0)
            {
                SafePlugin.Log.LogError("Safe opened but gold reward pool is empty. Check ExcludedGoldIDs and GoldScrapLite.");
                return;
            }

            // Item choice and value rolls all draw, in loop order, from the one generator the plan
            // supplies.
            System.Random random=plan.CreateRewardRandom();
            int count=plan.Count,spawned=0;
            float total=0f;
            for (int index=0;index<count;index++)
            {
                GameObject instance=null;
                try
                {
                    ItemData data=pool[random.Next(pool.Length)];
                    Item item=data.itemProperties;
                    // Rewards sit in rows of three, 0.5 m apart, starting 1.2 m in front of the
                    // safe in its local space. For example, index 4 gives column 4%3-1=0 and row
                    // 4/3=1, so the offset is (0, 0.5, 1.7).
                    Vector3 localOffset=new Vector3((index%3-1)*0.5f,0.5f,1.2f+(index/3)*0.5f);
                    Vector3 worldPosition=safe.TransformPoint(localOffset);
                    RaycastHit hit;
                    // Casts 3 m down from 1 m above the slot and lifts the item to 0.5 m above
                    // whatever floor is hit. With no hit, the unadjusted height is kept.
                    if (Physics.Raycast(worldPosition+Vector3.up,Vector3.down,out hit,3f,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))
                        worldPosition.y=hit.point.y+0.5f;

                    instance=UnityEngine.Object.Instantiate(item.spawnPrefab,worldPosition,
                        Quaternion.Euler(item.restingRotation),round.spawnedScrapContainer);
                    GrabbableObject grabbable=instance.GetComponent<GrabbableObject>();
                    NetworkObject network=instance.GetComponent<NetworkObject>();
                    if (grabbable==null||network==null)
                        throw new InvalidOperationException("Gold prefab lacks GrabbableObject / NetworkObject: "+data.folderName);
                    // Marks the item as lying inside the facility, not in the ship or elevator.
                    grabbable.isInFactory=true;
                    grabbable.isInShipRoom=false;
                    grabbable.isInElevator=false;
                    grabbable.fallTime=0f;

                    // Orders the item's range so low never exceeds high and neither is negative.
                    // Random.Next excludes its upper bound, so min 30 and max 80 give a base of 30
                    // to 79. A base of 50, a level multiplier of 0.4 and a setting of 1.5 yield
                    // 30, clamped to 0..int.MaxValue before truncation.
                    int low=Math.Max(0,Math.Min(item.minValue,item.maxValue));
                    int high=Math.Max(low,Math.Max(item.minValue,item.maxValue));
                    double baseValue=high==low?low:random.Next(low,high);
                    int value=(int)Math.Min(int.MaxValue,Math.Max(0,
                        baseValue*round.scrapValueMultiplier*settings.ValueMultiplier.Value));
                    // The value is set before Spawn so it is in place when the object reaches
                    // clients. Both records need the id, which exists only after Spawn.
                    grabbable.SetScrapValue(value);
                    network.Spawn(false);
                    SafeNetworking.RecordReward(network.NetworkObjectId,value);
                    SafeNetworking.RecordStatisticsAdded(network.NetworkObjectId,value);
                    spawned++;
                    total+=value;
                    SafePlugin.Log.LogInfo("Safe reward #"+network.NetworkObjectId+": "+data.folderName+", $"+value+".");
                }
                catch (Exception exception)
                {
                    // An instance that is already network-spawned is left alone; only an unspawned
                    // one is destroyed. The loop then continues with the next reward.
                    if (instance!=null)
                    {
                        NetworkObject network=instance.GetComponent<NetworkObject>();
                        if (network==null||!network.IsSpawned) UnityEngine.Object.Destroy(instance);
                    }
                    SafePlugin.Log.LogError("Safe reward "+(index+1)+"/"+count+" failed: "+exception);
                }
            }
            SafePlugin.Log.LogInfo("Safe rewards delivered: "+spawned+"/"+count+", pool "+pool.Length+", total $"+total+".");
        }
    }
}
