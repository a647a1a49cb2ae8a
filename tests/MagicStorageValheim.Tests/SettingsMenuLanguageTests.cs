/*
 * Tests the Open Magic Storage key row in the game's Settings menu, the main-menu tutorial window,
 * and MSLoc text lookup. The lookup falls back across tables and normalises language names.
 * Settings tests press buttons and keys through scripted commands and check both the screen dump
 * and the saved config text.
 */
using System.Linq;
using Xunit;

namespace MagicStorageValheim.Tests
{
    public class SettingsMenuLanguageTests
    {
        /// <summary>
        /// Screen-dump prefix of the Open key's button label. Tests append "G", "H" or "..." to it
        /// to read the current binding.
        /// </summary>
        const string KeyButton = "[Screen] ui MagicStorage_Open_Keybind/KeyButton: ";

        [Fact]
        public void SettingsRowRebindsTheOpenKeyAndLeavesTheRadialRowAlone()
        {
            using var game = new Game();
            game.Run("spawn MagicStorageCore 0 0 3\nsettings\nwait 0.5");
            // The Open row sits right after the game's radial wheel row, and each keeps its own
            // key.
            Assert.Contains("[Screen] ui Row_OpenRadialWheel/KeyButton: \"T\"\n[Screen] ui KeyBindings/MagicStorage_Open_Keybind: \"Open Magic Storage\"\n" +
                            KeyButton + "\"G\"", game.Run("screen"));
            string pressed = game.Run("press G\nscreen");
            // Pressing the button puts the row into waiting ("..."). The G press itself is not
            // taken as the new binding.
            Assert.Contains(KeyButton + "\"...\"", pressed);
            Assert.DoesNotContain("[Settings]", pressed);
            // A lone modifier such as LeftShift is not bound, and the row keeps waiting.
            Assert.Contains(KeyButton + "\"...\"", game.Run("key LeftShift\nscreen"));
            string bound = game.Run("key H\nscreen");
            Assert.Contains("Open Magic Storage key rebound to H; captured from Settings key event.", bound);
            Assert.Contains(KeyButton + "\"H\"", bound);
            Assert.Contains("[Screen] ui Row_OpenRadialWheel/KeyButton: \"T\"", bound);
            Assert.Contains("OpenKey = H", game.ConfigText);

            // After rebinding, G no longer opens the window and H does.
            Assert.DoesNotContain("UI: opened", game.Run("look 0 0.5 3\nkey G"));
            Assert.Contains("UI: opened", game.Run("key H"));
            // Escape while waiting cancels the capture and keeps H bound.
            Assert.Contains(KeyButton + "\"H\"", game.Run("key Escape\npress H\nkey Escape\nscreen"));
            Assert.Contains("OpenKey = H", game.ConfigText);
            // The radial row keeps the game's own prompt, which this row does not take over.
            Assert.Contains("[Settings] press a key to bind Open Radial Wheel", game.Run("press T"));

            // Settings closed by mouse while the row waits for a key: the next key is gameplay.
            game.Run("press H");
            // Walks from the first Button up to its root and destroys it, closing Settings outside
            // its normal path while the row still waits.
            var settings = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(UnityEngine.FindObjectsSortMode.None).First().transform;
            while (settings.parent != null) settings = settings.parent;
            UnityEngine.Object.Destroy(settings.gameObject);
            // One frame lets the Destroy take effect. After that, J reaches gameplay and is never
            // bound.
            Assert.DoesNotContain("rebound", game.Run("frames 1\nkey J"));
            Assert.Contains("OpenKey = H", game.ConfigText);
        }

        [Fact]
        public void MainMenuTutorialOpensAndPlayReturnsToTheWorld()
        {
            using var game = new Game();
            game.Run("spawn MagicStorageCore 0 0 3\nmenu");
            Assert.Contains("Button", game.Run("screen").Split('\n').Single(l => l.EndsWith("\"Tutorial\"")));
            string window = game.Run("click Tutorial\nscreen");
            Assert.Contains("Window [460,90,1000,880] \"Magic Storage — Spoiler-Free Tutorial\"", window);
            Assert.Contains("\"Getting Started\"", window);
            Assert.Contains("\"Close\"", window);
            Assert.DoesNotContain("Spoiler-Free Tutorial", game.Run("click Close\nscreen"));
            // play leaves the main menu for the world, where the core's hover text shows the open
            // key.
            Assert.Contains("[Hover] Storage Core | [G] Open Magic Storage", game.Run("play\nlook 0 0.5 3"));
        }

        [Fact]
        public void NamesAndWindowTextsFollowTheGameLanguage()
        {
            using var game = new Game();
            game.Run("spawn MagicStorageCore 0 0 3\ngive Hammer 1\nequip Hammer");
            string en = game.Run("buildmenu");
            Assert.Contains("MagicStorageCore \"Storage Core\"", en);
            Assert.Contains("MagicStorageUnit \"Storage Unit\"", en);
            // After switching to French, piece names, hover text and window labels all follow the
            // new language.
            string fr = game.Run("lang French\nbuildmenu\nlook 0 0.5 3");
            Assert.Contains("MagicStorageCore \"Cœur de stockage\"", fr);
            Assert.Contains("MagicStorageUnit \"Unité de stockage\"", fr);
            Assert.Contains("[Hover] Cœur de stockage | [G] Ouvrir Magic Storage", fr);
            string window = game.Run("key G\nscreen");
            foreach (var text in new[] { "\"Tout déposer\"", "\"Stockage\"", "\"Fabrication\"" }) Assert.Contains(text, window);
            Assert.Contains("\"Magic Storage — Spoilerfreies Tutorial\"", game.Run("key Escape\nlang German\nmenu\nclick Tutorial\nscreen"));
        }

        [Fact]
        public void LookupFallsBackFromTutorialTableThroughRemoteExtraCoreAndEnglishToTheKey()
        {
            using var game = new Game();
            game.Run("lang German");
            // Lookups fall back in turn: tutorial table, remote, extra and core tables, English,
            // and finally the key itself when nothing matches.
            Assert.Equal("Magic Storage — Spoilerfreies Tutorial", MSLoc.T("tutorial_window_title"));
            Assert.Equal("Magic-Storage-Hammer", MSLoc.T("magic_storage_hammer"));
            Assert.Equal("Funkstufe", MSLoc.T("wireless_tier"));
            Assert.Equal("Gewicht", MSLoc.T("weight"));
            Assert.Equal("Lager", MSLoc.T("STORAGE"));
            Assert.Equal("Magic Storage is full", MSLoc.T("magic_storage_full"));
            Assert.Equal("no_such_key", MSLoc.T("no_such_key"));
            game.Run("lang French");
            Assert.Equal("Tutoriel", MSLoc.T("tutorial_button"));
            // An unsupported language falls back to English.
            game.Run("lang Abenaki");
            Assert.Equal("Storage", MSLoc.T("storage"));
        }

        [Fact]
        public void LanguageNamesAreNormalisedForSpanishBrazilianAndTraditionalChinese()
        {
            using var game = new Game();
            // Spanish_Latin resolves to Spanish text. Portuguese_Brazilian and Portuguese, and
            // Chinese_Traditional and Chinese, each keep distinct tables.
            game.Run("lang Spanish_Latin");
            Assert.Equal("Almacenamiento", MSLoc.T("storage"));
            Assert.Equal("Nivel inalámbrico", MSLoc.T("wireless_tier"));
            Assert.Equal("Peso", MSLoc.T("weight"));
            game.Run("lang Portuguese_Brazilian");
            Assert.Equal("Criação", MSLoc.T("crafting"));
            Assert.Equal("Nível sem fio", MSLoc.T("wireless_tier"));
            game.Run("lang Portuguese");
            Assert.Equal("Fabrico", MSLoc.T("crafting"));
            game.Run("lang Chinese_Traditional");
            Assert.Equal("儲存核心", MSLoc.T("storage_core"));
            Assert.Equal("無線等級", MSLoc.T("wireless_tier"));
            Assert.Equal("教學", MSLoc.T("tutorial_button"));
            game.Run("lang Chinese");
            Assert.Equal("存储核心", MSLoc.T("storage_core"));
        }
    }
}
