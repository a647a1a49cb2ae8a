/*
 * Starts a Game, which loads the plugin, then checks the load log line, the default config values,
 * the build-menu costs of the core and unit, and the registered recipes.
 */
using System.Linq;
using Xunit;

namespace MagicStorageValheim.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void LoadWritesDefaultsPatchesAndRegistersPiecesAndRecipes()
        {
            using var game = new Game();
            Assert.Contains("[Info   :Magic Storage] Magic Storage 1.4.9 loaded: 20 Harmony patch classes applied", game.Transcript);
            string cfg = game.ConfigText;
            foreach (var line in new[] { "NetworkRadius = 30", "RepairOnDeposit = true", "OpenKey = G", "X = 8", "Y = -1", "Width = 860", "Height = 600" })
                Assert.Contains(line, cfg);
            string menu = game.Run("give Hammer 1\nequip Hammer\nbuildmenu");
            Assert.Contains("[Build] MagicStorageCore \"Storage Core\" (Misc): FineWood 10, Ruby 2, TrophyDeer 1", menu);
            Assert.Contains("[Build] MagicStorageUnit \"Storage Unit\" (Misc): Wood 20, Stone 20", menu);
            // Recipes are matched by the MagicStorage prefab name prefix. Sorting the names makes
            // the check independent of registration order, and every recipe must use the
            // workbench.
            var recipes = ObjectDB.instance.m_recipes.Where(r => r.m_item.name.StartsWith("MagicStorage")).ToList();
            Assert.Equal(new[] { "MagicStorageHammer", "MagicStorageWirelessRemote" }, recipes.Select(r => r.m_item.name).OrderBy(n => n));
            Assert.All(recipes, r => Assert.Equal("$piece_workbench", r.m_craftingStation.m_name));
        }
    }
}
