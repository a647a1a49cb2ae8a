// Stand-in for Valheim's HUD and inventory screens (Hud, MessageHud, InventoryGui, InventoryGrid,
// HotkeyBar), its localization, input wrapper, chat, console and main-menu marker: the vanilla
// click, split, drag and crafting rules the mod patches, printing what the player would see.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using StandIns;
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; internal set; }

    /// <summary>Prints "[TopLeft] text" or "[Center] text".</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool localize = true)
    {
        if (localize && Localization.instance != null) text = Localization.instance.Localize(text);
        // Prints at once, where the game draws the message on its HUD.
        HostOutput.Line($"[{type}] {text}" + (amount > 1 ? $" x{amount}" : ""));
    }
}

public class Localization
{
    public static Localization instance { get; internal set; }
    string m_language = "English";
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;
    internal void SetLanguage(string language) => m_language = language;
    public void AddWord(string key, string value) => m_words[key.TrimStart('$')] = value;

    /// <summary>Replaces each $token with its word; unknown tokens stay as they are.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
    }
}

public static class ZInput
{
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
}

public class Chat : MonoBehaviour
{
    public static Chat instance { get; internal set; }
    internal bool m_focus;
    public bool HasFocus() => m_focus;
}

public class Console : MonoBehaviour
{
    internal static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance { get; private set; }
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; internal set; }
    public TMP_Text m_hoverName;

    /// <summary>Shows the hover text of what the player's aim hits within reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        // bowDrawPercentage is ignored here; the game uses it for its bow draw indicator.
        var hoverable = player?.GetHoverObject()?.GetComponentInParent<Hoverable>();
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    internal Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    /// <summary>Keeps one slot element per grid cell of the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (m_elements.Count == w * h) return;
        foreach (var e in m_elements) Destroy(e.gameObject);
        m_elements.Clear();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var go = new GameObject($"slot {x},{y}", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                var element = go.AddComponent<InventoryElement>();
                element.Position = new Vector2i(x, y);
                m_elements.Add(element);
            }
    }
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go;
    }

    public List<ElementData> m_elements = new List<ElementData>();

    /// <summary>Keeps eight hotbar slots showing row 0 of the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIcons(Player player)
    {
        if (player == null) return;
        while (m_elements.Count < 8)
        {
            var go = new GameObject("hotkey " + (m_elements.Count + 1), typeof(RectTransform));
            go.transform.SetParent(transform, false);
            m_elements.Add(new ElementData { m_go = go });
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; internal set; }
    public InventoryGrid m_playerGrid;
    internal bool m_visible;
    internal Container m_currentContainer;
    ItemDrop.ItemData m_dragItem;
    Inventory m_dragInventory;
    int m_dragAmount = 1;
    internal ItemDrop.ItemData m_splitItem;
    internal Inventory m_splitInventory;
    internal int m_splitAmount = 1;
    internal Recipe m_selectedRecipe;

    public static bool IsVisible() => instance != null && instance.m_visible;
    internal ItemDrop.ItemData DragItem => m_dragItem;
    internal int DragAmount => m_dragAmount;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        m_playerGrid.m_inventory = Player.m_localPlayer?.GetInventory();
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
    }

    internal void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = item == null ? null : inventory;
        m_dragAmount = item == null ? 1 : amount;
    }

    /// <summary>A click on a slot: with a stack on the cursor it is placed there; otherwise Ctrl moves
    /// (or drops, with no container open), Shift opens the split dialog and a plain click picks the stack up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var inventory = grid.GetInventory();
        if (m_dragItem != null)
        {
            if (m_dragInventory == inventory && item == null && m_dragAmount >= m_dragItem.m_stack) m_dragItem.m_gridPos = pos;
            SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                if (m_currentContainer != null)
                {
                    var target = inventory == m_currentContainer.GetInventory() ? player.GetInventory() : m_currentContainer.GetInventory();
                    var moved = item.Clone();
                    if (target.AddItem(moved)) inventory.RemoveItem(item);
                }
                else player.DropItem(inventory, item, item.m_stack);
                break;
            case InventoryGrid.Modifier.Split when item.m_stack > 1:
                m_splitItem = item;
                m_splitInventory = inventory;
                m_splitAmount = item.m_stack / 2;
                break;
            default:
                SetupDragItem(item, inventory, item.m_stack);
                break;
        }
    }

    /// <summary>The split dialog's OK: the chosen amount of the stack goes on the cursor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnSplitOk()
    {
        if (m_splitItem == null) return;
        SetupDragItem(m_splitItem, m_splitInventory, Math.Max(1, Math.Min(m_splitAmount, m_splitItem.m_stack)));
        m_splitItem = null;
        m_splitInventory = null;
    }

    /// <summary>Crafts the selected recipe from the inventory at the player's current station.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void DoCrafting(Player player)
    {
        var recipe = m_selectedRecipe;
        if (recipe == null || player == null) return;
        if (!player.HaveRequirements(recipe, false, 1))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        var result = recipe.m_item.m_itemData.Clone();
        result.m_dropPrefab = recipe.m_item.gameObject;
        result.m_stack = Math.Max(1, recipe.m_amount);
        result.m_durability = result.GetMaxDurability();
        if (!player.GetInventory().CanAddItem(result))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        player.ConsumeResources(recipe.m_resources, 1);
        player.GetInventory().AddItem(result);
        HostOutput.Line($"[Crafted] {Localization.instance.Localize(result.m_shared.m_name)} x{result.m_stack}");
    }
}
