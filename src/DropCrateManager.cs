/*
 * Periodically gathers loose item drops near the local player and moves them into crate
 * containers, so fewer drops lie on the ground. A Harmony postfix on ItemDrop.OnPlayerDrop
 * timestamps each player drop, and scans skip those drops until the configured grace period has
 * passed. Each scan filters the game's live drop list, then sweeps candidates into existing active
 * crates within the cluster radius. It then groups what is left around seed drops and spawns a new
 * crate for each group that reaches the threshold. Stored drops are destroyed through the network
 * scene, and each container is saved through a reflected Save call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace DropCrate
{
    public class DropCrateManager : MonoBehaviour
    {
        /// <summary>
        /// Maps each ItemDrop instance to the Time.time when a player dropped it.
        /// IsUnderGracePeriod removes entries once they expire, and CleanupStaleDrops removes
        /// entries whose object was destroyed or that are older than 60 seconds.
        /// </summary>
        private static readonly Dictionary<ItemDrop, float> s_playerDropTimes = new Dictionary<ItemDrop, float>();
        /// <summary>
        /// Looks up Container's instance Save method, public or not, by reflection. If the lookup
        /// finds nothing, this is null and SaveContainer does nothing.
        /// </summary>
        private static readonly MethodInfo s_containerSave = typeof(Container).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        /// <summary>
        /// Gives access to ItemDrop's static s_instances list, so each scan reads the game's
        /// registry of live drops instead of searching the scene.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<ItemDrop>> s_instancesRef = AccessTools.StaticFieldRefAccess<List<ItemDrop>>(AccessTools.Field(typeof(ItemDrop), "s_instances"));

        /// <summary>
        /// Starts at 0, so the first periodic scan runs as soon as Time.time reaches the scan
        /// interval.
        /// </summary>
        private float m_lastScanTime;

        /// <summary>
        /// Dropping the same instance again overwrites its timestamp, which restarts its grace
        /// period.
        /// </summary>
        public static void RegisterPlayerDrop(ItemDrop drop)
        {
            if (drop != null)
            {
                s_playerDropTimes[drop] = Time.time;
            }
        }

        /// <summary>
        /// Has a side effect: an expired entry is removed here, so it is cleaned up lazily. For
        /// example, with a drop at 100 s and a grace period of 10 s, this returns true until just
        /// before 110 s and false from 110 s on.
        /// </summary>
        public static bool IsUnderGracePeriod(ItemDrop drop)
        {
            if (drop == null)
            {
                return false;
            }

            if (s_playerDropTimes.TryGetValue(drop, out float dropTime))
            {
                if (Time.time - dropTime < DropCrateConfig.PlayerDropGracePeriodSeconds.Value)
                {
                    return true;
                }
                else
                {
                    s_playerDropTimes.Remove(drop);
                }
            }

            return false;
        }

        private void Update()
        {
            if (!DropCrateConfig.Enabled.Value)
            {
                return;
            }

            if (Player.m_localPlayer == null || ZNetScene.instance == null)
            {
                return;
            }

            // For example, with an interval of 5 and a last scan at 10, a frame at 14.9 skips and
            // a frame at 15 scans.
            if (Time.time - m_lastScanTime >= DropCrateConfig.ScanIntervalSeconds.Value)
            {
                m_lastScanTime = Time.time;
                ScanAndConsolidate();
            }
        }

        /// <summary>
        /// The console command passes overrideThreshold. A null value uses the configured
        /// threshold, and any value below 1 is raised to 1.
        /// </summary>
        public static void ScanAndConsolidate(int? overrideThreshold = null)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null)
            {
                return;
            }

            Vector3 playerPos = player.transform.position;
            float scanRadius = DropCrateConfig.ScanRadius.Value;
            // Distances are compared as squares, which avoids a square root for each drop.
            float radSqr = scanRadius * scanRadius;

            CleanupStaleDrops();

            List<ItemDrop> candidateDrops = new List<ItemDrop>();
            List<ItemDrop> instances = s_instancesRef?.Invoke();
            if (instances != null)
            {
                for (int i = 0; i < instances.Count; i++)
                {
                    ItemDrop drop = instances[i];
                    if (drop == null || !drop.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    // Ignore items held under a character
                    if (drop.transform.parent != null && drop.GetComponentInParent<Character>() != null)
                    {
                        continue;
                    }

                    if (IsUnderGracePeriod(drop))
                    {
                        continue;
                    }

                    Vector3 pos = drop.transform.position;
                    // For example, with a radius of 20, radSqr is 400, and a drop 21 units away
                    // (441) is skipped.
                    if ((pos - playerPos).sqrMagnitude > radSqr)
                    {
                        continue;
                    }

                    if (DropCrateConfig.RespectWards.Value && IsProtectedByActiveWard(pos))
                    {
                        continue;
                    }

                    ItemDrop.ItemData item = drop.m_itemData;
                    if (item == null || item.m_stack <= 0)
                    {
                        continue;
                    }

                    candidateDrops.Add(drop);
                }
            }

            // If nothing qualifies, the scan ends before any crate is touched.
            if (candidateDrops.Count == 0)
            {
                return;
            }

            // 1. Sweep into existing Drop Crates within ClusterRadius
            if (DropCrateConfig.SweepIntoExistingCrates.Value && DropCrateController.s_activeCrates.Count > 0)
            {
                float clusterRadiusSweep = DropCrateConfig.ClusterRadius.Value;

                // Each crate takes the candidates within range that it can store. A drop stored in
                // one crate leaves the list, so later crates never see it.
                for (int c = DropCrateController.s_activeCrates.Count - 1; c >= 0; c--)
                {
                    DropCrateController crateCtrl = DropCrateController.s_activeCrates[c];
                    if (crateCtrl == null || crateCtrl.Container == null)
                    {
                        continue;
                    }

                    Inventory cInv = crateCtrl.Container.GetInventory();
                    if (cInv == null)
                    {
                        continue;
                    }

                    Vector3 cratePos = crateCtrl.transform.position;
                    int swept = 0;

                    // The loop runs backwards so that RemoveAt(i) does not shift entries that have
                    // not been visited yet.
                    for (int i = candidateDrops.Count - 1; i >= 0; i--)
                    {
                        ItemDrop drop = candidateDrops[i];
                        if (drop == null)
                        {
                            candidateDrops.RemoveAt(i);
                            continue;
                        }

                        float distToCrate = Vector3.Distance(drop.transform.position, cratePos);
                        if (distToCrate <= clusterRadiusSweep)
                        {
                            // A partial store also returns true and removes the drop from the
                            // list. Its remainder stays on the ground and is not offered to other
                            // crates or clusters in this scan.
                            if (TryAddItemToInventory(cInv, drop))
                            {
                                swept++;
                                candidateDrops.RemoveAt(i);
                            }
                        }
                    }

                    // The crate is saved, renamed and given feedback only if something actually
                    // moved into it.
                    if (swept > 0)
                    {
                        SaveContainer(crateCtrl.Container);
                        crateCtrl.UpdatePinAndName();

                        PlaySweepFeedback(cratePos);
                    }
                }
            }

            // 2. Cluster remaining candidates to spawn new crates
            int threshold = overrideThreshold.HasValue ? Mathf.Max(1, overrideThreshold.Value) : DropCrateConfig.ClusterItemThreshold.Value;
            if (candidateDrops.Count < threshold)
            {
                return;
            }

            float clusterRadius = DropCrateConfig.ClusterRadius.Value;
            // The loop stops once too few unassigned drops remain to form a cluster.
            HashSet<ItemDrop> unassigned = new HashSet<ItemDrop>(candidateDrops);

            while (unassigned.Count >= threshold)
            {
                // The seed is whichever element the HashSet enumerates first, so the order of
                // seeds is not defined.
                IEnumerator<ItemDrop> enumerator = unassigned.GetEnumerator();
                if (!enumerator.MoveNext())
                {
                    break;
                }

                ItemDrop seed = enumerator.Current;

                // The seed is removed before the neighbour search so it is not counted as its own
                // neighbour.
                unassigned.Remove(seed);

                List<ItemDrop> cluster = new List<ItemDrop> { seed };
                Vector3 seedPos = seed.transform.position;

                // Collect all items within cluster radius of the seed
                List<ItemDrop> neighbors = new List<ItemDrop>();
                foreach (ItemDrop other in unassigned)
                {
                    if (other != null && Vector3.Distance(other.transform.position, seedPos) <= clusterRadius)
                    {
                        neighbors.Add(other);
                    }
                }

                foreach (ItemDrop neighbor in neighbors)
                {
                    cluster.Add(neighbor);
                    unassigned.Remove(neighbor);
                }

                // With a threshold of 3 and a radius of 2, a seed at 0 with drops at 1.5 and 3.5
                // forms a cluster of 2, so no crate is made. Both drops have still left
                // unassigned, so they are not reconsidered in this scan.
                if (cluster.Count >= threshold)
                {
                    ConsolidateClusterIntoNewCrate(cluster);
                }
            }
        }

        /// <summary>
        /// Spawns one crate at the cluster's centroid and moves every drop it can into the crate's
        /// inventory. Drops that do not fit stay on the ground.
        /// </summary>
        private static void ConsolidateClusterIntoNewCrate(List<ItemDrop> cluster)
        {
            if (cluster == null || cluster.Count == 0)
            {
                return;
            }

            // Compute centroid
            Vector3 centroid = Vector3.zero;
            int validCount = 0;
            for (int i = 0; i < cluster.Count; i++)
            {
                if (cluster[i] != null)
                {
                    centroid += cluster[i].transform.position;
                    validCount++;
                }
            }

            if (validCount == 0)
            {
                return;
            }

            // For example, drops at (0,0,0), (2,0,0) and (4,0,2) give a centroid of (2,0,0.667).
            centroid /= validCount;

            // Ground conform centroid position
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(centroid, out float groundY))
            {
                // The crate is raised only when it would sit below ground. For example, ground at
                // 10 and a centroid at 9.5 give 10.15, while a centroid at 12 stays at 12.
                centroid.y = Mathf.Max(groundY + 0.15f, centroid.y);
            }

            // Instantiate ELVOTIA_DropCrate prefab
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(DropCratePrefabs.DropCratePrefabName) : null;
            if (prefab == null)
            {
                DropCratePlugin.Log.LogError($"DropCrate: Prefab {DropCratePrefabs.DropCratePrefabName} not found!");
                return;
            }

            GameObject crateObj = UnityEngine.Object.Instantiate(prefab, centroid, Quaternion.identity);
            Container container = crateObj.GetComponent<Container>();
            DropCrateController controller = crateObj.GetComponent<DropCrateController>();

            // If the clone has no container or inventory, the spawned crate object remains and the
            // drops are left untouched.
            if (container != null && container.GetInventory() != null)
            {
                Inventory inv = container.GetInventory();
                int moved = 0;

                for (int i = 0; i < cluster.Count; i++)
                {
                    ItemDrop drop = cluster[i];
                    if (drop == null)
                    {
                        continue;
                    }

                    // moved counts both full and partial stores.
                    if (TryAddItemToInventory(inv, drop))
                    {
                        moved++;
                    }
                }

                // Save immediately to persist the consolidated inventory
                SaveContainer(container);

                // Update pin marker and name
                if (controller != null)
                {
                    controller.UpdatePinAndName();
                }

                // Visual & Audio feedback
                PlaySweepFeedback(centroid);

                DropCratePlugin.Log.LogInfo($"DropCrate: Swept {moved} items into new Drop Crate at {centroid}.");
            }
        }

        /// <summary>
        /// Returns true on a full store, after which the drop is destroyed, and on a partial store,
        /// where the drop keeps the remainder. Returns false on invalid input or when nothing fit.
        /// </summary>
        public static bool TryAddItemToInventory(Inventory inv, ItemDrop drop)
        {
            if (inv == null || drop == null || drop.m_itemData == null || drop.m_itemData.m_stack <= 0)
            {
                return false;
            }

            ItemDrop.ItemData item = drop.m_itemData;

            // Ensure drop prefab is assigned so it can be stored properly
            EnsureDropPrefab(item);

            // A partial store is detected by the item's stack dropping below this value after a
            // failed AddItem.
            int originalStack = item.m_stack;
            bool added = inv.AddItem(item);

            if (added)
            {
                DestroyItemDrop(drop);
                return true;
            }
            else
            {
                // Check if partial stack was added (inventory had partial space)
                if (item.m_stack < originalStack && item.m_stack > 0)
                {
                    // Writes the remainder into the network state, so other clients see the
                    // reduced stack.
                    var nview = drop.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid())
                    {
                        nview.GetZDO().Set(ZDOVars.s_stack, item.m_stack);
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Destroys a networked drop through ZNetScene and any other drop with a plain Unity
        /// Destroy.
        /// </summary>
        private static void DestroyItemDrop(ItemDrop drop)
        {
            if (drop == null)
            {
                return;
            }

            ZNetView nview = drop.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && ZNetScene.instance != null)
            {
                // Ownership is claimed first so the local client owns the object when the
                // networked destroy runs.
                if (!nview.IsOwner())
                {
                    nview.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(drop.gameObject);
            }
            else
            {
                UnityEngine.Object.Destroy(drop.gameObject);
            }
        }

        /// <summary>
        /// Does nothing if the item already has a drop prefab. Otherwise it searches
        /// ObjectDB.m_items in order and assigns the first prefab whose shared m_name matches the
        /// item's.
        /// </summary>
        public static void EnsureDropPrefab(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab != null || ObjectDB.instance == null)
            {
                return;
            }

            // Attempt to resolve drop prefab from ObjectDB matching shared name
            if (item.m_shared != null)
            {
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    if (go == null)
                    {
                        continue;
                    }

                    ItemDrop id = go.GetComponent<ItemDrop>();
                    if (id != null && id.m_itemData?.m_shared != null && id.m_itemData.m_shared.m_name == item.m_shared.m_name)
                    {
                        item.m_dropPrefab = go;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Any exception thrown by the reflected Save is swallowed, so a failed save leaves the
        /// crate unsaved without stopping the scan.
        /// </summary>
        public static void SaveContainer(Container c)
        {
            if (c == null)
            {
                return;
            }

            try
            {
                s_containerSave?.Invoke(c, null);
            }
            catch
            {
                // Fallback gracefully
            }
        }

        /// <summary>
        /// The 32-unit sphere only finds wards with a collider near the point. Protection then
        /// needs the ward's ZDO enabled flag to be true and the point to lie within the ward's own
        /// m_radius. A ward with several colliders may be checked more than once.
        /// </summary>
        public static bool IsProtectedByActiveWard(Vector3 point)
        {
            Collider[] hitColliders = Physics.OverlapSphere(point, 32f);
            for (int i = 0; i < hitColliders.Length; i++)
            {
                if (hitColliders[i] == null)
                {
                    continue;
                }

                PrivateArea area = hitColliders[i].GetComponentInParent<PrivateArea>();
                if (area == null)
                {
                    continue;
                }

                var areaNview = area.GetComponent<ZNetView>();
                if (areaNview != null && areaNview.IsValid())
                {
                    bool isEnabled = areaNview.GetZDO().GetBool(ZDOVars.s_enabled, false);
                    if (isEnabled)
                    {
                        float dist = Vector3.Distance(point, area.transform.position);
                        if (dist <= area.m_radius)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Uses a fixed 60-second cutoff, independent of the configured grace period. Keys are
        /// collected first because the dictionary cannot be modified while it is enumerated.
        /// </summary>
        private static void CleanupStaleDrops()
        {
            if (s_playerDropTimes.Count == 0)
            {
                return;
            }

            float time = Time.time;
            List<ItemDrop> toRemove = null;

            foreach (var kvp in s_playerDropTimes)
            {
                // With Unity's overloaded ==, a destroyed ItemDrop compares equal to null, so
                // entries for drops that no longer exist are removed too.
                if (kvp.Key == null || time - kvp.Value > 60f)
                {
                    if (toRemove == null)
                    {
                        toRemove = new List<ItemDrop>();
                    }
                    toRemove.Add(kvp.Key);
                }
            }

            if (toRemove != null)
            {
                for (int i = 0; i < toRemove.Count; i++)
                {
                    s_playerDropTimes.Remove(toRemove[i]);
                }
            }
        }

        /// <summary>
        /// For visuals and for sound, spawns the first of two named prefabs that exists, 0.4 units
        /// above the given position. Each is gated by its own config flag, and exceptions are
        /// swallowed.
        /// </summary>
        private static void PlaySweepFeedback(Vector3 pos)
        {
            // Visual feedback via standard GameObject instantiation
            try
            {
                if (DropCrateConfig.PlayVfxOnSweep.Value && ZNetScene.instance != null)
                {
                    GameObject vfxPrefab = ZNetScene.instance.GetPrefab("vfx_ItemDrop") ?? ZNetScene.instance.GetPrefab("vfx_loot_spawn");
                    if (vfxPrefab != null)
                    {
                        UnityEngine.Object.Instantiate(vfxPrefab, pos + Vector3.up * 0.4f, Quaternion.identity);
                    }
                }

                if (DropCrateConfig.PlaySoundOnSweep.Value && ZNetScene.instance != null)
                {
                    GameObject sfxPrefab = ZNetScene.instance.GetPrefab("sfx_chest_open") ?? ZNetScene.instance.GetPrefab("sfx_build_hammer_wood");
                    if (sfxPrefab != null)
                    {
                        UnityEngine.Object.Instantiate(sfxPrefab, pos + Vector3.up * 0.4f, Quaternion.identity);
                    }
                }
            }
            catch
            {
                // Fallback gracefully
            }
        }
    }

    /// <summary>
    /// Marks every player-dropped item so scans skip it during the grace period.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "OnPlayerDrop")]
    internal static class ItemDropOnPlayerDropPatch
    {
        private static void Postfix(ItemDrop __instance)
        {
            if (__instance != null)
            {
                DropCrateManager.RegisterPlayerDrop(__instance);
            }
        }
    }
}
