/*
 * Drives the scripted Game harness with text commands to check storage unit tiers: the hover text
 * and upgrade costs, the grid size at each tier, persistence across reload, dismantle refunds,
 * clamping of a stored tier value, and relocation of stacks that no longer fit. Each test builds
 * its own Game in a using block, so that world is disposed when the test ends. Unit() then finds
 * the one StorageUnit in the scene. Assertions match substrings of the harness output, so exact
 * wording, spacing and number formatting are part of what is checked.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagicStorageValheim.Tests
{
    public class StorageUnitTests
    {
        /// <summary>
        /// Supplies exactly the Bronze and Iron upgrade materials, then looks at the unit at 0 0 3
        /// and interacts twice, raising a Basic unit to tier 2 with an 8x5 grid.
        /// </summary>
        const string ToIron = "give Bronze 1\ngive FineWood 10\ngive Iron 3\ngive ElderBark 10\nlook 0 0.5 3\ninteract\ninteract";

        /// <summary>
        /// Single() throws when there are zero or several units, so the test that spawns two units
        /// queries them directly instead.
        /// </summary>
        static StorageUnit Unit() => Object.FindObjectsByType<StorageUnit>(FindObjectsSortMode.None).Single();

        [Fact]
        public void HoverShowsTierAndUpgradePaysExactlyFromTheInventory()
        {
            using var game = new Game();
            // Stone is placed at (5,2), the last cell of the 6x3 Basic grid, so the later 9x3
            // check also proves the stack keeps its slot when the grid widens.
            game.Run("spawn MagicStorageUnit 0 0 3\nput 0 0 3 Stone 7 5 2");
            Assert.Contains("[Hover] Storage Unit — Basic | 18 slots | [<color=yellow><b>E</b></color>] Upgrade to Bronze | 1 Bronze + 10 Fine Wood", game.Run("look 0 0.5 3"));
            // With an empty inventory, interact does not upgrade; it lists each requirement as
            // have/need.
            Assert.Contains("[TopLeft] Upgrade to Bronze needs: Bronze 0/1, Fine Wood 0/10", game.Run("interact"));
            Assert.Contains("grid 6x3", game.Run("chest 0 0 3"));

            // Giving more than the cost lets the inventory asserts prove that exactly 1 Bronze and
            // 10 Fine Wood were taken, leaving x1 and x2.
            game.Run("give Bronze 2\ngive FineWood 12");
            Assert.Contains("[TopLeft] Storage Unit upgraded to Bronze: 27 slots", game.Run("interact"));
            string inv = game.Run("inv");
            Assert.Contains("Bronze \"Bronze\" x1 ", inv);
            Assert.Contains("FineWood \"Fine Wood\" x2 ", inv);
            string chest = game.Run("chest 0 0 3");
            Assert.Contains("grid 9x3", chest);
            Assert.Contains("(5,2) Stone x7", chest);
            Assert.Contains("tint RGBA(0.460, 0.270, 0.120, 1.000) emission RGBA(0.055, 0.026, 0.008, 1.000)", chest);

            game.Run("give Iron 3\ngive ElderBark 10");
            // A held interact must not upgrade: the harness reports False, the grid stays 9x3 and
            // the 3 Iron stay in the inventory.
            Assert.Contains("[Interact] MagicStorageUnit(Clone): False", game.Run("interact hold"));
            Assert.Contains("grid 9x3", game.Run("chest 0 0 3"));
            Assert.Contains("Iron \"Iron\" x3 ", game.Run("inv"));

            // The first interact upgrades to Iron; the added materials then pay for two more
            // tiers, ending at Black Metal with a 10x7 grid of 70 slots.
            game.Run("interact\ngive FineWood 8\ngive Silver 2\ngive Obsidian 5\ngive BlackMetal 5\ninteract\ninteract");
            Assert.Contains("grid 10x7", game.Run("chest 0 0 3"));
            Assert.Contains("Storage Unit — Black Metal | 70 slots | Maximum storage tier", game.Run("look 0 0.5 3"));
            Assert.Contains("[TopLeft] Storage Unit is already maximum tier: Black Metal (70 slots)", game.Run("interact"));
        }

        [Fact]
        public void IronUnitKeepsTierGridAndSlotsAcrossReload()
        {
            using var game = new Game();
            // Stone at (7,4) and Wood at (0,4) sit in cells that exist only in the 8x5 Iron grid,
            // so they survive the reload only if the tiered size is restored when the container
            // loads.
            game.Run("spawn MagicStorageUnit 0 0 3\n" + ToIron + "\nput 0 0 3 Stone 7 7 4\nput 0 0 3 Wood 5 0 4");
            string reload = game.Run("reload");
            Assert.Contains("v1.4.9 Runtime tier capacity restored (Container.Load)", reload);
            // No "preserved" message means no stack had to be moved during the load.
            Assert.DoesNotContain("preserved", reload);
            Assert.Equal(2, Unit().Tier);
            string chest = game.Run("chest 0 0 3");
            Assert.Contains("grid 8x5", chest);
            Assert.Contains("(7,4) Stone x7", chest);
            Assert.Contains("(0,4) Wood x5", chest);
        }

        [Fact]
        public void DismantledIronUnitRefundsBaseAndUpgradeCosts()
        {
            using var game = new Game();
            game.Run("spawn MagicStorageUnit 0 0 3\n" + ToIron);
            // The Piece is taken before dismantling so its resource list can still be read
            // afterwards.
            var piece = Unit().GetComponent<Piece>();
            Assert.Contains("[Dismantle] Storage Unit dropped: Wood 20, Stone 20, Bronze 1, FineWood 10, Iron 3, ElderBark 10", game.Run("dismantle 0 0 3"));
            // The refund adds the upgrade materials, but m_resources must still hold only the base
            // 20 Wood and 20 Stone, so the extra refund is not left in the piece's recipe.
            Assert.Equal(new[] { "Wood 20", "Stone 20" }, piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
        }

        [Fact]
        public void TierIsClampedAndTheRefundSumsEveryTierReached()
        {
            using var game = new Game();
            game.Run("spawn MagicStorageUnit 0 0 3\nspawn MagicStorageUnit 3 0 3");
            var units = Object.FindObjectsByType<StorageUnit>(FindObjectsSortMode.None);
            var low = units.Single(u => u.transform.position.x == 0);
            var high = units.Single(u => u.transform.position.x == 3);
            // Writing out-of-range values straight into the ZDO bypasses any setter; Tier must
            // read -5 as 0 and 99 as 4, the Black Metal tier with 70 slots.
            low.GetComponent<ZNetView>().GetZDO().Set(StorageUnit.TierZdoKey, -5);
            high.GetComponent<ZNetView>().GetZDO().Set(StorageUnit.TierZdoKey, 99);
            Assert.Equal((0, 4, 70), (low.Tier, high.Tier, high.Capacity));
            Assert.Contains("Storage Unit — Black Metal | 70 slots | Maximum storage tier", game.Run("look 3 0.5 3"));
            // The grid is checked after wait 1, which gives the unit time to apply the clamped
            // tier to its container.
            Assert.Contains("grid 10x7", game.Run("wait 1\nchest 3 0 3"));
            Assert.Contains("[TopLeft] Storage Unit is already maximum tier", game.Run("interact"));

            // The tier-4 refund adds up every step from Bronze to Black Metal; Fine Wood 20 is the
            // 10 paid at Bronze plus 10 paid at a later tier.
            Assert.Contains("Storage Unit dropped: Wood 20, Stone 20, Bronze 1, FineWood 20, Iron 3, ElderBark 10, Silver 2, Obsidian 5, BlackMetal 5", game.Run("dismantle 3 0 3"));
            string basic = game.Run("dismantle 0 0 3");
            // The trailing newline shows that the Basic unit's drop line ends right after the base
            // cost, with nothing appended.
            Assert.Contains("Storage Unit dropped: Wood 20, Stone 20\n", basic);
            Assert.DoesNotContain("upgrade materials added", basic);
        }

        [Fact]
        public void GridLargerThanTheTierIsNeverShrunkAutomatically()
        {
            using var game = new Game();
            game.Run("spawn MagicStorageUnit 0 0 3\nput 0 0 3 Stone 7 1 1");
            // Resizing the inventory directly gives a Basic unit a grid larger than its tier
            // allows.
            InventorySizer.SetSize(Unit().Container.GetInventory(), 10, 7);
            string output = game.Run("wait 1\nchest 0 0 3");
            Assert.Contains("grid 10x7", output);
            Assert.Contains("(1,1) Stone x7", output);
            // A false return with the width still 10 shows that a grid larger than the tier is
            // kept as it is.
            Assert.False(Unit().EnsureRuntimeInventoryDimensions("test"));
            Assert.Equal(10, Unit().Container.GetInventory().GetWidth());
        }

        [Fact]
        public void StacksSharingASlotOrOutOfBoundsAreMovedAndSavedWhenATierApplies()
        {
            using var game = new Game();
            game.Run("spawn MagicStorageUnit 0 0 3\nput 0 0 3 Stone 7 0 0\nput 0 0 3 Wood 5 4 0");
            // Moving the Wood stack onto (0,0) makes two stacks share Stone's slot, a state that
            // put cannot create.
            Unit().Container.GetInventory().GetAllItems().Single(i => i.m_stack == 5).m_gridPos = new Vector2i(0, 0);
            // Resin goes to column 8, one past the last column of the 8x5 grid the upgrade
            // produces.
            game.Run(ToIron + "\nput 0 0 3 Resin 3 8 1");
            string moved = game.Run("chest 0 0 3");
            // When the tier was applied, the Wood that shared the slot moved to the next free
            // cell, (1,0).
            Assert.Contains("(0,0) Stone x7", moved);
            Assert.Contains("(1,0) Wood x5", moved);

            string reload = game.Run("reload");
            Assert.Contains("correction blocked: existing stack at 8,1 would not fit 8x5", reload);
            // On reload the out-of-bounds Resin is reported and moved to the first free cell,
            // (2,0), after Stone and Wood.
            Assert.Contains("preserved 'Resin' from slot 8,1 -> 2,0.", reload);
            Assert.Contains("(2,0) Resin x3", game.Run("chest 0 0 3"));
            // A second reload preserves nothing and Resin is still at (2,0), which shows the move
            // was saved.
            Assert.DoesNotContain("preserved", game.Run("reload"));
            Assert.Contains("(2,0) Resin x3", game.Run("chest 0 0 3"));
        }
    }
}
