/*
 * Exercises the storage window opened from a Storage Core: opening only within reach and not while
 * chat or console is active, browsing, withdrawing, the range display, saving and clamping the
 * window layout, the localized tutorial, item categories and the reach check. Network spawns a
 * core and two units that hold 80 Wood and 10 Stone between them. Open looks at the core and
 * presses G. Screen dumps are searched for quoted labels; At gives a label's position, so
 * comparing positions checks the order in which items are shown.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace MagicStorageValheim.Tests
{
    public class StorageWindowTests
    {
        /// <summary>
        /// The unit at x 3 holds 50 Wood and 10 Stone and the unit at x -3 holds 30 Wood, so a
        /// correct network total for Wood is 80.
        /// </summary>
        const string Network = "spawn MagicStorageCore 0 0 3\nspawn MagicStorageUnit 3 0 3\nspawn MagicStorageUnit -3 0 3\nput 3 0 3 Wood 50\nput 3 0 3 Stone 10\nput -3 0 3 Wood 30";
        const string Open = "look 0 0.5 3\nkey G";
        /// <summary>
        /// This log text is written each time the core window opens, so its absence proves that an
        /// open attempt was refused.
        /// </summary>
        const string Refresh = "Core-open refresh";

        /// <summary>
        /// The text is wrapped in double quotes, so only a whole quoted label matches; the result
        /// is -1 when the label is absent, which is why presence is tested with &gt; 0 or &gt;= 0.
        /// </summary>
        static int At(string screen, string text) => screen.IndexOf("\"" + text + "\"", StringComparison.Ordinal);

        [Fact]
        public void GOpensTheWindowWithInventoryAndHintOnlyFromReachAndWithoutChatOrConsole()
        {
            using var game = new Game();
            game.Run(Network);
            // G is ignored while chat or console input is open.
            Assert.DoesNotContain(Refresh, game.Run("chat on\n" + Open + "\nchat off\nconsole on\n" + Open + "\nconsole off"));
            // From z -12 the core at z 3 is 15 m away, beyond reach, so nothing opens.
            Assert.DoesNotContain(Refresh, game.Run("goto 0 0 -12\n" + Open + "\ngoto 0 0 0"));
            // The first real open rediscovers 3 containers (the core and both units) and 3 stacks,
            // shows the tutorial, clears the HUD hover text and blocks interact while the window
            // holds input.
            string open = game.Run(Open + "\nscreen\ninteract");
            Assert.Contains("v1.4.9 Core-open refresh: rediscovered 3 container(s), 3 stack(s), 0 container(s) requiring attention.", open);
            Assert.Contains("[Center] Magic Storage — Spoiler-Free Tutorial  (? Tutorial)", open);
            Assert.Contains("[Screen] inventory shown", open);
            // The 3 used slots are the three stacks placed by Network.
            Assert.Contains("\"Network: 3 containers   |   Capacity: 3/52 slots   |   Core Range: 30m\"", open);
            Assert.Contains("[Screen] hud hover: \"\"", open);
            Assert.Contains("[Host] input is blocked: interact ignored", open);
            // G closes the window; reopening refreshes again, but the tutorial pops up only on the
            // first open.
            string again = game.Run("key G\n" + Open);
            Assert.Contains(Refresh, again);
            Assert.DoesNotContain("[Center]", again);
        }

        [Fact]
        public void BrowsingSortsFiltersSearchesAndShowsDetails()
        {
            using var game = new Game();
            game.Run(Network + "\n" + Open);
            string all = game.Run("screen");
            // Both the count labels and the names are in ascending order, Stone's 10 before Wood's
            // 80.
            Assert.True(At(all, "10x") >= 0 && At(all, "10x") < At(all, "80x"));
            Assert.True(0 < At(all, "Stone") && At(all, "Stone") < At(all, "Wood"));
            // Food hides both materials and Materials shows both, so the category filter is
            // applied before rendering.
            string food = game.Run("click Food\nscreen");
            Assert.True(At(food, "Wood") < 0 && At(food, "Stone") < 0);
            string materials = game.Run("click Materials\nscreen");
            Assert.True(At(materials, "Wood") > 0 && At(materials, "Stone") > 0);
            // Searching "sto" keeps Stone and drops Wood; a bare type later clears the search
            // before hovering.
            string search = game.Run("type sto\nscreen");
            Assert.True(At(search, "Stone") > 0 && At(search, "Wood") < 0);
            string details = game.Run("type\nhover Wood\nscreen");
            // The details pane joins its lines with " | ", and Stored 80 is the total over both
            // units, not one container's count.
            Assert.Contains("\"<b>Wood</b> | Wood, as found in the world. |  | Weight: <color=orange>100.0</color> |  | Stored: 80\"", details);
        }

        [Fact]
        public void ClickShiftClickAndDragOutWithdrawWhileAFullInventoryGetsNothing()
        {
            using var game = new Game();
            game.Run(Network + "\n" + Open);
            // A plain click withdraws one Wood into inventory slot (0,0) and lowers the stored
            // count from 80 to 79.
            string one = game.Run("click Wood\ninv\nscreen");
            Assert.Contains("[Inv] (0,0) Wood \"Wood\" x1 q1", one);
            Assert.True(At(one, "79x") > 0);
            // Shift-click withdraws 50: 49 fill the existing stack to 50 and the last one starts a
            // new stack at (1,0), leaving 29 stored.
            string stack = game.Run("click Wood shift\ninv");
            Assert.Contains("[Inv] (0,0) Wood \"Wood\" x50 q1", stack);
            Assert.Contains("[Inv] (1,0) Wood \"Wood\" x1 q1", stack);
            // Dropping at (1800,500), outside the window, withdraws one more, so (1,0) becomes x2.
            Assert.Contains("[Inv] (1,0) Wood \"Wood\" x2 q1", game.Run("drag Wood 1800 500\ninv"));
            // Dropping at (700,900), inside the window, withdraws nothing: the inventory stays at
            // x2 and 80-1-50-1 = 28 remain stored.
            string inside = game.Run("drag Wood 700 900\ninv\nscreen");
            Assert.Contains("[Inv] (1,0) Wood \"Wood\" x2 q1", inside);
            Assert.True(At(inside, "28x") > 0);
            // The extra Wood and Stone fill the player inventory, so the next click can withdraw
            // nothing and the stored 28 is unchanged.
            game.Run("give Wood 48\n" + string.Concat(Enumerable.Repeat("give Stone 50\n", 30)));
            string full = game.Run("click Wood\nscreen");
            Assert.Contains("[TopLeft] Inventory full or item unavailable.", full);
            Assert.True(At(full, "28x") > 0);
        }

        [Fact]
        public void RangeButtonTogglesTheRingAndFogWall()
        {
            using var game = new Game();
            game.Run(Network + "\n" + Open);
            // The button label shows the current state: clicking "Range OFF" switches it to "Range
            // ON", enables a 96-point ring of radius 30 and adds the fog wall child, and switching
            // it off disables the ring and removes the wall.
            string on = game.Run("click Range OFF\nscreen\nchest 0 0 3");
            Assert.True(At(on, "Range ON") > 0);
            Assert.Contains("[Chest] child MagicStorageRange line enabled, 96 points, radius 30", on);
            Assert.Contains("[Chest] child MagicStorageRangeFogWall", on);
            string off = game.Run("click Range ON\nscreen\nchest 0 0 3");
            Assert.True(At(off, "Range OFF") > 0);
            Assert.Contains("[Chest] child MagicStorageRange line disabled", off);
            Assert.DoesNotContain("MagicStorageRangeFogWall", off);
        }

        [Fact]
        public void WindowMovesResizesResetsAndClosesThreeWays()
        {
            using var game = new Game();
            game.Run(Network + "\n" + Open);
            // Dragging the title moves the window and dragging ↘ resizes it; the resulting
            // rectangle is written to config as X, Y, Width and Height.
            string moved = game.Run("drag Magic Storage 400 200\ndrag ↘ 1500 1000\nscreen\nconfig");
            Assert.Contains("[Screen] Window [30,166.5,1484,847.5]", moved);
            foreach (var line in new[] { "X = 30\n", "Y = 166.5\n", "Width = 1484\n", "Height = 847.5" }) Assert.Contains(line, moved);
            // Every close path releases the input block so interact works again, and reopening
            // restores the moved rectangle rather than the default.
            foreach (var close in new[] { "click Close", "key Escape", "key G" })
            {
                string closed = game.Run(close + "\nscreen\ninteract");
                Assert.Contains("UI: closed; Jotunn gameplay input block released.", closed);
                Assert.DoesNotContain("inventory shown", closed);
                Assert.Contains("[Interact] MagicStorageCore(Clone): False", closed);
                Assert.Contains("[Screen] Window [30,166.5,1484,847.5]", game.Run(Open + "\nscreen"));
            }
            // Reset UI restores the default rectangle and also overwrites the saved config values.
            string reset = game.Run("click Reset UI\nscreen\nconfig");
            Assert.Contains("[Screen] Window [8,367.2,860,600]", reset);
            foreach (var line in new[] { "X = 8\n", "Width = 860\n", "Height = 600" }) Assert.Contains(line, reset);
        }

        [Fact]
        public void HelpShowsTheTutorialInEnglishFrenchAndGermanAndCloses()
        {
            using var game = new Game();
            game.Run(Network + "\n" + Open);
            // The tutorial is re-rendered when the game language changes while it is open; closing
            // it returns to the item list.
            string english = game.Run("click ? Tutorial\nscreen");
            Assert.Contains("\"Spoiler-Free Tutorial\"", english);
            Assert.Contains("\"Getting Started\"", english);
            Assert.Contains("\"Bien démarrer\"", game.Run("lang French\nscreen"));
            string german = game.Run("lang German\nscreen");
            Assert.Contains("\"Spoilerfreies Tutorial\"", german);
            Assert.Contains("\"<b>Erste Schritte</b> | Magic Storage wird", german);
            string back = game.Run("lang English\nclick Close\nscreen");
            Assert.True(At(back, "80x") > 0 && At(back, "Getting Started") < 0);
        }

        [Fact]
        public void StoredItemsAreSummedAcrossEveryContainerAndSortedByShownName()
        {
            using var game = new Game();
            // Wood lies in all three containers, 5+50+7+30 = 92, and the 6 used slots count each
            // stack separately, including two Wood stacks in the unit at x 3.
            game.Run("spawn MagicStorageCore 0 0 3\nspawn MagicStorageUnit 3 0 3\nspawn MagicStorageUnit -3 0 3\n" +
                     "put 0 0 3 Wood 5\nput 3 0 3 Wood 50\nput 3 0 3 Wood 7\nput -3 0 3 Wood 30\nput 3 0 3 Bronze 2\nput -3 0 3 ElderBark 4");
            string screen = game.Run(Open + "\nscreen");
            Assert.True(At(screen, "92x") > 0);
            Assert.Contains("Capacity: 6/52 slots", screen);
            // Ancient Bark ($item_elderbark) sorts before Bronze by its shown name, not its key.
            int bark = At(screen, "Ancient Bark"), bronze = At(screen, "Bronze"), wood = At(screen, "Wood");
            Assert.True(bark > 0 && bark < bronze && bronze < wood);
        }

        [Fact]
        public void CategoryButtonsGroupEachItemType()
        {
            using var game = new Game();
            string[] items = { "Raspberry", "MeadTasty", "Club", "ArmorLeatherChest", "Hammer", "TrophyDeer" };
            // Each item is placed once in the core, one item for each category button.
            game.Run("spawn MagicStorageCore 0 0 3\n" + string.Join("\n", items.Select(i => $"put 0 0 3 {i} 1")) + "\n" + Open);
            string[] names = { "Raspberries", "Tasty Mead", "Club", "Leather Tunic", "Hammer", "Deer Trophy" };
            // Shown clicks a category and lists, in the order of names, those found on screen, so
            // each assert proves the category holds exactly that one item.
            string Shown(string category) { string screen = game.Run($"click {category}\nscreen"); return string.Join(",", names.Where(n => At(screen, n) > 0)); }
            Assert.Equal("Raspberries", Shown("Food"));
            Assert.Equal("Club", Shown("Weapons"));
            Assert.Equal("Leather Tunic", Shown("Armor"));
            Assert.Equal("Hammer", Shown("Tools"));
            Assert.Equal("Deer Trophy", Shown("Trophies"));
            // Tasty Mead falls under Misc, not Food.
            Assert.Equal("Tasty Mead", Shown("Misc"));

            // ItemCategory is private and static, so it is reached by reflection; Ammo items get
            // their own "Ammo" category.
            var category = typeof(StorageGui).GetMethod("ItemCategory", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal("Ammo", category.Invoke(null, new object[] { new ItemDrop.ItemData { m_shared = new ItemDrop.SharedData { m_itemType = ItemDrop.ItemType.Ammo } } }));
        }

        [Fact]
        public void LayoutIsClampedToTheScreen()
        {
            using var game = new Game();
            // Oversized config values are clamped: X 16 plus width 1904 ends at 1920, height 100
            // is raised to 450, and Y 630 plus 450 ends at 1080.
            game.Run("spawn MagicStorageCore 0 0 3\nset Window X 5000\nset Window Y 5000\nset Window Width 5000\nset Window Height 100");
            Assert.Contains("[Screen] Window [16,630,1904,450]", game.Run(Open + "\nscreen"));
            game.Run("click Reset UI");
            // Dragging past the bottom-right corner stops where the default 860x600 window ends at
            // 1060+860 = 1920 and 480+600 = 1080; resizing past the edge leaves the size
            // unchanged, and the clamped X is saved.
            Assert.Contains("[Screen] Window [1060,480,860,600]", game.Run("drag Magic Storage 1910 1070\nscreen"));
            Assert.Contains("[Screen] Window [1060,480,860,600]", game.Run("drag ↘ 1915 1075\nscreen"));
            Assert.Contains("X = 1060\n", game.ConfigText);
        }

        [Fact]
        public void ReachIsTheNearestColliderPointWithinTheInteractDistanceClampedToThreeToSix()
        {
            using var game = new Game();
            game.Run("spawn MagicStorageCore 0 0 3");
            var core = UnityEngine.Object.FindObjectsByType<StorageCore>(FindObjectsSortMode.None).Single();
            var player = Player.m_localPlayer;
            // Sets the interact distance, moves the player along z and asks whether the core is
            // within reach.
            bool Reach(float distance, float z)
            {
                player.m_maxInteractDistance = distance;
                player.transform.position = new Vector3(0, 0, z);
                return StorageGui.IsCoreWithinInteractReach(player, core);
            }
            // The collider's face is at z 2.5, y 0..1; the eye is 1.6 m up.
            Assert.True(Reach(5, -2f));     // face 4.54 m, pivot 5.25 m
            Assert.False(Reach(5, -3f));    // face 5.53 m
            Assert.True(Reach(1, -0.4f));   // 1 counts as 3: face 2.96 m
            Assert.False(Reach(1, -0.6f));  // face 3.16 m
            Assert.True(Reach(100, -3f));   // 100 counts as 6
            Assert.False(Reach(100, -3.6f)); // face 6.13 m
        }
    }
}
