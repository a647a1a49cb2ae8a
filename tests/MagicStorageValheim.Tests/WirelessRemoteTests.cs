/*
 * Checks the wireless remote item: crafting, its tooltip, linking to a core, opening within range,
 * boss-trophy range upgrades and opening a core whose zone is not loaded. The remote keeps its
 * tier and linked core position in the item's m_customData, and tests edit those strings directly
 * to produce clamped or malformed values. Linked spawns a core, gives a remote and shift-uses it
 * while looking at the core. RemoteItem finds the one remote the player carries through
 * WirelessRemoteSystem.IsRemote.
 */
using System.Linq;
using System.Reflection;
using Xunit;

namespace MagicStorageValheim.Tests
{
    public class WirelessRemoteTests
    {
        const string Remote = "MagicStorageWirelessRemote";
        const string Linked = "spawn MagicStorageCore 0 0 3\ngive MagicStorageWirelessRemote 1\nlook 0 0.5 3\nuse MagicStorageWirelessRemote shift";

        /// <summary>
        /// Single throws unless exactly one remote is in the inventory.
        /// </summary>
        static ItemDrop.ItemData RemoteItem() =>
            Player.m_localPlayer.GetInventory().GetAllItems().Single(WirelessRemoteSystem.IsRemote);

        [Fact]
        public void RemoteIsCraftedLinkedOpensInRangeUpgradesAndLoadsAFarCore()
        {
            using var game = new Game();
            // A workbench nearby and the given materials let the craft command succeed; the unit
            // with 7 Wood is checked later through the far-open window.
            game.Run("spawn piece_workbench 5 0 0 1\nspawn MagicStorageCore 0 0 3\nspawn MagicStorageUnit 3 0 3\nput 3 0 3 Wood 7\n" +
                     "give FineWood 10\ngive SurtlingCore 2\ngive GreydwarfEye 5\ngive Bronze 1");
            Assert.Contains("[Crafted] Wireless Storage Remote x1", game.Run("craft MagicStorageWirelessRemote"));
            string tip = game.Run("tooltip " + Remote);
            foreach (var line in new[] { "Wireless Tier:</color> Base", "Range:</color> 50 m", "Core:</color> Unlinked", "Use: open linked storage",
                                         "Shift + Use: link/relink to looked-at Core", "Ctrl + Use: apply next boss trophy", "Next: Eikthyr Trophy → 100 m" })
                Assert.Contains(line, tip);
            // Using an unlinked remote while looking away from any core only explains how to link.
            Assert.Contains("[TopLeft] Remote is unlinked. Look at a Storage Core and use it once, or Shift + Use to link.", game.Run("look 0 5 -10\nuse " + Remote));
            // Shift with the open key G links to the core in view, just as Shift + Use does.
            Assert.Contains("[TopLeft] Wireless Storage Remote linked. Range: 50 m", game.Run("look 0 0.5 3\nkey G shift"));
            Assert.Contains("Core:</color> Linked", game.Run("tooltip " + Remote));

            // At z 43 the core at z 3 is 40 m away, inside the base 50 m range, so the window
            // opens.
            Assert.Contains("UI: opened Core/remote", game.Run("goto 0 0 43\nuse " + Remote));
            // At z 80 the core is 77 m away and the refusal reports both that distance and the
            // current range.
            Assert.Contains("[TopLeft] Linked Core is 77m away. Current remote range: 50m.", game.Run("key Escape\ngoto 0 0 80\nuse " + Remote));
            Assert.Contains("[TopLeft] Next wireless upgrade requires: Eikthyr Trophy", game.Run("use " + Remote + " ctrl"));
            // The trophy is consumed and the range rises to 100 m; only the text after "[Inv]" is
            // searched, so any mention of the trophy in the messages before it does not count.
            string up = game.Run("give TrophyEikthyr 1\nuse " + Remote + " ctrl\ninv");
            Assert.Contains("[TopLeft] Wireless range upgraded: Eikthyr — 100 m", up);
            Assert.DoesNotContain("TrophyEikthyr", up.Substring(up.IndexOf("[Inv]")));
            // With 100 m range, the core 77 m away now opens with key G.
            Assert.Contains("UI: opened Core/remote", game.Run("key G"));

            // The Elder trophy raises the tier again; after the reload the core at z 3 is 190 m
            // away and its zone is not loaded, so chest finds nothing there.
            game.Run("key Escape\ngive TrophyTheElder 1\nuse " + Remote + " ctrl\nreload\ngoto 0 0 193");
            Assert.Contains("[Chest] nothing at", game.Run("chest 0 0 3"));
            // Using the remote loads the linked core's zone first; after wait 1 the window lists
            // the core and unit and the stored Wood.
            string far = game.Run("use " + Remote + "\nwait 1\nscreen");
            Assert.Contains("v0.1.38 remote: activated linked Core zone and opened tier The Elder remote.", far);
            Assert.Contains("Network: 2 containers", far);
            Assert.Contains("\"Wood\"", far);
        }

        [Fact]
        public void ShiftOpenKeyWithoutARemoteExplainsHowToLink()
        {
            using var game = new Game();
            Assert.Contains("[TopLeft] Carry a Wireless Storage Remote, look at a Storage Core, then press Shift + Open Magic Storage.",
                game.Run("spawn MagicStorageCore 0 0 3\nlook 0 0.5 3\nkey G shift"));
        }

        [Fact]
        public void TierIsClampedOnReadAndOnWrite()
        {
            using var game = new Game();
            game.Run("give " + Remote + " 1");
            var item = RemoteItem();
            // The tier is stored as a string; 99 is read as the top tier, Fader, with unlimited
            // range, and -3 is read as Base.
            item.m_customData["magicstorage.remote.tier"] = "99";
            string top = game.Run("tooltip " + Remote);
            Assert.Contains("Wireless Tier:</color> Fader", top);
            Assert.Contains("Range:</color> Unlimited", top);
            Assert.Contains("Maximum tier: global/unlimited range", top);
            item.m_customData["magicstorage.remote.tier"] = "-3";
            Assert.Contains("Wireless Tier:</color> Base", game.Run("tooltip " + Remote));

            // SetTier is private, so it is reached by reflection; writes are clamped too, 9 to "7"
            // and -2 to "0".
            var setTier = typeof(WirelessRemoteSystem).GetMethod("SetTier", BindingFlags.Static | BindingFlags.NonPublic);
            setTier.Invoke(null, new object[] { item, 9 });
            Assert.Equal("7", item.m_customData["magicstorage.remote.tier"]);
            setTier.Invoke(null, new object[] { item, -2 });
            Assert.Equal("0", item.m_customData["magicstorage.remote.tier"]);
        }

        [Fact]
        public void MalformedCorePositionIsReadAsNoPosition()
        {
            using var game = new Game();
            game.Run(Linked);
            var item = RemoteItem();
            // A core position needs three comma-separated numbers; two parts or a non-numeric part
            // are treated as no position at all.
            foreach (var bad in new[] { "0,0", "x,0,3" })
            {
                item.m_customData["magicstorage.remote.corepos"] = bad;
                Assert.Contains("[TopLeft] Remote link is missing its Core position. Relink it with Shift + Use.", game.Run("use " + Remote));
            }
            // "0,0,3" matches the core spawned at 0 0 3, so the remote opens it again.
            item.m_customData["magicstorage.remote.corepos"] = "0,0,3";
            Assert.Contains("UI: opened Core/remote", game.Run("use " + Remote));
        }

        [Fact]
        public void CtrlWinsOverShiftSoItUpgradesInsteadOfLinking()
        {
            using var game = new Game();
            // With both modifiers held, Ctrl takes priority: the trophy upgrade runs and the
            // remote stays unlinked.
            string used = game.Run("spawn MagicStorageCore 0 0 3\ngive " + Remote + " 1\ngive TrophyEikthyr 1\nlook 0 0.5 3\nuse " + Remote + " shift ctrl");
            Assert.Contains("[TopLeft] Wireless range upgraded: Eikthyr — 100 m", used);
            Assert.DoesNotContain("linked", used);
            Assert.Contains("Core:</color> Unlinked", game.Run("tooltip " + Remote));
        }

        [Fact]
        public void FaderTierHasUnlimitedRange()
        {
            using var game = new Game();
            game.Run(Linked);
            // Tier 7 is Fader; at z 20000 the distance check is skipped and the window still
            // opens.
            RemoteItem().m_customData["magicstorage.remote.tier"] = "7";
            string far = game.Run("goto 0 0 20000\nuse " + Remote + "\nwait 1");
            Assert.DoesNotContain("away", far);
            Assert.Contains("opened tier Fader remote.", far);
            // Ctrl-use at the top tier only reports that the range is already unlimited.
            Assert.Contains("[TopLeft] Wireless Storage Remote is already at Fader tier: unlimited range.", game.Run("key Escape\nuse " + Remote + " ctrl"));
        }
    }
}
