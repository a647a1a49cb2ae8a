/*
 * Tests crafting, upgrading and repair from the storage window through scripted command runs.
 * Network spawns a core at (0, 0, 3) and one unit at (3, 0, 3), Open aims at the core and presses
 * G, and Plugin makes Impactful Skills present. The checks cover materials counted from the
 * inventory and storage together, skill XP, refusals on stale storage or a full inventory, repair
 * on deposit, and the Impactful Skills cooking streak. RecipeOf and Req reach into ObjectDB so
 * tests can read and change recipes directly.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagicStorageValheim.Tests
{
    public class CraftingTests
    {
        const string Network = "spawn MagicStorageCore 0 0 3\nspawn MagicStorageUnit 3 0 3\n";
        const string Open = "look 0 0.5 3\nkey G\n";
        /// <summary>
        /// Runs that include this line expect "Impactful Skills detected" and the streak-based
        /// cooking XP; runs without it expect "not detected" and the plain +0.25 XP.
        /// </summary>
        const string Plugin = "plugin com.example.impactfulskills ImpactfulSkills\n";

        /// <summary>
        /// Returns the live recipe object whose output is the named prefab's item, so changes made
        /// to it show up in the game's next screens.
        /// </summary>
        static Recipe RecipeOf(string prefab)
            => ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData);

        /// <summary>
        /// The requirement points at the prefab's ItemDrop; amount applies at quality 1, perLevel
        /// feeds the upgrade amount, and upgrader sets m_upgraderResource.
        /// </summary>
        static Piece.Requirement Req(string prefab, int amount, int perLevel, bool upgrader = false)
            => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = perLevel, m_upgraderResource = upgrader };

        [Fact]
        public void CraftingTabCraftsFromInventoryThenStorageAndAwardsSkillXp()
        {
            using var game = new Game();
            string tab = game.Run(Network + "spawn piece_workbench 5 0 0 1\nspawn piece_cauldron -5 0 0 1\nput 3 0 3 Wood 30\n" +
                "give Wood 2\ngive Resin 1\ngive Raspberry 8\n" + Open + "click Crafting\nscreen");
            // "Wood 32/6" is the 2 carried plus the 30 put in the unit, against the club's 6.
            foreach (string label in new[] { "\"All\"", "\"Hand Crafting\"", "\"Workbench Lv. 1\"", "\"Cauldron Lv. 1\"", "\"Wood 32/6\"", "\"Raspberries 8/8\"" })
                Assert.Contains(label, tab);

            string club = game.Run("click Craft @2\ninv\nchest 3 0 3\nskills");
            Assert.Contains("Magic Storage craft XP: +0.25 Crafting.", club);
            Assert.Contains("Club \"Club\" x1 q1", club);
            Assert.DoesNotContain("Wood \"Wood\"", club);
            // The club's 6 wood come from the 2 carried first, then 4 of the 30 stored, leaving 30
            // - 4 = 26 in the unit's first slot and no wood in the inventory.
            Assert.Contains("(0,0) Wood x26", club);
            Assert.Contains("[Skill] Crafting 0.25", club);

            string jam = game.Run("click Craft @3\nskills\nscreen");
            Assert.Contains("Impactful Skills not detected", jam);
            Assert.Contains("Magic Storage craft XP: +0.25 Cooking.", jam);
            Assert.Contains("[Skill] Cooking 0.25", jam);
            // The jam used all 8 raspberries, so the window must show 0/8, a disabled Craft button
            // and the missing-materials note.
            Assert.Contains("\"Raspberries 0/8\"", jam);
            Assert.Contains("\"Craft\" (disabled)", jam);
            Assert.Contains("\"Missing materials\"", jam);

            // The 1450 stone are expected to fill the inventory, so the club craft is refused:
            // storage still holds 26 wood and only one club exists.
            string full = game.Run("give Stone 1450\nclick Craft @2\nchest 3 0 3");
            Assert.Contains("[TopLeft] Inventory full", full);
            Assert.Contains("(0,0) Wood x26", full);
            Assert.Single(game.Run("inv").Split('\n'), l => l.Contains("Club \"Club\""));
        }

        [Fact]
        public void UpgradeTabRaisesQualityAndRefillsDurability()
        {
            using var game = new Game();
            string tab = game.Run(Network + "spawn piece_workbench 5 0 0 1\nput 3 0 3 Wood 30\ngive Wood 8\ngive Club 1\ndamage Club 40\n" +
                Open + "click Upgrade\nscreen");
            Assert.Contains("\"Stations in range: Workbench 1\"", tab);
            Assert.Contains("\"Club  quality 1 → 2  (Workbench)\"", tab);
            // 8 wood carried plus 30 stored gives 38, against 9 for the step to quality 2.
            Assert.Contains("\"Wood 38/9\"", tab);

            string up = game.Run("click Upgrade @2\ninv\nchest 3 0 3");
            Assert.Contains("[TopLeft] Upgraded Club to quality 2", up);
            // Quality 2 gives a maximum of 150 (the quality-1 maximum of 100 plus 50 for one
            // level), and the earlier damage of 40 is fully refilled.
            Assert.Contains("Club \"Club\" x1 q2 durability 150/150", up);
            Assert.DoesNotContain("Wood \"Wood\"", up);
            // The upgrade's 9 wood take all 8 carried, then 1 stored, leaving 29.
            Assert.Contains("(0,0) Wood x29", up);
        }

        [Fact]
        public void StorageEmptiedSinceTheLastRefreshCostsNothingAndUpgradesNothing()
        {
            using var game = new Game();
            // Another player takes the stored wood between the window's refreshes.
            static void TakeStoredWood() => Object.FindObjectsByType<StorageUnit>(FindObjectsSortMode.None).Single().Container.GetInventory().RemoveItem("$item_wood", 9);
            game.Run(Network + "spawn piece_workbench 5 0 0 1\nput 3 0 3 Wood 9\ngive Wood 1\ngive Club 1\n" + Open + "click Crafting");
            // The window still shows the 9 stored wood it counted earlier, so crafting must fail
            // on what storage holds now and leave the single carried wood untouched.
            TakeStoredWood();
            string craft = game.Run("click Craft\ninv");
            Assert.Contains("[TopLeft] Missing materials", craft);
            Assert.Contains("Wood \"Wood\" x1 ", craft);

            // The wood is put back and the window gets a second to count it again, so the upgrade
            // below works from a stale count just as the craft did.
            game.Run("put 3 0 3 Wood 9\nclick Upgrade\nwait 1");
            TakeStoredWood();
            string upgrade = game.Run("click Upgrade @2\ninv");
            Assert.Contains("[TopLeft] Missing materials", upgrade);
            Assert.Contains("Club \"Club\" x1 q1", upgrade);
            Assert.Contains("Wood \"Wood\" x1 ", upgrade);
        }

        [Fact]
        public void DepositRepairsOnlyNearAStationAndWhileEnabled()
        {
            using var game = new Game();
            string none = game.Run(Network + "give Club 1\ndamage Club 50\n" + Open + "ctrlclick Club\nchest 0 0 3");
            Assert.DoesNotContain("Repaired", none);
            // With no station in range the deposited club keeps its 50/100 durability.
            Assert.Contains("(0,0) Club x1 q1 durability 50/100", none);

            string near = game.Run("spawn piece_workbench 5 0 0 1\ngive Club 1\ndamage Club 50\nctrlclick Club\nchest 0 0 3");
            Assert.Contains("[TopLeft] Repaired 1 deposited item(s)", near);
            Assert.Contains("(1,0) Club x1 q1 durability 100/100", near);

            string low = game.Run("give ArmorLeatherChest 1\ndamage ArmorLeatherChest 100\nctrlclick ArmorLeatherChest\nchest 0 0 3");
            Assert.DoesNotContain("Repaired", low);
            // A level-1 workbench leaves the leather chest at 100/400; the level-2 workbench
            // spawned next repairs the following deposit to 400/400.
            Assert.Contains("(2,0) ArmorLeatherChest x1 q1 durability 100/400", low);
            string level2 = game.Run("spawn piece_workbench 6 0 0 2\ngive ArmorLeatherChest 1\ndamage ArmorLeatherChest 100\nctrlclick ArmorLeatherChest\nchest 0 0 3");
            Assert.Contains("[TopLeft] Repaired 1 deposited item(s)", level2);
            Assert.Contains("(3,0) ArmorLeatherChest x1 q1 durability 400/400", level2);

            // The core's grid is 4 wide, so after four deposits fill row 0, this fifth one lands
            // at (0,1) and stays at 50/100 because repair is off.
            string off = game.Run("set General RepairOnDeposit false\nscreen\ngive Club 1\ndamage Club 50\nctrlclick Club\nchest 0 0 3");
            Assert.Contains("\"Repair on deposit: OFF\"", off);
            Assert.DoesNotContain("Repaired", off);
            Assert.Contains("(0,1) Club x1 q1 durability 50/100", off);
        }

        [Fact]
        public void ImpactfulSkillsStreakClimbsPerOutputAndCountsVanillaCooking()
        {
            using var game = new Game();
            game.Run(Plugin + Network + "spawn piece_cauldron -5 0 0 1\ngive Raspberry 8\n");
            string first = game.Run(Open + "click Crafting\nclick Craft\nskills");
            Assert.Contains("Impactful Skills detected", first);
            // The first cooking craft starts the streak at 1.0 and raises it to 1.4, and this
            // compat line replaces the plain +0.25 craft XP.
            Assert.Contains("Impactful Skills compat: Magic Storage cooking x4, streak 1.0x -> 1.4x, raw Cooking XP 1.15.", first);
            Assert.DoesNotContain("craft XP: +0.25", first);
            Assert.Contains("[Skill] Cooking 1.15", first);

            // A vanilla QueensJam craft also advances the streak, so the next storage craft starts
            // at 1.8.
            game.Run("key Escape\ngive Raspberry 8\ncraft QueensJam");
            string next = game.Run("give Raspberry 8\n" + Open + "click Crafting\nclick Craft");
            Assert.Contains("cooking x4, streak 1.8x -> ", next);
        }

        [Fact]
        public void CookingStreakIsCappedAtTwoAndResetsAfterTwoMinutes()
        {
            using var game = new Game();
            game.Run(Plugin + Network + "spawn piece_cauldron -5 0 0 1\ngive Raspberry 8\n" + Open + "click Crafting\nclick Craft\n" +
                "key Escape\ngive Raspberry 8\ncraft QueensJam\ngive Raspberry 8\n" + Open + "click Crafting");
            // Two storage crafts and one vanilla craft before this run put the streak at 1.8, and
            // the cap holds it at 2.0 from then on.
            Assert.Contains("streak 1.8x -> 2.0x, raw Cooking XP 1.925.", game.Run("click Craft"));
            Assert.Contains("streak 2.0x -> 2.0x, raw Cooking XP 2.", game.Run("give Raspberry 8\nwait 100\nclick Craft"));
            // 100 s between crafts keeps the streak; 121 s resets it to the starting 1.0 -> 1.4
            // step.
            Assert.Contains("streak 1.0x -> 1.4x, raw Cooking XP 1.15.", game.Run("give Raspberry 8\nwait 121\nclick Craft"));
        }

        [Fact]
        public void RequirementsFollowTheUpgraderFlagAndZeroAmountsAreDropped()
        {
            using var game = new Game();
            game.Run(Network + "spawn piece_workbench 5 0 0 1\nput 3 0 3 Wood 30\nput 3 0 3 Stone 10\ngive Wood 2");
            var club = RecipeOf("Club");
            // Adds 2 stone (1 per level) marked as an upgrader resource, and fine wood with zero
            // amounts that must never be listed.
            club.m_resources = club.m_resources.Concat(new[] { Req("Stone", 2, 1, upgrader: true), Req("FineWood", 0, 0) }).ToArray();

            string craft = game.Run(Open + "click Crafting\nscreen\nclick Craft\nclick Upgrade\nscreen");
            Assert.Contains("\"Wood 32/6\"", craft);
            // After the club craft took 6 of the 32 wood, 26 remain against the upgrade's 9.
            Assert.Contains("\"Wood 26/9\"", craft);
            Assert.DoesNotContain("Stone ", craft);
            Assert.DoesNotContain("Fine Wood", craft);

            // The club's station now counts as an upgrader, so the stone is expected in both tabs
            // and upgrade wood disappears.
            club.m_craftingStation.m_upgrader = true;
            string upgrader = game.Run("key Escape\n" + Open + "click Crafting\nscreen\nclick Upgrade\nscreen\nclick Upgrade @2\ninv\nchest 3 0 3");
            Assert.Contains("\"Stone 10/2\"", upgrader);
            Assert.Contains("\"Stone 10/3\"", upgrader);
            Assert.DoesNotContain("\"Wood 26/", upgrader);
            Assert.Contains("Club \"Club\" x1 q2", upgrader);
            Assert.Contains("Wood x26", upgrader);
            // The upgrade takes 3 of the 10 stone and no wood, so storage ends with 26 wood and 7
            // stone.
            Assert.Contains("Stone x7", upgrader);
        }

        [Fact]
        public void StationBelowLevelOneCountsAsLevelOne()
        {
            using var game = new Game();
            // A workbench spawned at level 0 must be listed and used as level 1, and the club
            // still crafts from the 6 carried wood.
            string tab = game.Run(Network + "spawn piece_workbench 5 0 0 0\ngive Wood 6\n" + Open + "click Crafting\nscreen\nclick Craft\ninv\nclick Upgrade\nscreen");
            Assert.Contains("\"Workbench Lv. 1\"", tab);
            Assert.Contains("Club \"Club\" x1 q1", tab);
            Assert.Contains("\"Stations in range: Workbench 1\"", tab);
        }

        [Fact]
        public void CookingIsDetectedFromFoodOrStationName()
        {
            using var game = new Game();
            var jam = RecipeOf("QueensJam");
            var club = RecipeOf("Club");
            Assert.True(ImpactfulSkillsCompat.IsCookingRecipe(jam));
            Assert.False(ImpactfulSkillsCompat.IsCookingRecipe(club));
            Assert.False(ImpactfulSkillsCompat.IsCookingRecipe(RecipeOf("Torch")));
            // The club recipe counts as cooking when it is given the jam's food item, and a recipe
            // made at the jam's station counts as cooking by station alone.
            Assert.True(ImpactfulSkillsCompat.IsCookingRecipe(club, jam.m_item.m_itemData));

            var atCauldron = ScriptableObject.CreateInstance<Recipe>();
            atCauldron.m_item = club.m_item;
            atCauldron.m_craftingStation = jam.m_craftingStation;
            Assert.True(ImpactfulSkillsCompat.IsCookingRecipe(atCauldron));
        }
    }
}
