// Stand-in for Jotunn, the Valheim modding library: prefab cloning, piece and item registration
// (pieces go into their piece table, items and recipes into ObjectDB and ZNetScene) and the
// GUI input block. Only what the mod and the host call.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;
        public RequirementConfig() { }
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }

        internal Piece.Requirement GetRequirement()
        {
            var drop = ObjectDB.instance.GetItemPrefab(Item)?.GetComponent<ItemDrop>()
                ?? throw new InvalidOperationException("Unknown requirement item " + Item);
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }

    public class PieceConfig
    {
        public string Name, Description;
        public string PieceTable = "";
        public string Category = "Misc";
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }

    public class ItemConfig
    {
        public string Name, Description;
        public string CraftingStation = "";
        public int MinStationLevel = 1;
        public int Amount = 1;
        public bool Enabled = true;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }

        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab.GetComponent<Piece>();
            PieceTable = config.PieceTable;
            if (config.Name != null) Piece.m_name = config.Name;
            if (config.Description != null) Piece.m_description = config.Description;
            // A category name that matches no vanilla value falls back to Misc, whereas Jotunn
            // registers such a name as a new custom category.
            Piece.m_category = Enum.TryParse(config.Category, true, out Piece.PieceCategory c) ? c : Piece.PieceCategory.Misc;
            Piece.m_resources = config.Requirements.Select(r => r.GetRequirement()).ToArray();
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            var shared = ItemDrop.m_itemData.m_shared;
            if (config.Name != null) shared.m_name = config.Name;
            if (config.Description != null) shared.m_description = config.Description;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + name;
            Recipe.m_item = ItemDrop;
            Recipe.m_amount = config.Amount;
            Recipe.m_enabled = config.Enabled;
            Recipe.m_minStationLevel = config.MinStationLevel;
            Recipe.m_craftingStation = string.IsNullOrEmpty(config.CraftingStation) ? null
                : ZNetScene.instance.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>();
            Recipe.m_resources = config.Requirements.Select(r => r.GetRequirement()).ToArray();
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        /// <summary>Raised once the game's own prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;
        GameObject m_container;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        internal static void Reset() { OnVanillaPrefabsAvailable = null; Instance.m_container = null; }

        public GameObject GetPrefab(string name) => ZNetScene.instance?.GetPrefab(name) ?? ObjectDB.instance?.GetItemPrefab(name);

        /// <summary>A copy of the prefab kept out of the world, with its own item data.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            // An unknown base prefab throws here, while Jotunn logs an error and returns null.
            var source = GetPrefab(baseName) ?? throw new InvalidOperationException("Unknown base prefab " + baseName);
            if (m_container == null) { m_container = new GameObject("JotunnPrefabs"); m_container.SetActive(false); }
            var clone = UnityEngine.Object.Instantiate(source, m_container.transform);
            clone.name = name;
            foreach (var drop in clone.GetComponentsInChildren<ItemDrop>(true))
                drop.m_itemData.m_shared = drop.m_itemData.m_shared.Clone();
            return clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Registers the piece's prefab and adds it to its piece table ("Hammer" is the hammer's table).</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            string table = customPiece.PieceTable == "Hammer" ? "_HammerPieceTable" : customPiece.PieceTable;
            var pieceTable = Resources.FindObjectsOfTypeAll<PieceTable>().FirstOrDefault(t => t.gameObject.name == table);
            if (pieceTable == null) return false;
            // The piece goes into its table and ZNetScene at once, with no check for a name
            // already added; Jotunn queues pieces and adds them to their tables when the game's
            // ObjectDB loads.
            pieceTable.m_pieces.Add(customPiece.PiecePrefab);
            ZNetScene.instance.m_prefabs.Add(customPiece.PiecePrefab);
            return true;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Registers the item prefab in ObjectDB and ZNetScene and its recipe in ObjectDB.</summary>
        public bool AddItem(CustomItem customItem)
        {
            // The item and recipe are added at once and the result is always true, with no
            // duplicate check; Jotunn defers this until ObjectDB is set up and refuses a name
            // already added.
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ZNetScene.instance.m_prefabs.Add(customItem.ItemPrefab);
            if (customItem.Recipe != null && customItem.Recipe.m_resources.Length > 0) ObjectDB.instance.m_recipes.Add(customItem.Recipe);
            return true;
        }
    }

    public class GUIManager
    {
        /// <summary>While true the player's game actions are blocked.</summary>
        public static bool IsInputBlocked { get; private set; }
        public static void BlockInput(bool block) => IsInputBlocked = block;
    }
}

// The mod imports these namespaces but calls nothing in them; one marker type each lets the imports resolve.
namespace Jotunn.GUI { internal static class NamespaceMarker { } }
namespace Jotunn.Utils { internal static class NamespaceMarker { } }
namespace Jotunn.Extensions { internal static class NamespaceMarker { } }
