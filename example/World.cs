/*
 * Builds a small world of game objects, registers chest and item prefabs with the scene and item
 * database, attaches the plugin classes to a manager object, and then turns each typed line into
 * one or more frames of StandInLoop. The constructor must finish before Do, because Do relies on
 * ZNetScene.instance, Minimap.instance and the local player set up here. Input the switch does not
 * know goes to the console command manager inside a frame. Exit ends the run with a frame of zero
 * length that destroys the plugin object.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace DropCrate.Example
{
    /// <summary>
    /// The host's part: builds the game's world, loads the plugin as the mod loader does and runs
    /// the typed lines of shared/JOBS.md, each inside a frame of the world.
    /// </summary>
    public class World
    {
        /// <summary>
        /// One frame's step in seconds; an exact binary fraction, so waits add up exactly.
        /// </summary>
        public const float FrameSeconds = 0.0625f;

        private readonly GameObject m_pluginObject;

        public World(bool withChest = true)
        {
            // Reset clears objects left by an earlier World and sets the clock to zero, so crate
            // numbers and Look's output cover only this world.
            StandInLoop.Reset();
            var prefabs = new GameObject("Prefabs");
            // Prefabs hang under this inactive holder, so FindObjectsOfType skips them and only
            // their Instantiate copies come alive.
            prefabs.SetActive(false);
            GameObject main = new GameObject("_GameMain");
            ZNetScene scene = main.AddComponent<ZNetScene>();
            ObjectDB objectDB = main.AddComponent<ObjectDB>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<Minimap>();

            // Without the chest, piece_chest_wood is not in the scene's prefab list, and GetPrefab
            // for that name gives null.
            if (withChest)
            {
                GameObject chest = Prefab(prefabs, "piece_chest_wood", typeof(ZNetView), typeof(Piece), typeof(Container), typeof(WearNTear), typeof(MeshRenderer));
                chest.GetComponent<Piece>().m_icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
                scene.m_prefabs.Add(chest);
            }
            // AddItem splits stacks by m_maxStackSize: given room, 120 Wood fills three slots of
            // 50, 50 and 20, and each Sword takes a slot of its own.
            foreach ((string item, int maxStack) in new[] { ("Wood", 50), ("Stone", 50), ("Resin", 50), ("Sword", 1) })
            {
                GameObject prefab = Prefab(prefabs, item, typeof(ZNetView), typeof(ItemDrop));
                ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
                data.m_shared.m_name = item;
                data.m_shared.m_maxStackSize = maxStack;
                data.m_dropPrefab = prefab;
                objectDB.m_items.Add(prefab);
                scene.m_prefabs.Add(prefab);
            }
            // These effect prefabs carry only a transform; they exist so that lookups of their
            // names find a prefab.
            scene.m_prefabs.Add(Prefab(prefabs, "vfx_ItemDrop"));
            scene.m_prefabs.Add(Prefab(prefabs, "sfx_chest_open"));

            // The player's object is created at the origin, which is where drop spawns its item.
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();

            // The loader: a manager object that lives for the whole game gets every plugin class.
            m_pluginObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(m_pluginObject);
            // Only types in the plugin's assembly that carry BepInPlugin are added. AddComponent
            // runs the BaseUnityPlugin constructor, which reads that attribute, and because the
            // manager object is active, it also runs Awake at once.
            foreach (Type type in typeof(DropCratePlugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin), false)))
            {
                m_pluginObject.AddComponent(type);
            }

            // This is raised after the plugin's Awake, so a handler registered there already finds
            // the chest and item prefabs in the scene.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // The first frame starts the minimap, like every other object's Start.
            StandInLoop.RunFrame(0f);
        }

        private static GameObject Prefab(GameObject holder, string name, params Type[] components)
        {
            var prefab = new GameObject(name);
            // Parenting comes before the components are added. Under the inactive holder,
            // AddComponent does not wake them, so no prefab runs Awake.
            prefab.transform.SetParent(holder.transform, false);
            foreach (Type component in components)
            {
                prefab.AddComponent(component);
            }
            return prefab;
        }

        /// <summary>
        /// Crates come in the order that FindObjectsOfType returns them; take and hit number them
        /// from 1 in that order, and Look prints them the same way.
        /// </summary>
        public static Container[] Crates() => UnityEngine.Object.FindObjectsOfType<Container>();

        /// <summary>
        /// Runs one typed line inside a frame of the world.
        /// </summary>
        public void Do(string line)
        {
            // Empty words are dropped, so a blank line runs no frame.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0)
            {
                return;
            }
            // F reads word i as a float in the invariant culture, so "2.5" parses the same under
            // any locale.
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            switch (w[0])
            {
                case "wait":
                    // Each step is one frame of FrameSeconds, and a partial step still takes a
                    // whole frame: "wait 1" runs 16 frames and "wait 0.1" runs 2.
                    for (float t = 0f; t < F(1); t += FrameSeconds)
                    {
                        StandInLoop.RunFrame(FrameSeconds);
                    }
                    return;
                case "spawn":
                    // The copy is woken during the frame's work, so its Start and Update run later
                    // in the same frame.
                    StandInLoop.RunFrame(FrameSeconds, () => Spawn(w[1], int.Parse(w[2]), new Vector3(F(3), 0f, F(4))));
                    return;
                case "drop":
                    // The item spawns at the local player and then gets OnPlayerDrop, the hook for
                    // a player's drop.
                    StandInLoop.RunFrame(FrameSeconds, () => Spawn(w[1], int.Parse(w[2]), Player.m_localPlayer.transform.position).OnPlayerDrop());
                    return;
                case "ward":
                    // When ZNetView is added to the active guard stone, its Awake creates the ZDO,
                    // so GetZDO is not null when Set is called.
                    StandInLoop.RunFrame(FrameSeconds, () => Ward(new Vector3(F(1), 0f, F(2)), F(3)));
                    return;
                case "take":
                    // take empties the chosen crate's inventory. hit lowers its WearNTear health,
                    // so "hit 1 100" destroys a crate at 100 health when the frame ends.
                    StandInLoop.RunFrame(FrameSeconds, () => Crates()[int.Parse(w[1]) - 1].GetInventory().RemoveAll());
                    return;
                case "hit":
                    StandInLoop.RunFrame(FrameSeconds, () => Crates()[int.Parse(w[1]) - 1].GetComponent<WearNTear>().ApplyDamage(F(2)));
                    return;
                case "look":
                    StandInLoop.RunFrame(FrameSeconds, Look);
                    return;
                default:
                    // Plugin console commands also run inside a frame, in the same order as other
                    // input.
                    StandInLoop.RunFrame(FrameSeconds, () => CommandManager.Instance.RunLine(line));
                    return;
            }
        }

        private static ItemDrop Spawn(string item, int count, Vector3 position)
        {
            // ItemData is Serializable, so the copy gets its own ItemData, and setting the stack
            // here leaves the prefab's unchanged.
            ItemDrop drop = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(item), position, Quaternion.identity).GetComponent<ItemDrop>();
            drop.m_itemData.m_stack = count;
            return drop;
        }

        private static void Ward(Vector3 position, float radius)
        {
            var ward = new GameObject("guard_stone");
            ward.transform.position = position;
            ward.AddComponent<BoxCollider>();
            ward.AddComponent<PrivateArea>().m_radius = radius;
            ward.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_enabled, true);
        }

        private static void Look()
        {
            // Look prints live items, then crates, then map pins, all formatted through Print.
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            {
                Vector3 p = drop.transform.position;
                Print($"item {drop.m_itemData.m_shared.m_name} x{drop.m_itemData.m_stack} at {p.x:F2} {p.z:F2}");
            }
            Container[] crates = Crates();
            for (int i = 0; i < crates.Length; i++)
            {
                Inventory inventory = crates[i].GetInventory();
                string contents = string.Join(", ", inventory.GetAllItems().Select(item => $"{item.m_shared.m_name} x{item.m_stack}"));
                // model shows the x scale of a direct child named DropCrate_Visual, or none. light
                // is on when a Light exists anywhere under the crate, inactive ones included.
                Transform model = crates[i].transform.Find("DropCrate_Visual");
                string modelText = model != null ? FormattableString.Invariant($"x{model.localScale.x:F2}") : "none";
                string lightText = crates[i].GetComponentsInChildren<Light>(true).Length > 0 ? "on" : "none";
                Print($"crate {i + 1}: {crates[i].m_name}, {inventory.GetWidth()}x{inventory.GetHeight()} slots, [{contents}], model {modelText}, light {lightText}, at {crates[i].transform.position}");
            }
            foreach (Minimap.PinData pin in Minimap.instance.m_pins)
            {
                Print($"pin {pin.m_name}, type {(int)pin.m_type}, at {pin.m_pos}");
            }
        }

        /// <summary>
        /// Numbers are formatted in the invariant culture, so decimals are written with a point on
        /// any machine.
        /// </summary>
        private static void Print(FormattableString text) => System.Console.WriteLine(FormattableString.Invariant(text));

        /// <summary>
        /// The game's exit: the plugin object is destroyed.
        /// </summary>
        public void Exit() => StandInLoop.RunFrame(0f, () => UnityEngine.Object.Destroy(m_pluginObject));
    }
}
