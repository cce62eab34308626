/*
 * Tests on the crate a sweep produces: its inventory size, model, collider and light, its map pin
 * and label, its removal when emptied, its immunity to decay and damage, and the removal of
 * patches on exit. Each test starts a world through the WorldTest base, often with settings-file
 * text, and drives it with commands passed to Do.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DropCrate.Tests
{
    public class CrateTests : WorldTest
    {
        /// <summary>
        /// Twelve drops holding sixty items, the count the labels below expect, become one crate by
        /// the scan within three seconds; Single fails if there is no crate or several.
        /// </summary>
        private DropCrateController SweepOneCrate()
        {
            SpawnGrid("Wood", 12, 5, 1, 1);
            Do("wait 3");
            return Crates().Single();
        }

        [Fact]
        public void CrateHasItsSizeModelColliderLightAndName()
        {
            Start();
            DropCrateController crate = SweepOneCrate();
            Inventory inventory = crate.Container.GetInventory();
            Transform model = crate.transform.Find("DropCrate_Visual");
            Assert.Equal((8, 6), (inventory.GetWidth(), inventory.GetHeight()));
            Assert.False(crate.GetComponent<MeshRenderer>().enabled);
            Assert.Equal(1f, model.localScale.x);
            // At scale 1 the collider is 0.8 high; the second run expects a centre of 0.6, which
            // is half of 0.8 × 1.5.
            Assert.Equal(0.8f, crate.GetComponent<BoxCollider>().size.y, 3);
            Assert.Equal(LightType.Point, crate.GetComponentsInChildren<Light>(true).Single().type);
            Assert.Equal("Drop Crate (60 items)", crate.Container.m_name);

            // Starting again with settings text makes the crate's inventory, model scale and light
            // follow the written values.
            Start("[2 - Crate Settings]\nCrateWidth = 5\nCrateHeight = 4\nEnableBeaconLight = false\nCrateScale = 1.5\n");
            crate = SweepOneCrate();
            inventory = crate.Container.GetInventory();
            Assert.Equal((5, 4), (inventory.GetWidth(), inventory.GetHeight()));
            Assert.Equal(1.5f, crate.transform.Find("DropCrate_Visual").localScale.x);
            Assert.Equal(0.6f, crate.GetComponent<BoxCollider>().center.y, 3);
            Assert.Empty(crate.GetComponentsInChildren<Light>(true));
        }

        [Fact]
        public void PinShowsTheCountAtTheCrateAndFollowsIt()
        {
            Start();
            DropCrateController crate = SweepOneCrate();
            Minimap.PinData pin = Minimap.instance.m_pins.Single();
            Assert.Equal("Drop Crate (60 items)", pin.m_name);
            Assert.Equal(DropCratePlugin.DropCratePinType, pin.m_type);
            Assert.Equal(crate.transform.position.x, pin.m_pos.x);

            // Removing the second inventory slot lowers the label from 60 to 50, so that slot held
            // ten; the wait gives the pin time to refresh.
            crate.Container.GetInventory().GetAllItems().RemoveAt(1);
            Do("wait 2.5");
            Assert.Equal("Drop Crate (50 items)", Minimap.instance.m_pins.Single().m_name);
        }

        [Fact]
        public void PinSettingsDropTheCountOrThePin()
        {
            Start("[3 - Map Pin]\nShowItemCountInPin = false\n");
            SweepOneCrate();
            Assert.Equal("Drop Crate", Minimap.instance.m_pins.Single().m_name);

            Start("[3 - Map Pin]\nShowMapPin = false\n");
            SweepOneCrate();
            Assert.Empty(Minimap.instance.m_pins);
        }

        [Fact]
        public void EmptiedCrateIsDestroyedWithItsPinUnlessTurnedOff()
        {
            Start();
            SweepOneCrate();
            // This crate, placed straight from the prefab, never held items; the assertions expect
            // it and its pin without a count to survive while the emptied swept crate goes.
            GameObject neverFilled = Object.Instantiate(ZNetScene.instance.GetPrefab(DropCratePrefabs.DropCratePrefabName), new Vector3(30f, 0f, 30f), Quaternion.identity);
            Do("take 1", "wait 1");
            Assert.Same(neverFilled, Crates().Single().gameObject);
            Assert.Equal("Drop Crate", Minimap.instance.m_pins.Single().m_name);

            Start("[2 - Crate Settings]\nAutoDestroyWhenEmpty = false\n");
            SweepOneCrate();
            // With AutoDestroyWhenEmpty off, the crate is still there after take 1, named without
            // a count, and it keeps its pin.
            Do("take 1", "wait 2.5");
            Assert.Equal("Drop Crate", Crates().Single().Container.m_name);
            Assert.Single(Minimap.instance.m_pins);
        }

        [Fact]
        public void CrateNeitherDecaysNorTakesDamageWhileOtherPiecesFall()
        {
            Start();
            DropCrateController crate = SweepOneCrate();
            Do("wait 30", "hit 1 1000000");
            Assert.Same(crate, Crates().Single());
            Assert.Equal(1500f, crate.GetComponent<WearNTear>().GetSupport());
            Assert.Equal(100000f, crate.GetComponent<WearNTear>().m_health);

            // An ordinary chest placed in the same world is gone within 0.0625 seconds, so the
            // crate's survival above comes from the plugin.
            GameObject chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(5f, 0f, 5f), Quaternion.identity);
            Do("wait 0.0625");
            Assert.True(chest == null);
        }

        [Fact]
        public void ExitRemovesTheHarmonyPatches()
        {
            Start();
            Assert.True(Harmony.HasAnyPatches(DropCratePlugin.PluginGUID));

            Exit();
            Assert.False(Harmony.HasAnyPatches(DropCratePlugin.PluginGUID));
        }
    }
}
