/*
 * Serves as the BepInEx plugin entry point. Awake sets the static instance and log, initialises
 * config and prefab registration, applies every Harmony patch in the assembly, attaches
 * DropCrateManager to the plugin's GameObject so its Update runs, and adds the dropcrate_sweep
 * console command. A postfix on Minimap.Start registers the crate's map pin sprite, and
 * DropCratePinType holds the pin type to use. OnDestroy removes this plugin's patches.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DropCrate
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class DropCratePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.elvotia.dropcrate";
        public const string PluginName = "DropCrate";
        public const string PluginVersion = "1.0.0";

        public static DropCratePlugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Stays Icon3 until a custom sprite is registered, and is set back to Icon3 if
        /// registration throws.
        /// </summary>
        public static Minimap.PinType DropCratePinType { get; set; } = Minimap.PinType.Icon3;

        private static bool s_pinRegistered = false;
        private Harmony m_harmony;

        /// <summary>
        /// The folder containing this assembly, where icon.png is looked up.
        /// </summary>
        public static string PluginPath => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static string PluginFile(string fileName) => string.IsNullOrEmpty(fileName) ? string.Empty : Path.Combine(PluginPath, fileName);

        private void Awake()
        {
            Instance = this;
            // Log is assigned before the later steps so that callbacks such as prefab registration
            // can write to it.
            Log = Logger;

            DropCrateConfig.Init(Config);

            DropCratePrefabs.Init();

            try
            {
                m_harmony = new Harmony(PluginGUID);
                // If patching throws, the error is logged and the plugin keeps running. Without
                // the patches, drops get no grace period and no custom pin is registered.
                m_harmony.PatchAll();
            }
            catch (Exception ex)
            {
                Log.LogError($"{PluginName}: failed to apply Harmony patches: {ex}");
            }

            gameObject.AddComponent<DropCrateManager>();

            CommandManager.Instance.AddConsoleCommand(new DropCrateSweepCommand());

            Log.LogInfo($"{PluginName} v{PluginVersion} initialized successfully.");
        }

        /// <summary>
        /// Called on each Minimap start. The flag and the icon check make sure each minimap gets
        /// the sprite once; a world loaded again has a new minimap without it.
        /// </summary>
        public static void RegisterCustomPin()
        {
            // With no minimap there is nothing to register into. A stale flag from an earlier
            // world does not block registration when the icon is absent.
            if (Minimap.instance == null || (s_pinRegistered && Minimap.instance.m_icons.Exists(icon => icon.m_name == DropCratePinType)))
            {
                return;
            }

            try
            {
                Sprite customSprite = null;
                string iconPath = PluginFile("icon.png");
                if (File.Exists(iconPath))
                {
                    byte[] fileBytes = File.ReadAllBytes(iconPath);
                    // The 2×2 texture is a placeholder, since LoadImage resizes it to the image's
                    // real size. The sprite is centred at 100 pixels per unit.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(texture, fileBytes))
                    {
                        customSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                    }
                }

                if (customSprite == null)
                {
                    // Fallback to vanilla chest icon
                    if (ZNetScene.instance != null)
                    {
                        GameObject chestPrefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
                        if (chestPrefab != null)
                        {
                            Piece chestPiece = chestPrefab.GetComponent<Piece>();
                            if (chestPiece != null && chestPiece.m_icon != null)
                            {
                                customSprite = chestPiece.m_icon;
                            }
                        }
                    }
                }

                if (customSprite != null)
                {
                    // Register sprite at next available index
                    Minimap.PinType nextPinType = (Minimap.PinType)Minimap.instance.m_icons.Count;
                    Minimap.SpriteData spriteData = new Minimap.SpriteData
                    {
                        m_name = nextPinType,
                        m_icon = customSprite
                    };
                    Minimap.instance.m_icons.Add(spriteData);

                    DropCratePinType = nextPinType;
                    s_pinRegistered = true;
                    Log.LogInfo("DropCrate: Registered custom Minimap pin sprite.");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"DropCrate: Failed to register custom pin icon, defaulting to Icon3: {ex.Message}");
                DropCratePinType = Minimap.PinType.Icon3;
            }
        }

        private void OnDestroy()
        {
            // Unpatching by this instance's id removes only this plugin's patches.
            m_harmony?.UnpatchAll(m_harmony.Id);
        }
    }

    /// <summary>
    /// Runs RegisterCustomPin after every Minimap.Start, so each new minimap gets the sprite.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "Start")]
    internal static class MinimapStartPatch
    {
        private static void Postfix()
        {
            DropCratePlugin.RegisterCustomPin();
        }
    }

    internal sealed class DropCrateSweepCommand : ConsoleCommand
    {
        public override string Name => "dropcrate_sweep";

        public override string Help => "DropCrate: Manually trigger an immediate scan and consolidation of nearby ground items. Usage: dropcrate_sweep [minThreshold]";

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null)
            {
                Console.instance.Print("dropcrate_sweep: No local player found.");
                return;
            }

            int threshold = DropCrateConfig.ClusterItemThreshold.Value;
            // args[1] is used only when it parses as an integer, and values below 1 become 1.
            // Otherwise the configured threshold is kept.
            if (args != null && args.Length > 1 && int.TryParse(args[1], out int parsedThreshold))
            {
                threshold = Mathf.Max(1, parsedThreshold);
            }

            // The threshold is always passed as an override, so ScanAndConsolidate applies its own
            // minimum of 1 again.
            DropCrateManager.ScanAndConsolidate(threshold);
            Console.instance.Print($"DropCrate: Sweep executed (threshold: {threshold} items).");
        }
    }
}
