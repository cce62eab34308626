/*
 * Builds the crate prefab by cloning the wooden chest once vanilla prefabs are available, and adds
 * the crate's localisation tokens. Init only subscribes to the event, so RegisterPrefabs runs
 * later and a flag keeps it to a single attempt. The clone is renamed, resized from config, made
 * unremovable and heavily reinforced. It also gets a DropCrateController before being added to
 * PrefabManager, and ScanAndConsolidate instantiates it by this name.
 */
using System;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DropCrate
{
    public static class DropCratePrefabs
    {
        public const string DropCratePrefabName = "ELVOTIA_DropCrate";
        private static bool s_registered = false;

        public static void Init()
        {
            // Register to Jotunn's PrefabManager hook for vanilla prefabs
            // This ensures vanilla prefabs are loaded and available
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;

            // Add localization tokens
            LocalizationManager.Instance.AddToken("elvotia_dropcrate_name", "Drop Crate", false);
            LocalizationManager.Instance.AddToken("elvotia_dropcrate_desc", "Temporary salvage crate consolidating loose items to reduce world lag.", false);
        }

        private static void RegisterPrefabs()
        {
            if (s_registered)
            {
                return;
            }
            // The flag is set before the try block, so a failed registration is not retried when
            // the event fires again.
            s_registered = true;

            try
            {
                // Clone from vanilla wooden chest
                GameObject chestPrefab = PrefabManager.Instance.GetPrefab("piece_chest_wood");
                if (chestPrefab == null)
                {
                    DropCratePlugin.Log.LogError("DropCrate: Could not find piece_chest_wood source prefab!");
                    return;
                }

                GameObject cratePrefab = PrefabManager.Instance.CreateClonedPrefab(DropCratePrefabName, chestPrefab);
                cratePrefab.name = DropCratePrefabName;

                // Configure Piece component
                Piece piece = cratePrefab.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_name = "$elvotia_dropcrate_name";
                    piece.m_description = "$elvotia_dropcrate_desc";
                    // m_canBeRemoved is false, so players cannot deconstruct the crate as a build
                    // piece.
                    piece.m_canBeRemoved = false;
                }

                // Configure Container component
                Container container = cratePrefab.GetComponent<Container>();
                if (container != null)
                {
                    container.m_name = "Drop Crate";
                    // The config size is read once, here. Changing it later does not affect this
                    // registered prefab.
                    container.m_width = DropCrateConfig.CrateWidth.Value;
                    container.m_height = DropCrateConfig.CrateHeight.Value;
                    container.m_checkGuardStone = false;
                    // Because auto-destroy is off, a crate that is emptied stays in the world.
                    container.m_autoDestroyEmpty = false;
                }

                // Configure WearNTear component for durability & ash resilience
                WearNTear wearNTear = cratePrefab.GetComponent<WearNTear>();
                if (wearNTear != null)
                {
                    wearNTear.m_noSupportWear = false;
                    wearNTear.m_noRoofWear = false;
                    wearNTear.m_burnable = false;
                    wearNTear.m_ashDamageImmune = true;
                    // With no roof or support wear exemptions, immunity to burning and ash damage,
                    // and 100000 health, the crate is hard to destroy by damage.
                    wearNTear.m_health = 100000f; // Extremely high durability
                }

                // Add DropCrateController
                cratePrefab.AddComponent<DropCrateController>();

                // Register prefab with Jotunn
                PrefabManager.Instance.AddPrefab(cratePrefab);

                DropCratePlugin.Log.LogInfo("DropCrate: Successfully registered ELVOTIA_DropCrate prefab.");
            }
            catch (Exception ex)
            {
                DropCratePlugin.Log.LogError($"DropCrate: Failed to register ELVOTIA_DropCrate prefab: {ex}");
            }
        }
    }
}
