/*
 * Sets the mod up in Awake. It binds seven config entries into static fields that other code
 * reads, patches every Harmony-attributed class in the assembly except the two WirelessBuild ones,
 * and adds the storage window and keybind row components to the plugin's own object. It also
 * subscribes to Jotunn's vanilla-prefab event so that two pieces and two items are registered once
 * the game's prefabs exist. OpenButtonDown and OpenStorageCore are internal helpers, and the
 * latter reaches the StorageGui component added in Awake. OnGUI acts only at the main menu, where
 * it offers the tutorial, and OnDestroy undoes the event subscription and the patches.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagicStorageValheim
{
    /// <summary>
    /// The plugin's start: binds the config, applies the Harmony patches, adds the storage window
    /// and the Settings keybind row, registers the pieces and items once the game's prefabs exist,
    /// and offers the tutorial from the main menu.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class MagicStoragePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "MagicStorageValheim";
        public const string PluginName = "Magic Storage";
        public const string PluginVersion = "1.4.9";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so
        /// destroying an older instance never clears a newer one.
        /// </summary>
        internal static MagicStoragePlugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        /// <summary>
        /// These static entries stay null until Awake binds them, which is why OpenButtonDown
        /// checks OpenKey for null first.
        /// </summary>
        internal static ConfigEntry<float> NetworkRadius;
        internal static ConfigEntry<bool> RepairOnDeposit;
        internal static ConfigEntry<KeyboardShortcut> OpenKey;
        internal static ConfigEntry<float> WindowX;
        internal static ConfigEntry<float> WindowY;
        internal static ConfigEntry<float> WindowWidth;
        internal static ConfigEntry<float> WindowHeight;

        private Harmony _harmony;
        private bool _tutorialOpen;
        /// <summary>
        /// Initial tutorial window: left 460, top 90, 1000 wide and 880 high; OnGUI stores the
        /// dragged result back into this field.
        /// </summary>
        private Rect _tutorialWindow = new Rect(460f, 90f, 1000f, 880f);
        private Vector2 _tutorialScroll;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            NetworkRadius = Config.Bind("General", "NetworkRadius", 30f, "Distance in metres within which Storage Units and crafting stations join a Storage Core's network.");
            RepairOnDeposit = Config.Bind("General", "RepairOnDeposit", true, "Repair deposited gear when its crafting station is near at a sufficient level.");
            OpenKey = Config.Bind("Input", "OpenKey", new KeyboardShortcut(KeyCode.G), "Key that opens Magic Storage while looking at a Storage Core (Shift + key links a Wireless Storage Remote).");
            WindowX = Config.Bind("Window", "X", 8f, "Storage window left edge.");
            WindowY = Config.Bind("Window", "Y", -1f, "Storage window top edge; negative means no saved position.");
            WindowWidth = Config.Bind("Window", "Width", 860f, "Storage window width.");
            WindowHeight = Config.Bind("Window", "Height", 600f, "Storage window height.");

            // The v1.2.11 WirelessBuild patches are the older form of what the Magic Storage
            // Hammer patches now do; applied as well, they would take a shortfall twice and change
            // the normal Hammer.
            _harmony = new Harmony(PluginGuid);
            int applied = 0;
            // GetTypes also returns nested types, so patch classes nested inside other classes are
            // found too; applied counts patch classes, not single patch methods.
            foreach (var type in typeof(MagicStoragePlugin).Assembly.GetTypes())
            {
                if (type == typeof(WirelessBuildHaveRequirementsPatch) || type == typeof(WirelessBuildConsumeResourcesPatch)) continue;
                // Passing false means only a HarmonyPatch attribute declared on the type itself
                // counts, not one inherited from a base class.
                if (!type.GetCustomAttributes(typeof(HarmonyPatch), false).Any()) continue;
                _harmony.CreateClassProcessor(type).Patch();
                applied++;
            }

            gameObject.AddComponent<StorageGui>();
            gameObject.AddComponent<MagicStorageKeybindSettingsRow>();
            PrefabManager.OnVanillaPrefabsAvailable += AddPrefabs;
            Log.LogInfo($"{PluginName} {PluginVersion} loaded: {applied} Harmony patch classes applied; WirelessBuild v1.2.11 patches left unregistered.");
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefabs;
            // UnpatchAll with this instance's own id removes only the patches made under
            // PluginGuid; the null check covers a destroy that comes before Awake created the
            // Harmony instance.
            _harmony?.UnpatchAll(_harmony.Id);
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Costs and crafting places follow the tutorial: the Core and Units under the Hammer's
        /// Misc category, the remote and the Magic Storage Hammer at the Workbench.
        /// </summary>
        private void AddPrefabs()
        {
            // Unsubscribing first means a second raise of the event cannot register the same
            // pieces and items again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefabs;
            // The fourth RequirementConfig argument marks each resource as recoverable, so the
            // Core and the Units return their materials when taken down.
            var core = new CustomPiece("MagicStorageCore", "piece_chest_wood", new PieceConfig
            {
                Name = "$msv_storage_core",
                Description = "$msv_storage_core_desc",
                PieceTable = "Hammer",
                Category = "Misc",
                Requirements = new[] { new RequirementConfig("FineWood", 10, 0, true), new RequirementConfig("Ruby", 2, 0, true), new RequirementConfig("TrophyDeer", 1, 0, true) }
            });
            // The component is added to the prefab before it is registered, so every placed copy
            // of the piece carries a StorageCore.
            core.PiecePrefab.AddComponent<StorageCore>();
            PieceManager.Instance.AddPiece(core);

            var unit = new CustomPiece("MagicStorageUnit", "piece_chest_wood", new PieceConfig
            {
                Name = "$msv_storage_unit",
                Description = "$msv_storage_unit_desc",
                PieceTable = "Hammer",
                Category = "Misc",
                Requirements = new[] { new RequirementConfig("Wood", 20, 0, true), new RequirementConfig("Stone", 20, 0, true) }
            });
            unit.PiecePrefab.AddComponent<StorageUnit>();
            PieceManager.Instance.AddPiece(unit);

            var remote = new CustomItem(WirelessRemoteSystem.RemotePrefabName, "MeadTasty", new ItemConfig
            {
                Name = "$msv_wireless_remote",
                Description = "$msv_wireless_remote_desc",
                CraftingStation = "piece_workbench",
                Requirements = new[] { new RequirementConfig("FineWood", 10), new RequirementConfig("SurtlingCore", 2), new RequirementConfig("GreydwarfEye", 5), new RequirementConfig("Bronze", 1) }
            });
            // The clone inherits the mead's stack limit; setting it to 1 keeps every remote in its
            // own inventory slot.
            remote.ItemDrop.m_itemData.m_shared.m_maxStackSize = 1;
            ItemManager.Instance.AddItem(remote);

            // The Magic Storage Hammer is a clone of the vanilla Hammer, and its recipe consumes
            // one ordinary Hammer.
            var hammer = new CustomItem(MagicStorageHammerSystem.PrefabName, "Hammer", new ItemConfig
            {
                Name = "$msv_magic_storage_hammer",
                Description = "$msv_magic_storage_hammer_desc",
                CraftingStation = "piece_workbench",
                Requirements = new[] { new RequirementConfig("Hammer", 1), new RequirementConfig("SurtlingCore", 2), new RequirementConfig("FineWood", 5) }
            });
            ItemManager.Instance.AddItem(hammer);
            Log.LogInfo("Registered MagicStorageCore, MagicStorageUnit, MagicStorageWirelessRemote and MagicStorageHammer.");
        }

        /// <summary>
        /// Other modifiers do not stop the key, since Shift + open links a remote; BepInEx's
        /// <c>KeyboardShortcut.IsDown</c> fires only on the exact combination, so this tests it itself.
        /// </summary>
        internal static bool OpenButtonDown()
        {
            if (OpenKey == null) return false;
            var shortcut = OpenKey.Value;
            // Example: with OpenKey set to G and no modifiers, All over the empty list is true, so
            // both G and Shift+G pass. A main key of None never fires.
            return shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
        }

        internal void OpenStorageCore(StorageCore core)
        {
            // If no StorageGui component is present, nothing opens and no error is raised.
            GetComponent<StorageGui>()?.OpenCore(core);
        }

        /// <summary>
        /// At the main menu a button opens the tutorial, which says it can be reached from there.
        /// </summary>
        private void OnGUI()
        {
            // With no start-menu instance, or once a local player is in the world, the open flag
            // is cleared, so a return to the menu shows the button again rather than the window.
            if (FejdStartup.instance == null || Player.m_localPlayer != null)
            {
                _tutorialOpen = false;
                return;
            }
            if (!_tutorialOpen)
            {
                // The button sits 20 px from the left and 70 px above the bottom edge, sized 180
                // by 40.
                if (GUI.Button(new Rect(20f, Screen.height - 70f, 180f, 40f), MSLoc.T("tutorial_button"))) _tutorialOpen = true;
                return;
            }
            // GUI.Window returns the rectangle after any drag, and storing it keeps the moved
            // position across frames.
            _tutorialWindow = GUI.Window(39174, _tutorialWindow, DrawTutorialWindow, MSLoc.T("tutorial_window_title"));
        }

        private void DrawTutorialWindow(int id)
        {
            // Worked layout for the default 1000 by 880 window: the view is 976 wide and 784 high
            // starting at y 36, the content is 954 by 1120, and the tutorial is drawn 934 wide,
            // which leaves room for the vertical scrollbar.
            float width = _tutorialWindow.width - 24f;
            _tutorialScroll = GUI.BeginScrollView(new Rect(12f, 36f, width, _tutorialWindow.height - 96f), _tutorialScroll, new Rect(0f, 0f, width - 22f, 1120f));
            MagicStorageTutorial.Draw(new Rect(8f, 0f, width - 42f, 1110f));
            GUI.EndScrollView();
            // Anchored to the bottom right corner, at 848, 830 for the default window size.
            if (GUI.Button(new Rect(_tutorialWindow.width - 152f, _tutorialWindow.height - 50f, 140f, 36f), MSLoc.T("close"))) _tutorialOpen = false;
        }
    }
}
