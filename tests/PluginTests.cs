/*
 * Tests on plugin start-up and its public tools: the log line, the manager and the Harmony
 * patches, the settings file and its clamping, the crate prefab cloned from the chest, the
 * argument handling of dropcrate_sweep, the sources of the pin icon, and the GLB loader. Each test
 * starts a world through the WorldTest base and checks the captured Output, the scene and the
 * loaded objects.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using DropCrate.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DropCrate.Tests
{
    public class PluginTests : WorldTest
    {
        [Fact]
        public void PluginLoadsWithManagerCommandAndPatches()
        {
            Start();
            Do("dropcrate_sweep");

            Assert.Contains("DropCrate v1.0.0 initialized successfully.", Output);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<DropCrateManager>());
            Assert.Contains("DropCrate: Sweep executed", Output);
            Assert.True(Harmony.HasAnyPatches(DropCratePlugin.PluginGUID));
        }

        [Fact]
        public void SettingsFileHoldsEverySettingAndItsWrittenValuesAreUsedClamped()
        {
            // ScanRadius is written as 500 but read back, and rewritten to the file, as 120; a
            // threshold of 4 and a width of 5 pass unchanged.
            Start("[1 - General]\nScanRadius = 500\nClusterItemThreshold = 4\n[2 - Crate Settings]\nCrateWidth = 5\n");
            string file = File.ReadAllText(s_configPath);

            Assert.Equal(120f, DropCrateConfig.ScanRadius.Value);
            Assert.Equal(4, DropCrateConfig.ClusterItemThreshold.Value);
            Assert.Equal(5, DropCrateConfig.CrateWidth.Value);
            // GetFields returns the public fields, and each one is read with a null target and
            // cast, so every public field of DropCrateConfig must be a static config entry or this
            // loop throws.
            foreach (FieldInfo field in typeof(DropCrateConfig).GetFields())
            {
                var entry = (ConfigEntryBase)field.GetValue(null);
                Assert.Contains($"[{entry.Section}]", file);
                // Each description comment must sit on the line right before its key.
                Assert.Contains($"## {entry.Description.Description}\n{entry.Key} = ", file);
            }
            Assert.Contains("ScanRadius = 120", file);
        }

        [Fact]
        public void CratePrefabIsClonedFromTheChestAndRegistered()
        {
            Start();
            GameObject prefab = ZNetScene.instance.GetPrefab(DropCratePrefabs.DropCratePrefabName);

            Assert.Contains("Successfully registered ELVOTIA_DropCrate prefab.", Output);
            Assert.NotNull(prefab.GetComponent<DropCrateController>());
            Assert.Equal("$elvotia_dropcrate_name", prefab.GetComponent<Piece>().m_name);
            Assert.False(prefab.GetComponent<Piece>().m_canBeRemoved);
            // Registering the prefab places no crate in the world.
            Assert.Empty(World.Crates());
        }

        [Fact]
        public void WithoutTheChestAnErrorIsLoggedAndNothingRegistered()
        {
            Start(withChest: false);

            Assert.Contains("Could not find piece_chest_wood source prefab!", Output);
            Assert.Null(ZNetScene.instance.GetPrefab(DropCratePrefabs.DropCratePrefabName));
        }

        [Fact]
        public void SweepCommandTakesItsThresholdOrKeepsTheSetting()
        {
            Start();
            // There are two one-item drops: a threshold of 2 sweeps them into one crate; abc is
            // not a number and falls back to the setting of 10; -5 is raised to 1.
            Do("spawn Wood 1 1 1", "spawn Stone 1 2 1", "dropcrate_sweep 2", "dropcrate_sweep abc", "dropcrate_sweep -5");

            Assert.Contains("DropCrate: Sweep executed (threshold: 2 items).", Output);
            Assert.Contains("DropCrate: Sweep executed (threshold: 10 items).", Output);
            Assert.Contains("DropCrate: Sweep executed (threshold: 1 items).", Output);
            Assert.Single(Crates());
            Assert.Empty(LooseItems());
        }

        [Fact]
        public void SweepCommandWithoutLocalPlayerSaysSo()
        {
            Start();
            Player.m_localPlayer = null;
            Do("dropcrate_sweep");

            Assert.Contains("dropcrate_sweep: No local player found.", Output);
            Assert.DoesNotContain("Sweep executed", Output);
        }

        [Fact]
        public void PinIconComesFromIconPngThenTheChestThenStaysIcon3()
        {
            // This is the real icon file beside the plugin; it is moved away later to test the
            // fallbacks.
            string icon = DropCratePlugin.PluginFile("icon.png");
            Start();
            Minimap.SpriteData sprite = Minimap.instance.m_icons.Last();
            // The crate pin type is the index of the sprite appended last, which is 64 pixels wide
            // as decoded from icon.png.
            Assert.Equal((Minimap.PinType)(Minimap.instance.m_icons.Count - 1), DropCratePlugin.DropCratePinType);
            Assert.Equal(64, sprite.m_icon.texture.width);
            Assert.Equal(DropCratePlugin.DropCratePinType, sprite.m_name);

            // A world loaded again starts a new minimap, which gets the sprite as well.
            new GameObject("Minimap").AddComponent<Minimap>();
            Do("wait 0.0625");
            Assert.Equal(DropCratePlugin.DropCratePinType, Minimap.instance.m_icons.Last().m_name);
            Assert.Equal(64, Minimap.instance.m_icons.Last().m_icon.texture.width);

            // Without icon.png the chest's piece icon is used. Without the chest as well, Icon3 is
            // kept and no sprite is appended, so the icon count equals the number of PinType
            // values. The finally block puts the file back for other tests.
            File.Move(icon, icon + ".away");
            try
            {
                Start();
                Assert.Same(ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Piece>().m_icon, Minimap.instance.m_icons.Last().m_icon);

                Start(withChest: false);
                Assert.Equal(Minimap.PinType.Icon3, DropCratePlugin.DropCratePinType);
                Assert.Equal(Enum.GetValues<Minimap.PinType>().Length, Minimap.instance.m_icons.Count);
            }
            finally
            {
                File.Move(icon + ".away", icon);
            }
        }

        [Fact]
        public void GlbModelLoadsMeshMaterialTextureAndNodes()
        {
            Start();
            GameObject model = DropCrateGlb.LoadGlb("recovery_crate.glb");
            GameObject again = DropCrateGlb.LoadGlb("recovery_crate.glb");

            Transform node = model.transform.Find("Crate");
            Mesh mesh = node.GetComponent<MeshFilter>().sharedMesh;
            Material material = node.GetComponent<MeshRenderer>().sharedMaterials.Single();
            // The mesh is a box with four vertices per face: 6 × 4 = 24 vertices, and 6 faces × 2
            // triangles × 3 = 36 indices.
            Assert.Equal(24, mesh.vertices.Length);
            Assert.Equal(36, mesh.GetTriangles(0).Length);
            Assert.Equal(0.4f, mesh.vertices.Max(v => v.y), 3);
            Assert.Equal(0.4f, node.localPosition.y, 3);
            Assert.Equal("Standard", material.shader.name);
            Assert.Equal(4, material.mainTexture.width);
            Assert.Equal(0.55f, material.color.r, 3);
            Assert.Equal(0.2f, material.GetFloat("_Glossiness"), 3);
            Assert.True(model.activeInHierarchy);
            // Each load gives a new object tree, but both share the same Mesh instance.
            Assert.NotSame(model, again);
            Assert.Same(mesh, again.transform.Find("Crate").GetComponent<MeshFilter>().sharedMesh);
        }

        [Fact]
        public void MissingOrInvalidGlbGivesNullAndAnError()
        {
            Start();
            string invalid = Path.Combine(AppContext.BaseDirectory, "invalid.glb");
            File.WriteAllText(invalid, "this is no model at all");

            // A name with no file and a file holding text instead of GLB data both give null, each
            // with its own logged error.
            Assert.Null(DropCrateGlb.LoadGlb("missing.glb"));
            Assert.Null(DropCrateGlb.LoadGlb(invalid));
            Assert.Contains("DropCrateGlb: Model file not found: missing.glb", Output);
            Assert.Contains("DropCrateGlb: File is not a valid GLB", Output);
            File.Delete(invalid);
        }
    }
}
