/*
 * Tests on the sweep: a cluster of loose drops becomes one crate at its mean position on the next
 * timed scan, and small groups join a nearby crate. Player drops wait out a grace period, and
 * wards, held drops, partial fits, the scan radius and the threshold limit what is taken. Grace
 * entries of destroyed drops are cleared.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace DropCrate.Tests
{
    public class SweepTests : WorldTest
    {
        [Fact]
        public void ClusterBecomesOneCrateAtItsMeanAtTheNextScan()
        {
            Start();
            SpawnGrid("Wood", 6, 5, 1, 1);
            SpawnGrid("Stone", 6, 5, 1, 3);
            // This is the mean of the twelve drop positions, taken before the scan removes them.
            Vector3 mean = LooseItems().Aggregate(Vector3.zero, (sum, d) => sum + d.transform.position) / 12;
            // There is no crate after two seconds and one after three, so the scan falls between
            // the two.
            Do("wait 2");
            Assert.Empty(Crates());

            Do("wait 1");
            DropCrateController crate = Crates().Single();
            Assert.Empty(LooseItems());
            Assert.Equal(new[] { "Wood x30", "Stone x30" }, crate.Container.GetInventory().GetAllItems().Select(i => $"{i.m_shared.m_name} x{i.m_stack}"));
            Assert.Equal(mean.x, crate.transform.position.x, 3);
            // The height is 0.15 whatever the drops' own heights, while x and z follow the mean.
            Assert.Equal(0.15f, crate.transform.position.y, 3);
            Assert.Equal(mean.z, crate.transform.position.z, 3);
            Assert.Contains($"DropCrate: Swept 12 items into new Drop Crate at {crate.transform.position}.", Output);
            Assert.Contains("Wood:30;Stone:30", crate.NetView.GetZDO().GetString(ZDOVars.s_items));
            string[] spawned = Object.FindObjectsOfType<Transform>().Select(t => t.gameObject.name).ToArray();
            Assert.Contains("vfx_ItemDrop(Clone)", spawned);
            Assert.Contains("sfx_chest_open(Clone)", spawned);
        }

        [Fact]
        public void FewDropsBesideACrateGoIntoItAndRenameIt()
        {
            Start();
            SpawnGrid("Wood", 12, 5, 1, 1);
            // Four items in three drops, too few to form a cluster of their own, join the existing
            // crate: 60 + 1 + 1 + 2 = 64.
            Do("wait 3", "spawn Resin 1 3 3", "spawn Resin 1 4 3", "spawn Stone 2 5 5", "wait 3");

            DropCrateController crate = Crates().Single();
            Assert.Empty(LooseItems());
            Assert.Equal("Drop Crate (64 items)", crate.Container.m_name);
            Assert.Contains("Resin:2", crate.NetView.GetZDO().GetString(ZDOVars.s_items));
        }

        [Fact]
        public void PlayersDropStaysThroughTheGracePeriodThenIsSwept()
        {
            Start();
            SpawnGrid("Wood", 12, 5, 1, 1);
            // The player's seven stones are still loose five seconds after the drop and swept by
            // nine seconds: 60 + 7 = 67.
            Do("wait 3", "drop Stone 7", "wait 5");
            Assert.Single(LooseItems());

            Do("wait 4");
            Assert.Empty(LooseItems());
            Assert.Equal(67, Crates().Single().GetTotalItemCount());
        }

        [Fact]
        public void WardsKeepTheirItemsOnlyWhenRespected()
        {
            Start("[1 - General]\nRespectWards = true\n");
            Do("ward 20 20 5");
            SpawnGrid("Wood", 12, 5, 19, 19);
            Do("wait 3");
            Assert.Empty(Crates());
            Assert.Equal(12, LooseItems().Length);

            Start();
            Do("ward 20 20 5");
            SpawnGrid("Wood", 12, 5, 19, 19);
            Do("wait 3");
            Assert.Single(Crates());
            Assert.Empty(LooseItems());
        }

        [Fact]
        public void DropsHeldUnderACharacterAreNeverSwept()
        {
            Start();
            SpawnGrid("Wood", 3, 5, 1, 1);
            ItemDrop held = LooseItems()[0];
            // Parented under the player, this drop counts as held; the other two drops of five
            // make the crate's 10.
            held.transform.SetParent(Player.m_localPlayer.transform, true);
            Do("dropcrate_sweep 1");

            Assert.Same(held, LooseItems().Single());
            Assert.Equal(10, Crates().Single().GetTotalItemCount());
        }

        [Fact]
        public void DropThatFitsInPartStaysWithTheRemainder()
        {
            Start("[2 - Crate Settings]\nCrateWidth = 4\nCrateHeight = 3\n");
            // Thirteen drops of 47 make 611 wood; a 4 × 3 crate takes 600, fifty per slot, and the
            // drop only partly taken keeps the other 11.
            SpawnGrid("Wood", 13, 47, 1, 1);
            Do("wait 3");

            Assert.Equal(600, Crates().Single().GetTotalItemCount());
            Assert.Equal(11, LooseItems().Single().m_itemData.m_stack);
        }

        [Fact]
        public void SmallGroupsAndItemsBeyondScanRadiusStay()
        {
            Start();
            SpawnGrid("Wood", 12, 5, 60, 0);
            // The twelve drops at x 60 lie outside the scan radius. The nine drops here hold 45
            // items yet stay, so the threshold counts drops, not stacked items.
            SpawnGrid("Stone", 9, 5, 1, 1);
            Do("wait 3");

            Assert.Empty(Crates());
            Assert.Equal(21, LooseItems().Length);
        }

        [Fact]
        public void GraceEntryOfADestroyedDropIsCleanedAtTheNextScan()
        {
            Start();
            // This is the private grace table, read through reflection so the test can check its
            // entries.
            var dropTimes = (IDictionary)typeof(DropCrateManager).GetField("s_playerDropTimes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Do("drop Wood 5");
            Assert.Single(dropTimes);

            Object.Destroy(LooseItems().Single().gameObject);
            Do("wait 3");
            Assert.Empty(dropTimes);
        }
    }
}
