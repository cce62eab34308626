using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DropCrate.Example;
using UnityEngine;
using Xunit;

namespace DropCrate.Tests
{
    /// <summary>
    /// The plugin's state is static, so every test runs alone in this collection.
    /// </summary>
    [CollectionDefinition("world", DisableParallelization = true)]
    public class WorldCollection
    {
    }

    /// <summary>
    /// Each test starts the example's world as a new run of the game, with the settings file a
    /// user wrote, and reads what the run printed.
    /// </summary>
    [Collection("world")]
    public abstract class WorldTest : IDisposable
    {
        protected static readonly string s_configPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", DropCratePlugin.PluginGUID + ".cfg");

        private readonly StringWriter m_output = new StringWriter();
        private readonly TextWriter m_console = System.Console.Out;
        private World m_world;

        protected WorldTest()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(s_configPath));
            System.Console.SetOut(m_output);
        }

        protected string Output => m_output.ToString();

        protected World Start(string settings = null, bool withChest = true)
        {
            m_world?.Exit();
            File.Delete(s_configPath);
            if (settings != null)
            {
                File.WriteAllText(s_configPath, settings);
            }
            // A new world is a new run of the game, so the plugin's once-a-run flags start over.
            typeof(DropCratePrefabs).GetField("s_registered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            typeof(DropCratePlugin).GetField("s_pinRegistered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            DropCratePlugin.DropCratePinType = Minimap.PinType.Icon3;
            return m_world = new World(withChest);
        }

        protected void Do(params string[] lines)
        {
            foreach (string line in lines)
            {
                m_world.Do(line);
            }
        }

        protected void Exit()
        {
            m_world.Exit();
            m_world = null;
        }

        /// <summary>
        /// Spawns count drops of the item, a stack of stack each, on a 4-wide grid one metre apart
        /// starting at x, z.
        /// </summary>
        protected void SpawnGrid(string item, int count, int stack, float x, float z)
        {
            for (int i = 0; i < count; i++)
            {
                Do($"spawn {item} {stack} {x + i % 4} {z + i / 4}");
            }
        }

        protected static ItemDrop[] LooseItems() => UnityEngine.Object.FindObjectsOfType<ItemDrop>();

        protected static DropCrateController[] Crates() => World.Crates().Select(c => c.GetComponent<DropCrateController>()).ToArray();

        public void Dispose()
        {
            m_world?.Exit();
            File.Delete(s_configPath);
            System.Console.SetOut(m_console);
        }
    }
}
