// Part of the stand-in host: the world the game would load, built from plain data — the vanilla
// item, piece and station prefabs with their English names, the recipes, the player, the HUD and
// inventory screens, and the managers (ObjectDB, ZNetScene, ZoneSystem, MessageHud, Localization).
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace StandIns
{
    internal static class World
    {
        internal static GameObject PrefabRoot;

        static readonly (string prefab, string token, string english, ItemDrop.ItemType type, int stack, float weight)[] Materials =
        {
            ("Wood", "item_wood", "Wood", ItemDrop.ItemType.Material, 50, 2f),
            ("Stone", "item_stone", "Stone", ItemDrop.ItemType.Material, 50, 2f),
            ("FineWood", "item_finewood", "Fine Wood", ItemDrop.ItemType.Material, 50, 2f),
            ("ElderBark", "item_elderbark", "Ancient Bark", ItemDrop.ItemType.Material, 50, 1f),
            ("Ruby", "item_ruby", "Ruby", ItemDrop.ItemType.Material, 30, 0.5f),
            ("Bronze", "item_bronze", "Bronze", ItemDrop.ItemType.Material, 30, 6f),
            ("Iron", "item_iron", "Iron", ItemDrop.ItemType.Material, 30, 12f),
            ("Silver", "item_silver", "Silver", ItemDrop.ItemType.Material, 30, 12f),
            ("Obsidian", "item_obsidian", "Obsidian", ItemDrop.ItemType.Material, 50, 2f),
            ("BlackMetal", "item_blackmetal", "Black Metal", ItemDrop.ItemType.Material, 30, 12f),
            ("SurtlingCore", "item_surtlingcore", "Surtling Core", ItemDrop.ItemType.Material, 20, 1f),
            ("GreydwarfEye", "item_greydwarfeye", "Greydwarf Eye", ItemDrop.ItemType.Material, 50, 0.5f),
            ("Resin", "item_resin", "Resin", ItemDrop.ItemType.Material, 50, 0.3f),
            ("DeerHide", "item_deerhide", "Deer Hide", ItemDrop.ItemType.Material, 50, 1f),
            ("TrophyDeer", "item_trophy_deer", "Deer Trophy", ItemDrop.ItemType.Trophy, 20, 1f),
            ("TrophyEikthyr", "item_trophy_eikthyr", "Eikthyr Trophy", ItemDrop.ItemType.Trophy, 20, 2f),
            ("TrophyTheElder", "item_trophy_elder", "The Elder Trophy", ItemDrop.ItemType.Trophy, 20, 2f),
            ("TrophyBonemass", "item_trophy_bonemass", "Bonemass Trophy", ItemDrop.ItemType.Trophy, 20, 2f),
            ("TrophyDragonQueen", "item_trophy_dragonqueen", "Moder Trophy", ItemDrop.ItemType.Trophy, 20, 2f),
            ("TrophyGoblinKing", "item_trophy_goblinking", "Yagluth Trophy", ItemDrop.ItemType.Trophy, 20, 2f),
            ("TrophySeekerQueen", "item_trophy_seekerqueen", "The Queen Trophy", ItemDrop.ItemType.Trophy, 20, 2f),
            ("TrophyFader", "item_trophy_fader", "Fader Trophy", ItemDrop.ItemType.Trophy, 20, 2f),
        };

        static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            ["KEY_Use"] = "E", ["piece_container_open"] = "Open", ["piece_chest_wood"] = "Chest", ["piece_woodwall"] = "Wood Wall",
            ["piece_workbench"] = "Workbench", ["piece_forge"] = "Forge", ["piece_cauldron"] = "Cauldron",
            ["item_quality"] = "Quality", ["item_durability"] = "Durability", ["item_weight"] = "Weight", ["item_food_health"] = "Health",
            ["msg_consumed"] = "Consumed", ["msg_missingrequirement"] = "Missing requirements", ["inventory_full"] = "Inventory full",
        };

        internal static void Build()
        {
            PrefabRoot = new GameObject("Prefabs");
            PrefabRoot.SetActive(false);
            var main = new GameObject("_GameMain");
            ObjectDB.instance = main.AddComponent<ObjectDB>();
            ZNetScene.instance = main.AddComponent<ZNetScene>();
            ZoneSystem.instance = main.AddComponent<ZoneSystem>();
            MessageHud.instance = main.AddComponent<MessageHud>();
            Chat.instance = main.AddComponent<Chat>();
            main.AddComponent<Console>();
            Localization.instance = new Localization();
            foreach (var w in Words) Localization.instance.AddWord(w.Key, w.Value);

            // Item prefabs get only an ItemDrop and are listed only in ObjectDB, not in
            // ZNetScene.m_prefabs as in Valheim, so a lookup by name has to fall back to ObjectDB.
            foreach (var m in Materials) Item(m.prefab, m.token, m.english, m.type, m.stack, m.weight);
            Item("Raspberry", "item_raspberries", "Raspberries", ItemDrop.ItemType.Consumable, 50, 0.1f).m_food = 10f;
            var hammer = Item("Hammer", "item_hammer", "Hammer", ItemDrop.ItemType.Tool, 1, 2f);
            hammer.m_useDurability = true;
            Item("MeadTasty", "item_mead_tasty", "Tasty Mead", ItemDrop.ItemType.Consumable, 10, 1f);
            var club = Item("Club", "item_club", "Club", ItemDrop.ItemType.OneHandedWeapon, 1, 2f);
            club.m_maxQuality = 4; club.m_useDurability = true; club.m_maxDurability = 100; club.m_durabilityPerLevel = 50;
            var armor = Item("ArmorLeatherChest", "item_chest_leather", "Leather Tunic", ItemDrop.ItemType.Chest, 1, 5f);
            armor.m_maxQuality = 4; armor.m_useDurability = true; armor.m_maxDurability = 400; armor.m_durabilityPerLevel = 200;
            var torch = Item("Torch", "item_torch", "Torch", ItemDrop.ItemType.Torch, 1, 1f);
            torch.m_useDurability = true; torch.m_maxDurability = 20; torch.m_durabilityPerLevel = 0;
            Item("QueensJam", "item_queensjam", "Queens Jam", ItemDrop.ItemType.Consumable, 10, 1f).m_food = 14f;

            foreach (var go in ObjectDB.instance.m_items) go.GetComponent<ItemDrop>().m_itemData.m_durability = go.GetComponent<ItemDrop>().m_itemData.GetMaxDurability();

            var table = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
            table.transform.SetParent(PrefabRoot.transform, false);
            hammer.m_buildPieces = table;

            var chest = PieceObject("piece_chest_wood", "$piece_chest_wood", Piece.PieceCategory.Furniture, ("Wood", 10));
            var container = chest.AddComponent<Container>();
            container.m_name = "$piece_chest_wood"; container.m_width = 5; container.m_height = 2;
            var box = chest.AddComponent<BoxCollider>();
            box.center = new Vector3(0, 0.5f, 0); box.size = new Vector3(1.5f, 1f, 1f);
            chest.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Custom/Piece"), "_EmissionColor") { color = new Color(0.45f, 0.33f, 0.2f) } };
            var wall = PieceObject("wood_wall", "$piece_woodwall", Piece.PieceCategory.BuildingWorkbench, ("Wood", 2));
            var workbench = Station("piece_workbench", "$piece_workbench", ("Wood", 10));
            // The forge and cauldron costs are not the game's: Valheim's forge also needs coal and
            // copper, and its cauldron is built from tin.
            var forge = Station("forge", "$piece_forge", ("Stone", 4), ("Wood", 4));
            var cauldron = Station("piece_cauldron", "$piece_cauldron", ("Stone", 4));
            table.m_pieces.AddRange(new[] { wall, workbench.gameObject, chest });

            AddRecipe("Club", workbench, 1, 1, ("Wood", 6, 3));
            AddRecipe("ArmorLeatherChest", workbench, 2, 1, ("DeerHide", 6, 2));
            AddRecipe("Torch", null, 1, 1, ("Wood", 1, 0), ("Resin", 1, 0));
            // Queens Jam here needs only raspberries; in Valheim its recipe also takes
            // blueberries.
            AddRecipe("QueensJam", cauldron, 1, 4, ("Raspberry", 8, 0));

            var playerGo = new GameObject("Player");
            Player.m_localPlayer = playerGo.AddComponent<Player>();

            var hudGo = new GameObject("Hud", typeof(RectTransform));
            Hud.instance = hudGo.AddComponent<Hud>();
            var hoverName = new GameObject("HoverName", typeof(RectTransform));
            hoverName.transform.SetParent(hudGo.transform, false);
            Hud.instance.m_hoverName = hoverName.AddComponent<TextMeshProUGUI>();
            var hotkeys = new GameObject("HotKeyBar", typeof(RectTransform));
            hotkeys.transform.SetParent(hudGo.transform, false);
            hotkeys.AddComponent<HotkeyBar>();

            var invGo = new GameObject("InventoryGui", typeof(RectTransform));
            InventoryGui.instance = invGo.AddComponent<InventoryGui>();
            var grid = new GameObject("PlayerGrid", typeof(RectTransform));
            grid.transform.SetParent(invGo.transform, false);
            InventoryGui.instance.m_playerGrid = grid.AddComponent<InventoryGrid>();
            InventoryGui.instance.m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
        }

        static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(PrefabRoot.transform, false);
            return go;
        }

        static ItemDrop.SharedData Item(string prefab, string token, string english, ItemDrop.ItemType type, int stack, float weight)
        {
            var go = Prefab(prefab);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = go;
            var s = drop.m_itemData.m_shared;
            s.m_name = "$" + token; s.m_description = "$" + token + "_description"; s.m_itemType = type; s.m_maxStackSize = stack; s.m_weight = weight;
            Localization.instance.AddWord(token, english);
            // Every item gets the same generated description pattern rather than the game's own
            // text.
            Localization.instance.AddWord(token + "_description", english + ", as found in the world.");
            ObjectDB.instance.m_items.Add(go);
            return s;
        }

        static Piece.Requirement[] Costs(params (string item, int amount)[] costs)
            => costs.Select(c => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(c.item).GetComponent<ItemDrop>(), m_amount = c.amount, m_recover = true }).ToArray();

        static GameObject PieceObject(string name, string token, Piece.PieceCategory category, params (string, int)[] costs)
        {
            var go = Prefab(name);
            go.AddComponent<ZNetView>();
            var piece = go.AddComponent<Piece>();
            piece.m_name = token; piece.m_category = category; piece.m_resources = Costs(costs);
            ZNetScene.instance.m_prefabs.Add(go);
            return go;
        }

        static CraftingStation Station(string name, string token, params (string, int)[] costs)
        {
            var station = PieceObject(name, token, Piece.PieceCategory.Crafting, costs).AddComponent<CraftingStation>();
            station.m_name = token;
            return station;
        }

        static void AddRecipe(string item, CraftingStation station, int minLevel, int amount, params (string item, int amount, int perLevel)[] resources)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item;
            recipe.m_item = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>();
            recipe.m_craftingStation = station;
            recipe.m_minStationLevel = minLevel;
            recipe.m_amount = amount;
            recipe.m_resources = resources.Select(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(r.item).GetComponent<ItemDrop>(), m_amount = r.amount, m_amountPerLevel = r.perLevel
            }).ToArray();
            ObjectDB.instance.m_recipes.Add(recipe);
        }

        /// <summary>The game's Settings screen: key-binding rows, each a label and a key button with the game's listener.</summary>
        internal static GameObject BuildSettings()
        {
            var root = new GameObject("Settings", typeof(RectTransform));
            var list = new GameObject("KeyBindings", typeof(RectTransform));
            list.transform.SetParent(root.transform, false);
            foreach (var (label, key) in new[] { ("Use", "E"), ("Open Radial Wheel", "T"), ("Map", "M") })
            {
                var row = new GameObject("Row_" + label.Replace(" ", ""), typeof(RectTransform));
                row.transform.SetParent(list.transform, false);
                var text = new GameObject("Label", typeof(RectTransform));
                text.transform.SetParent(row.transform, false);
                text.AddComponent<TextMeshProUGUI>().text = label;
                var buttonGo = new GameObject("KeyButton", typeof(RectTransform));
                buttonGo.transform.SetParent(row.transform, false);
                var button = buttonGo.AddComponent<UnityEngine.UI.Button>();
                var keyText = new GameObject("KeyText", typeof(RectTransform));
                keyText.transform.SetParent(buttonGo.transform, false);
                keyText.AddComponent<TextMeshProUGUI>().text = key;
                string bound = label;
                // A key button only prints a line naming the binding it would change; unlike the
                // game's settings screen, it captures and rebinds no key.
                button.onClick.AddListener(() => HostOutput.Line("[Settings] press a key to bind " + bound));
            }
            return root;
        }
    }
}
