// Stand-in for Valheim's item classes (Vector2i, ItemDrop with ItemData/SharedData, Inventory):
// plain data and the grid rules of stacking, free-slot filling, removal and saving.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Models items and a fixed grid inventory: ItemData clones share one SharedData but copy their
/// custom data, and Inventory keeps a flat list of items located by grid position. AddItem checks
/// with CanAddItem that matching stacks (same name, quality and world level, max stack above one)
/// plus empty slots hold the whole amount. It then tops up those stacks and puts the rest into the
/// first empty slots, row by row. Removal by name drains stacks in list order, and Load rebuilds
/// Save's lines from ObjectDB prefabs, skipping names it cannot find.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>A new item made from the prefab: its data, sharing the prefab's shared data, with the prefab as drop prefab.</summary>
    internal static ItemData FromPrefab(GameObject prefab)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        return item;
    }

    /// <summary>Drops a copy of the item (amount of it) into the world at the position.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var prefab = item.m_dropPrefab;
        var go = prefab != null ? Instantiate(prefab, position, rotation) : new GameObject(item.m_shared?.m_name ?? "item");
        var drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        go.transform.position = position;
        return drop;
    }

    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public ItemType m_itemType = ItemType.Material;
        public int m_maxStackSize = 1;
        public int m_maxQuality = 1;
        public float m_weight = 1f;
        public float m_food;
        public bool m_useDurability;
        public float m_maxDurability = 100f;
        public float m_durabilityPerLevel = 50f;
        public Sprite[] m_icons = Array.Empty<Sprite>();
        public PieceTable m_buildPieces;
        public SharedData Clone() => (SharedData)MemberwiseClone();
    }

    public enum ItemType
    {
        None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy,
        TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
    }

    public class ItemData : ICloneOnInstantiate
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy sharing the prefab's shared data, with its own custom data.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }
        object ICloneOnInstantiate.CloneForInstantiate() => Clone();

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public bool IsEquipable() => m_shared.m_itemType switch
        {
            ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Shield or ItemType.Torch
                or ItemType.Tool or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Utility => true,
            _ => false
        };

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        /// <summary>The item's description, then its quality, durability, weight and food lines, as tokens.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel, int stackOverride = -1)
        {
            var sb = new StringBuilder(item.m_shared.m_description);
            sb.Append('\n');
            if (item.m_shared.m_maxQuality > 1) sb.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            if (item.m_shared.m_useDurability)
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n$item_durability: <color=orange>{0:0}/{1:0}</color>", item.m_durability, item.GetMaxDurability(qualityLevel));
            if (item.m_shared.m_food > 0) sb.AppendFormat(CultureInfo.InvariantCulture, "\n$item_food_health: <color=orange>{0:0}</color>", item.m_shared.m_food);
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            sb.AppendFormat(CultureInfo.InvariantCulture, "\n$item_weight: <color=orange>{0:0.0}</color>", item.m_shared.m_weight * Math.Max(1, stack));
            return sb.ToString();
        }
    }
}

public class Inventory
{
    int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The name and background sprite are ignored in this stub, while the game's Inventory keeps
    /// both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    /// <summary>Called after every change of the items, as the game does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed() { }

    static bool Stackable(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;

    Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    int EmptySlots() => Enumerable.Range(0, m_width * m_height).Count(i => GetItemAt(i % m_width, i / m_width) == null);

    /// <summary>Room left in matching stacks plus whole stacks in empty slots covers the amount.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = m_inventory.Where(i => Stackable(i, item)).Sum(i => Math.Max(0, max - i.m_stack));
        return room + (long)EmptySlots() * max >= stack;
    }

    /// <summary>Stacks onto matching stacks, then fills the first free slots row by row; refuses (changing nothing) what does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int remaining = item.m_stack, max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (var i in m_inventory.Where(i => Stackable(i, item)).ToList())
        {
            int take = Math.Min(remaining, max - i.m_stack);
            if (take <= 0) continue;
            i.m_stack += take;
            remaining -= take;
        }
        bool first = true;
        while (remaining > 0)
        {
            var part = first ? item : item.Clone();
            first = false;
            part.m_stack = Math.Min(remaining, max);
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
            remaining -= part.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>Puts the item at the slot as it is, unmerged.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) return;
            int take = Math.Min(amount, i.m_stack);
            RemoveItem(i, take);
            amount -= take;
        }
    }

    /// <summary>One line per stack: prefab|stack|quality|durability|x|y|key=value;... (custom data escaped).</summary>
    internal string Save()
    {
        var sb = new StringBuilder();
        foreach (var i in m_inventory)
        {
            string custom = string.Join(";", i.m_customData.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
            sb.Append(string.Join("|", i.m_dropPrefab?.name ?? "", i.m_stack.ToString(CultureInfo.InvariantCulture), i.m_quality.ToString(CultureInfo.InvariantCulture),
                i.m_durability.ToString("R", CultureInfo.InvariantCulture), i.m_gridPos.x.ToString(CultureInfo.InvariantCulture), i.m_gridPos.y.ToString(CultureInfo.InvariantCulture), custom)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Rebuilds the items from Save's text at their saved slots.</summary>
    internal void Load(string data)
    {
        m_inventory.Clear();
        foreach (var line in (data ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = line.Split('|');
            var prefab = ObjectDB.instance?.GetItemPrefab(p[0]);
            if (prefab?.GetComponent<ItemDrop>() == null) continue;
            var item = ItemDrop.FromPrefab(prefab);
            item.m_stack = int.Parse(p[1], CultureInfo.InvariantCulture);
            item.m_quality = int.Parse(p[2], CultureInfo.InvariantCulture);
            item.m_durability = float.Parse(p[3], CultureInfo.InvariantCulture);
            item.m_gridPos = new Vector2i(int.Parse(p[4], CultureInfo.InvariantCulture), int.Parse(p[5], CultureInfo.InvariantCulture));
            item.m_customData = new Dictionary<string, string>();
            foreach (var kv in p[6].Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = kv.IndexOf('=');
                item.m_customData[Uri.UnescapeDataString(kv.Substring(0, eq))] = Uri.UnescapeDataString(kv.Substring(eq + 1));
            }
            m_inventory.Add(item);
        }
    }
}
