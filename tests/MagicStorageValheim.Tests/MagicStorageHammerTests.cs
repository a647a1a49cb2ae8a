/*
 * Tests the Magic Storage Hammer, which lets build costs and build checks use items in the storage
 * network. It does so only while the hammer is equipped and a wireless remote is linked to a core
 * in range. The vanilla Hammer, a player out of range, copied requirement arrays and nested
 * consume calls never draw twice or from the wrong place. Stored sums the single unit's stacks to
 * measure how much each build took from storage. Select sets the current build piece and returns
 * it.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace MagicStorageValheim.Tests
{
    public class MagicStorageHammerTests
    {
        /// <summary>
        /// Network puts 30 Wood into the unit. Linked also links the remote by shift-using it while
        /// looking at the core, then equips the storage hammer.
        /// </summary>
        const string Network = "spawn MagicStorageCore 0 0 3\nspawn MagicStorageUnit 3 0 3\nput 3 0 3 Wood 30";
        const string Linked = Network + "\ngive MagicStorageWirelessRemote 1\ngive MagicStorageHammer 1\nlook 0 0.5 3\nuse MagicStorageWirelessRemote shift\nequip MagicStorageHammer";

        static int Stored() => Object.FindObjectsByType<StorageUnit>(FindObjectsSortMode.None).Single().Container.GetInventory().GetAllItems().Sum(i => i.m_stack);

        static Piece Select(string piece)
        {
            Player.m_localPlayer.m_buildPieces.SetSelected(piece);
            return Player.m_localPlayer.m_buildPieces.GetSelectedPiece();
        }

        [Fact]
        public void HammerBuildsWithStorageCoveringWhatTheInventoryLacks()
        {
            using var game = new Game();
            game.Run("spawn piece_workbench 2 0 0\n" + Network + "\ngive FineWood 15\ngive SurtlingCore 4\ngive GreydwarfEye 5\ngive Bronze 1\ngive Hammer 1");
            Assert.Contains("[Crafted] Magic Storage Hammer x1", game.Run("craft MagicStorageWirelessRemote\ncraft MagicStorageHammer"));
            Assert.Contains("Wireless Storage Remote linked", game.Run("look 0 0.5 3\nuse MagicStorageWirelessRemote shift"));
            game.Run("give Wood 4\nequip MagicStorageHammer");
            string menu = game.Run("buildmenu");
            // Chest is buildable because 4 held Wood plus 30 stored covers its 10. The Storage
            // Unit stays short on Stone.
            Assert.Contains("[Build] piece_chest_wood \"Chest\" (Furniture): Wood 10 -> buildable", menu);
            Assert.Contains("MagicStorageUnit \"Storage Unit\" (Misc): Wood 20, Stone 20 -> missing materials", menu);

            Assert.Contains("[Build] placed piece_chest_wood at (0, 0, 8)", game.Run("place piece_chest_wood 0 0 8"));
            Assert.DoesNotContain("Wood \"Wood\"", game.Run("inv"));
            // The chest takes all 4 held Wood first and then 6 from storage: 30 − 6 = 24.
            Assert.Equal(24, Stored());
            game.Run("place piece_chest_wood 0 0 9\nplace piece_chest_wood 0 0 10");
            // Two more chests take 10 each from storage alone: 24 − 20 = 4.
            Assert.Equal(4, Stored());
            menu = game.Run("buildmenu");
            Assert.Contains("piece_chest_wood \"Chest\" (Furniture): Wood 10 -> missing materials", menu);
            // Only 4 Wood remain, too few for a chest but enough for the wall's 2.
            Assert.Contains("wood_wall \"Wood Wall\" (BuildingWorkbench): Wood 2 -> buildable", menu);
        }

        [Fact]
        public void StorageIsNeverUsedByTheNormalHammerOrWithoutALinkedRemoteInRange()
        {
            using var game = new Game();
            game.Run(Network + "\ngive MagicStorageWirelessRemote 1\nlook 0 0.5 3\nuse MagicStorageWirelessRemote shift\ngive MagicStorageHammer 1\ngive Hammer 1\ngive Wood 4\nequip Hammer");
            // With the vanilla Hammer, the 4 held Wood fall short of 10 and storage is not
            // counted.
            Assert.Contains("piece_chest_wood \"Chest\" (Furniture): Wood 10 -> missing materials", game.Run("buildmenu"));
            Assert.Contains("[Build] missing materials for piece_chest_wood", game.Run("place piece_chest_wood 0 0 8"));
            // A direct consume under the vanilla Hammer takes the held Wood only and leaves
            // storage at 30.
            Player.m_localPlayer.ConsumeResources(Select("piece_chest_wood").m_resources, 0, -1);
            Assert.Equal(30, Stored());

            // goto moves the player 60 m away from the core, where the linked remote no longer
            // lets the hammer reach storage.
            game.Run("give Wood 4\nequip MagicStorageHammer\nbuildmenu\ngoto 0 0 60");
            Assert.Contains("missing materials for piece_chest_wood", game.Run("place piece_chest_wood 0 0 65"));
            game.Run("give Wood 10");
            Assert.Contains("placed piece_chest_wood", game.Run("place piece_chest_wood 0 0 65"));
            // 4 + 10 = 14 held Wood, the chest takes 10 from the inventory, 4 remain and storage
            // stays at 30.
            Assert.Contains("Wood \"Wood\" x4 ", game.Run("inv"));
            Assert.Equal(30, Stored());
        }

        [Fact]
        public void OnlyTheSelectedPiecesOwnArrayDrawsFromStorageAtTheFirstPositiveQuality()
        {
            using var game = new Game();
            game.Run(Linked);
            var player = Player.m_localPlayer;
            var wall = player.m_buildPieces.m_pieces.Single(p => p.name == "wood_wall").GetComponent<Piece>();
            var chest = Select("piece_chest_wood");
            // Passing a copy of the chest's array, or another piece's array, draws nothing from
            // storage even though the player holds no Wood.
            player.ConsumeResources(chest.m_resources.ToArray(), 0, -1);
            player.ConsumeResources(wall.m_resources, 0, -1);
            Assert.Equal(30, Stored());

            // With amountPerLevel set to 2, the two calls on the selected piece's own array do
            // draw from storage, dropping it to 18 and then to 4.
            chest.m_resources[0].m_amountPerLevel = 2;
            player.ConsumeResources(chest.m_resources, 2, 3);
            Assert.Equal(18, Stored());
            player.ConsumeResources(chest.m_resources, 0, 3);
            Assert.Equal(4, Stored());
        }

        [Fact]
        public void NestedConsumeResourcesDrawsFromStorageOnce()
        {
            using var game = new Game();
            game.Run(Linked + "\ngive Wood 4");
            var patch = typeof(MagicStorageHammerConsumeResourcesPatch);
            var player = Player.m_localPlayer;
            var resources = Select("piece_chest_wood").m_resources;
            // The patch's own prefix and postfix stand for an outer ConsumeResources around two nested calls.
            patch.GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { player, new object[] { resources, 0, -1 } });
            try
            {
                player.ConsumeResources(resources, 0, -1);
                player.ConsumeResources(resources.ToArray(), 0, -1);
                // Inside that scope the nested calls leave storage untouched at 30.
                Assert.Equal(30, Stored());
            }
            finally { patch.GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
            // Storage is drawn once, when the scope closes: 4 held Wood cover part of the 10, so
            // 30 − 6 = 24.
            Assert.Equal(24, Stored());
        }

        [Fact]
        public void OnlyCanBuildAndCanAlmostBuildAreWidenedByStorageAndNeverPastAMissingStation()
        {
            using var game = new Game();
            game.Run(Linked);
            var player = Player.m_localPlayer;
            var chest = Select("piece_chest_wood");
            Assert.True(player.HaveRequirements(chest, Player.RequirementMode.CanBuild));
            Assert.True(player.HaveRequirements(chest, Player.RequirementMode.CanAlmostBuild));
            // IsKnown is not widened by storage and stays false for the chest.
            Assert.False(player.HaveRequirements(chest, Player.RequirementMode.IsKnown));

            var wall = Select("wood_wall");
            // Giving the wall a workbench requirement makes it unbuildable with no station nearby,
            // whatever storage holds. It becomes buildable once a workbench is spawned.
            wall.m_craftingStation = player.m_buildPieces.m_pieces.Single(p => p.name == "piece_workbench").GetComponent<CraftingStation>();
            Assert.False(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
            game.Run("spawn piece_workbench 2 0 0");
            Assert.True(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
        }

        [Fact]
        public void ItemsMovedByHandAfterEquippingAreCountedByTheNextBuildCheck()
        {
            using var game = new Game();
            // Opens storage, shift-clicks the Wood out into the inventory, then ctrl-clicks it
            // into a plain chest, all after the hammer is equipped and the menu shown. At the next
            // check neither the inventory nor the network holds Wood.
            game.Run(Linked + "\nspawn piece_chest_wood 0 0 -3\nbuildmenu\nkey G\nclick Wood shift\nkey Escape\nlook 0 0.5 -3\ninteract\nctrlclick Wood\nkey Escape");
            Assert.Contains("piece_chest_wood \"Chest\" (Furniture): Wood 10 -> missing materials", game.Run("buildmenu"));
            Assert.Contains("[Build] missing materials for piece_chest_wood", game.Run("place piece_chest_wood 0 0 8"));
        }
    }
}
