/*
 * Tests depositing from the player's inventory into a Magic Storage network through cursor drops,
 * ctrl-click, split, Deposit All and its report, Sync Stacks, favourites, stale-source refusal,
 * rollback and merge rules. Each test opens its own Game in a using block and drives it with text
 * commands that spawn pieces, give items and click the UI. It then checks both the returned
 * transcript and the real inventory and network counts. Call reaches private static StorageNetwork
 * helpers through reflection, and Core returns the one core in the scene.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace MagicStorageValheim.Tests
{
    public class DepositTests
    {
        /// <summary>
        /// Spawns a core and one unit three metres apart, looks at the core and presses G to open
        /// the window, so the UI-driven tests append it after their give commands.
        /// </summary>
        const string OpenCore = "spawn MagicStorageCore 0 0 3\nspawn MagicStorageUnit 3 0 3\nlook 0 0.5 3\nkey G";
        // With two stacks deposited into the core (Stone 30 and one other), fills the rest of the network.
        const string FillNetwork = "put 0 0 3 Stone 720\nput 3 0 3 Stone 900";

        /// <summary>
        /// Looks up a non-public static StorageNetwork method by name and invokes it. The caller
        /// casts the boxed result, as the bool casts below do.
        /// </summary>
        static object Call(string name, params object[] args) =>
            typeof(StorageNetwork).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        /// <summary>
        /// Single throws unless exactly one StorageCore exists, so every test that calls this
        /// spawns exactly one core.
        /// </summary>
        static StorageCore Core() => Object.FindObjectsByType<StorageCore>(FindObjectsSortMode.None).Single();

        [Fact]
        public void CursorDropCtrlClickAndSplitMoveIntoTheNetworkAndAFullNetworkKeepsTheStack()
        {
            using var game = new Game();
            game.Run("give Resin 5 0 1\ngive Stone 30 1 1\ngive Resin 7 2 1\n" + OpenCore);
            // Picking Resin and clicking at 300,800 drops the cursor stack onto the storage
            // window. The following DragItem check shows the cursor is emptied afterwards.
            Assert.Contains("v0.1.38 transfer: deposited '$item_resin' from player inventory.", game.Run("pick Resin\nclick 300 800"));
            Assert.Null(InventoryGui.instance.DragItem);
            Assert.Contains("v1.2.0 quick deposit: moved '$item_stone' into Magic Storage.", game.Run("ctrlclick Stone"));
            game.Run("split Resin 2");
            var inv = Player.m_localPlayer.GetInventory();
            // The counts follow from 5 Resin dropped plus 2 split off the 7-stack, leaving 5 held
            // and 7 stored, while ctrl-click moved all 30 Stone.
            Assert.Equal(0, inv.CountItems("$item_stone"));
            Assert.Equal(5, inv.CountItems("$item_resin"));
            Assert.Equal(7, StorageNetwork.Count(Core(), "$item_resin"));
            Assert.Equal(30, StorageNetwork.Count(Core(), "$item_stone"));

            // Once FillNetwork has run, the network has no room, so the 10 freshly given Stone
            // have nowhere to go.
            game.Run(FillNetwork + "\ngive Stone 10 1 1");
            string full = game.Run("ctrlclick Stone");
            // A full network first triggers one rediscovery and a guarded retry. Then it shows the
            // full message, and the 10 Stone stay in the inventory.
            Assert.Contains("rediscovering the network once before a guarded retry", full);
            Assert.Contains("[TopLeft] Magic Storage is full", full);
            Assert.Equal(10, inv.CountItems("$item_stone"));
        }

        [Fact]
        public void DepositAllProtectsHotbarEquippedAndFavouriteAndReportsFailuresFirst()
        {
            using var game = new Game();
            // Wood sits on row 0, the hotbar row, the Club is equipped and the Raspberries are
            // made favourite by alt-click. That leaves only Stone 30 and Resin 5 to move: 30 + 5 =
            // 35 stored, 3 protected.
            game.Run("give Wood 20 0 0\ngive Club 1 0 1\nequip Club\ngive Raspberry 4 1 1\ngive Stone 30 2 1\ngive Resin 5 3 1\n" + OpenCore + "\naltclick Raspberry");
            string all = game.Run("click Deposit All\nscreen");
            Assert.Contains("[TopLeft] Magic Storage: stored 35; 0 failed, 3 protected. See Deposit Report.", all);
            Assert.Contains("Stored 35 items  |  Failed 0 stack(s)  |  Protected 3 stack(s)", all);
            // The screen dump quotes each report entry, hence the escaped quotes around every
            // expected string.
            foreach (string entry in new[] { "PROTECTED — Wood x20", "hotbar row (protected)", "PROTECTED — Club x1",
                "equipped (protected)", "PROTECTED — Raspberries x4", "favourite (protected)" })
                Assert.Contains($"\"{entry}\"", all);
            var inv = Player.m_localPlayer.GetInventory();
            // Only the three protected stacks remain, in their original order.
            Assert.Equal(new[] { "$item_wood", "$item_club", "$item_raspberries" }, inv.GetAllItems().Select(i => i.m_shared.m_name));
            Assert.Equal(30, StorageNetwork.Count(Core(), "$item_stone"));

            // Closing the second Close button hides the report. Reopening it through Deposit
            // Report needs one frame before the window shows in the dump.
            Assert.DoesNotContain("Deposit All — complete report", game.Run("click Close @2\nscreen"));
            Assert.Contains("Deposit All — complete report", game.Run("click Deposit Report\nframes 1\nscreen"));

            // With the network filled, the 10 Stone at row 1 is the only unprotected stack, so it
            // fails instead of moving.
            game.Run("click Close @2\n" + FillNetwork + "\ngive Stone 10 2 1");
            string failed = game.Run("click Deposit All\nscreen");
            Assert.Contains("Stored 0 items  |  Failed 1 stack(s)  |  Protected 3 stack(s)", failed);
            int failedAt = failed.IndexOf("\"FAILED — Stone x10\"");
            // Failed entries are listed ahead of protected ones in the report.
            Assert.True(failedAt >= 0 && failedAt < failed.IndexOf("\"PROTECTED — Wood x20\""));
            Assert.Equal(10, inv.CountItems("$item_stone"));
        }

        [Fact]
        public void SyncStacksMergesWithinAUnitAndASecondRunSavesNothing()
        {
            using var game = new Game();
            // Three Wood stacks of 20, 15 and 10 in separate slots of the unit merge into one
            // stack of 45, freeing 2 slots.
            game.Run(OpenCore + "\nput 3 0 3 Wood 20 0 0\nput 3 0 3 Wood 15 1 0\nput 3 0 3 Wood 10 2 0");
            Assert.Contains("[TopLeft] Sync Stacks: freed 2 slots.", game.Run("click Sync Stacks"));
            Assert.Single(game.Run("chest 3 0 3").Split('\n'), l => l.Contains(" Wood x"));

            var zdo = Object.FindObjectsByType<StorageUnit>(FindObjectsSortMode.None).Single().GetComponent<ZNetView>().GetZDO();
            Assert.Contains("Wood|45|", zdo.GetString("items"));
            // Overwriting the saved items with a marker shows whether the second run writes
            // anything. With nothing to merge it frees 0 slots and leaves the marker untouched.
            zdo.Set("items", "unsaved");
            Assert.Contains("[TopLeft] Sync Stacks: freed 0 slots.", game.Run("click Sync Stacks"));
            Assert.Equal("unsaved", zdo.GetString("items"));
        }

        [Fact]
        public void AltClickTogglesFavouriteWithFramesAndEquippedItemsArePickedNormally()
        {
            using var game = new Game();
            // Raspberries go on row 1, outside the hotbar, and Resin on row 0, inside it, so the
            // two get different frames when favourited.
            game.Run("give Raspberry 4 1 1\ngive Resin 3 2 0\ngive Club 1 0 1\nequip Club\n" + OpenCore);
            Assert.Contains("[TopLeft] ★ Favourite: Deposit All will ignore this stack", game.Run("altclick Raspberry"));
            game.Run("altclick Resin");
            string inv = game.Run("inv");
            Assert.Contains("(1,1) Raspberry \"Raspberries\" x4 q1 favourite [grid frame]", inv);
            // A favourite on the hotbar row gets a hotbar frame in addition to the grid frame.
            Assert.Contains("(2,0) Resin \"Resin\" x3 q1 favourite [grid frame] [hotbar frame]", inv);
            Assert.Contains("[TopLeft] Favourite removed", game.Run("altclick Raspberry"));
            Assert.DoesNotContain("Raspberries\" x4 q1 favourite", game.Run("inv"));
            // Alt-click on an equipped item does not toggle favourite. It picks the Club up onto
            // the cursor instead.
            string club = game.Run("altclick Club");
            Assert.Contains("[Cursor] Club x1", club);
            Assert.DoesNotContain("Favourite", club);
        }

        [Fact]
        public void StaleSourceStacksAreRefusedWithNothingMoved()
        {
            using var game = new Game();
            // The Resin is picked onto the cursor and then removed from the inventory directly.
            // The drag therefore points at an item the inventory no longer holds.
            game.Run("give Resin 5 0 1\ngive Stone 10 1 1\n" + OpenCore + "\npick Resin");
            var inv = Player.m_localPlayer.GetInventory();
            var resin = inv.GetAllItems().Single(i => i.m_shared.m_name == "$item_resin");
            inv.RemoveItem(resin);
            Assert.Contains("Stale InventoryGui drag rejected for '$item_resin'", game.Run("click 300 800"));
            Assert.Null(InventoryGui.instance.DragItem);

            var stone = inv.GetAllItems().Single(i => i.m_shared.m_name == "$item_stone");
            // Both calls are refused: one asks for 11 from a 10-stack, and the other deposits a
            // clone that is not in the inventory. The Stone stays at 10 and the network stays
            // empty.
            Assert.False(StorageNetwork.DepositItemAmount(Core(), stone, inv, 11));
            Assert.False(StorageNetwork.DepositItem(Core(), stone.Clone(), inv));
            Assert.Equal(10, stone.m_stack);
            Assert.Empty(StorageNetwork.AllItems(Core()));
        }

        [Fact]
        public void DepositAllReasonsAndAStaleStackStopTheBatch()
        {
            using var game = new Game();
            game.Run("spawn MagicStorageCore 0 0 3");
            // A detached 8x4 inventory is filled by adding straight to its item list, so stacks
            // keep the exact positions and odd states set below.
            var inv = new Inventory("test", null, 8, 4);
            // With m_shared cleared, this Stone has no metadata and is reported as "unknown item
            // metadata".
            var noMeta = Game.Item("Stone", 1, 1, 1); noMeta.m_shared = null;
            var club = Game.Item("Club", 1); club.m_equipped = true;
            var favHotbar = Game.Item("Raspberry", 2, 1, 0); FavoriteSystem.Toggle(favHotbar);
            var fav = Game.Item("Raspberry", 3, 2, 1); FavoriteSystem.Toggle(fav);
            var resin = Game.Item("Resin", 5, 4, 1);
            // The zero stack counts as stale: the batch stops before the Resin after it.
            inv.GetAllItems().AddRange(new[] { noMeta, club, favHotbar, fav, Game.Item("Stone", 0, 3, 1), resin });

            Assert.Equal(0, StorageNetwork.DepositAll(Core(), inv));
            var report = StorageNetwork.LastDepositAllReport;
            Assert.Equal(new[] { "unknown item metadata", "equipped (protected)", "hotbar row (protected)", "favourite (protected)", "stale source: no transfer attempted" },
                report.Entries.Select(e => e.Reason));
            // Protected counts cover the metadata-less Stone too: 1 Stone + 1 Club + 2 + 3
            // Raspberries = 7 items in 4 stacks. Only the zero stack counts as failed.
            Assert.Equal(4, report.ProtectedStacks);
            Assert.Equal(7, report.ProtectedItems);
            Assert.Equal(1, report.FailedStacks);
            Assert.True(report.StoppedForSafety);
            // The stale stop leaves the Resin behind it in the inventory and puts nothing into the
            // core.
            Assert.Contains(resin, inv.GetAllItems());
            Assert.Empty(StorageNetwork.AllItems(Core()));
        }

        [Fact]
        public void RollbackRemovesOnlyThisDepositsDelta()
        {
            using var game = new Game();
            // Before the deposit, the core holds Stone 30 and Wood 10.
            game.Run("spawn MagicStorageCore 0 0 3\nput 0 0 3 Stone 30 0 0\nput 0 0 3 Wood 10 1 0");
            var container = Core().Container;
            var inv = container.GetInventory();
            // Snapshots each existing item object with its stack count. Rollback compares against
            // this to find what the deposit added.
            var before = inv.GetAllItems().ToDictionary(i => i, i => i.m_stack);
            // The deposit adds 5 Stone and 2 Resin, a delta of 7 items.
            inv.AddItem(Game.Item("Stone", 5));
            inv.AddItem(Game.Item("Resin", 2));

            // An expected count of 6 does not match the 7-item delta, so the rollback refuses and
            // both stacks stay as they are.
            Assert.False((bool)Call("RollBackCommittedDeposit", container, before, 6));
            Assert.Equal(35, inv.CountItems("$item_stone"));
            Assert.Equal(2, inv.CountItems("$item_resin"));

            var zdo = container.GetComponent<ZNetView>().GetZDO();
            // Clearing the saved items lets the following assertions prove that a successful
            // rollback writes the ZDO again.
            zdo.Set("items", "");
            // With the matching count of 7, only the delta is removed: Stone back to 30, Wood
            // untouched at 10, Resin gone, and the result saved.
            Assert.True((bool)Call("RollBackCommittedDeposit", container, before, 7));
            Assert.Equal(30, inv.CountItems("$item_stone"));
            Assert.Equal(10, inv.CountItems("$item_wood"));
            Assert.Equal(0, inv.CountItems("$item_resin"));
            Assert.StartsWith("Stone|30|", zdo.GetString("items"));

            inv.AddItem(Game.Item("Resin", 2));
            // With the ZDO owned by id 2, the rollback is refused even though 2 matches the new
            // Resin delta.
            zdo.SetOwner(2);
            Assert.False((bool)Call("RollBackCommittedDeposit", container, before, 2));
            Assert.Equal(2, inv.CountItems("$item_resin"));
        }

        [Fact]
        public void MergeRefusesEquippedOrCustomDataStacksAndFailurePrefixesStopOrRetry()
        {
            using var game = new Game();
            var a = Game.Item("Wood", 10);
            var b = Game.Item("Wood", 20);
            // Two plain Wood stacks may merge. An equipped flag on both, or a favourite mark on
            // one, blocks the merge.
            Assert.True((bool)Call("CanSafelyMerge", a, b));
            a.m_equipped = b.m_equipped = true;
            Assert.False((bool)Call("CanSafelyMerge", a, b));
            a.m_equipped = b.m_equipped = false;
            FavoriteSystem.Toggle(b);
            Assert.False((bool)Call("CanSafelyMerge", a, b));

            // Failure strings are classified by their prefix. An AddItem exception aborts with no
            // retry, a CanAddItem refusal allows a retry after refresh, and null or empty does
            // neither.
            bool Abort(string f) => (bool)Call("MustAbortAfterFailure", f);
            bool Retry(string f) => (bool)Call("MayRetryAfterRefresh", f);
            Assert.True(Abort("destination AddItem exception: boom"));
            Assert.False(Retry("destination AddItem exception: boom"));
            Assert.False(Abort("destination AddItem refused stack (CanAddItem=False)"));
            Assert.True(Retry("destination AddItem refused stack (CanAddItem=False)"));
            Assert.False(Abort(null));
            Assert.False(Retry(""));
        }
    }
}
