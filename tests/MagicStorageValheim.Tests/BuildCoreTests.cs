/*
 * Tests building and identifying the Magic Storage core and unit by feeding text commands to a
 * Game and checking its output and the scene's objects. The tests cover placement from the
 * inventory, refusal without materials, hover text and interaction, and the network id the core
 * keeps in its ZDO.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagicStorageValheim.Tests
{
    public class BuildCoreTests
    {
        /// <summary>
        /// The hammer is equipped so pieces can be placed; the first test expects these materials
        /// to cover one core and one unit but not a second unit.
        /// </summary>
        const string Materials = "give Hammer 1\nequip Hammer\ngive FineWood 10\ngive Ruby 2\ngive TrophyDeer 1\ngive Wood 20\ngive Stone 20";

        [Fact]
        public void CoreAndUnitAreBuiltFromTheInventoryAndRefusedWithoutMaterials()
        {
            using var game = new Game();
            game.Run(Materials);
            string built = game.Run("place MagicStorageCore 0 0 3\nplace MagicStorageUnit 3 0 3\ninv");
            Assert.Contains("[Build] placed MagicStorageCore at (0, 0, 3)", built);
            Assert.Contains("v1.4.5 Storage Unit tier applied: Basic (6x3 = 18 slots).", built);
            // Exactly one "[Inv] (" line must remain, so building is expected to have used up
            // every other stack the player was given.
            Assert.Single(built.Split('\n'), l => l.StartsWith("[Inv] ("));
            Assert.Contains("grid 4x4", game.Run("chest 0 0 3"));
            Assert.Contains("grid 6x3", game.Run("chest 3 0 3"));
            string refused = game.Run("place MagicStorageUnit -3 0 3\nchest -3 0 3");
            Assert.Contains("[Build] missing materials for MagicStorageUnit", refused);
            Assert.Contains("[Chest] nothing at", refused);
        }

        [Fact]
        public void CoreHoverShowsOpenKeyAndBlocksTheChestWhileAPlainChestOpens()
        {
            using var game = new Game();
            game.Run("spawn MagicStorageCore 0 0 3\nspawn piece_chest_wood -3 0 3");
            Assert.Contains("[Hover] Storage Core | [G] Open Magic Storage", game.Run("look 0 0.5 3"));
            string core = game.Run("interact");
            // Interacting with the core must return False and open no inventory; the hover text
            // points to the G key instead, while the plain chest next to it still opens.
            Assert.Contains("[Interact] MagicStorageCore(Clone): False", core);
            Assert.DoesNotContain("[Inventory] opened", core);
            Assert.Contains("[Inventory] opened Chest (5x2)", game.Run("look -3 0.5 3\ninteract"));
        }

        [Fact]
        public void NetworkIdIsWrittenOnceAndKeptAcrossReload()
        {
            using var game = new Game();
            game.Run("spawn MagicStorageCore 0 0 3");
            var core = Object.FindObjectsByType<StorageCore>(FindObjectsSortMode.None).Single();
            var zdo = core.GetComponent<ZNetView>().GetZDO();
            string id = zdo.GetString(StorageCore.NetworkIdZdoKey);
            Assert.Matches("^[0-9a-f]{32}$", id);
            // The owner is changed before NetworkId is read, so the test checks that reading an id
            // already stored neither rewrites it nor takes ownership back.
            zdo.SetOwner(2);
            Assert.Equal(id, core.NetworkId);
            Assert.Equal(2, zdo.GetOwner());
            game.Run("reload");
            Assert.Equal(id, Object.FindObjectsByType<StorageCore>(FindObjectsSortMode.None).Single().NetworkId);
        }

        [Fact]
        public void NonOwnerClaimsTheCoreBeforeMintingAnId()
        {
            using var game = new Game();
            game.Run("spawn MagicStorageCore 0 0 3");
            var core = Object.FindObjectsByType<StorageCore>(FindObjectsSortMode.None).Single();
            var zdo = core.GetComponent<ZNetView>().GetZDO();
            // Clearing the stored id and handing the ZDO to peer 2 forces a new id; reading
            // NetworkId must first claim ownership back for the local peer 1, then store the id it
            // returns.
            zdo.Set(StorageCore.NetworkIdZdoKey, "");
            zdo.SetOwner(2);
            string id = core.NetworkId;
            Assert.Equal(1, zdo.GetOwner());
            Assert.Equal(id, zdo.GetString(StorageCore.NetworkIdZdoKey));
        }
    }
}
