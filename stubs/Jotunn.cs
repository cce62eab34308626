// Stand-in for the modding library Jotunn (Jotunn, Jotunn.Entities, Jotunn.Managers): console
// commands, the game's prefabs and cloned prefabs, and localisation tokens.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private readonly Dictionary<string, Entities.ConsoleCommand> m_commands = new Dictionary<string, Entities.ConsoleCommand>();

        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(Entities.ConsoleCommand command) => m_commands[command.Name] = command;

        /// <summary>
        /// Runs a line typed into the game's console: the command of the first word's name gets
        /// all the words, its name first.
        /// </summary>
        public void RunLine(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            if (m_commands.TryGetValue(words[0], out Entities.ConsoleCommand command))
            {
                command.Run(words);
            }
            else
            {
                global::Console.instance.Print($"Unknown command: {words[0]}");
            }
        }
    }

    public class PrefabManager
    {
        private GameObject m_clonedPrefabs;

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>
        /// Raised by the host once the game's prefabs exist.
        /// </summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;

        /// <summary>
        /// The copy is kept under an inactive holder, so nothing in it wakes.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject source)
        {
            if (m_clonedPrefabs == null)
            {
                m_clonedPrefabs = new GameObject("ClonedPrefabs");
                m_clonedPrefabs.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Copy(source, m_clonedPrefabs.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab) => ZNetScene.instance.m_prefabs.Add(prefab);
    }

    public class LocalizationManager
    {
        private readonly Dictionary<string, string> m_tokens = new Dictionary<string, string>();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public void AddToken(string token, string value, bool forceReplace)
        {
            if (forceReplace || !m_tokens.ContainsKey(token))
            {
                m_tokens[token] = value;
            }
        }
    }
}
