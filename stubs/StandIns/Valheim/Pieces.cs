// Stand-in for Valheim's build pieces, recipes, stations, containers and the item database:
// plain data with the vanilla rules the mod relies on (requirement amounts, build stations in
// range, dropping resources, container interaction and hover text, saving the container's items
// in its ZDO).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, All = 100 }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>
        /// Above quality level 1 this stub adds m_amount to the per-level cost, unlike Valheim,
        /// which returns only m_amountPerLevel times (level - 1) there.
        /// </summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amount + m_amountPerLevel * (qualityLevel - 1);
    }

    /// <summary>Drops every recoverable requirement at the piece.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (var req in m_resources)
        {
            if (req?.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            ItemDrop.DropItem(ItemDrop.FromPrefab(req.m_resItem.gameObject), req.m_amount, transform.position + Vector3.up, Quaternion.identity);
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selectedPiece = -1;

    public Piece GetSelectedPiece() => m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;
    public bool SetSelected(string prefabName)
    {
        m_selectedPiece = m_pieces.FindIndex(p => p.name == prefabName);
        return m_selectedPiece >= 0;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
    internal int m_level = 1;
    internal float m_rangeBuild = 40f;

    /// <summary>
    /// This stub ignores checkExtensions and returns the fixed m_level, unlike Valheim, where
    /// attached station extensions raise the level.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;

    /// <summary>A station of that name whose build range covers the point, or null.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
        => UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)
            .FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    Inventory m_inventory;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    /// <summary>Opens the container in the inventory screen; holding the key does nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        // This stub opens the container with no access, ward or in-use check, unlike Valheim,
        // which checks these before opening.
        InventoryGui.instance.Show(this);
        return true;
    }

    /// <summary>Writes the inventory into the ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Save() => m_nview.GetZDO().Set("items", m_inventory.Save());

    /// <summary>Rebuilds the inventory from the ZDO, at the saved slots.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Load() => m_inventory.Load(m_nview.GetZDO().GetString("items", ""));
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; internal set; }
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}
