// Stand-in for Valheim's characters (Character, Humanoid, Player, Skills): the local player's
// inventory, equipment, known materials and recipes, crafting station, skills, and the vanilla
// build and crafting checks (HaveRequirements, ConsumeResources) over the inventory and the
// build stations in range.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using StandIns;
using UnityEngine;

/// <summary>
/// Plays the local player's side of building and crafting. Humanoid keeps an 8x4 Inventory and
/// equipment slots, and EquipItem clears the slot (both hands for two-handed weapons and bows)
/// before setting the item, also handing its build pieces to the player. Player learns materials
/// from picked-up items, then learns recipes whose materials are all known. It lists recipes for
/// its current station at that station's level, and it checks and consumes requirements by counting
/// and removing items by name in its own inventory.
/// </summary>
public class Character : MonoBehaviour
{
    public string m_name = "";
}

public class Skills
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9,
        BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103,
        Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999
    }

    internal readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out var v) ? v : 0f;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    internal ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Equips the item in its slot, unequipping what that slot (or hand) held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemType.Shield: UnequipItem(m_leftItem); m_leftItem = item; break;
            case ItemDrop.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemType.Bow: UnequipItem(m_leftItem); UnequipItem(m_rightItem); m_rightItem = item; break;
            case ItemDrop.ItemType.Chest: UnequipItem(m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemType.Legs: UnequipItem(m_legItem); m_legItem = item; break;
            case ItemDrop.ItemType.Helmet: UnequipItem(m_helmetItem); m_helmetItem = item; break;
            case ItemDrop.ItemType.Shoulder: UnequipItem(m_shoulderItem); m_shoulderItem = item; break;
            case ItemDrop.ItemType.Utility: UnequipItem(m_utilityItem); m_utilityItem = item; break;
            default: UnequipItem(m_rightItem); m_rightItem = item; break;
        }
        item.m_equipped = true;
        if (this is Player p && item.m_shared.m_buildPieces != null) p.m_buildPieces = item.m_shared.m_buildPieces;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (this is Player p && item.m_shared.m_buildPieces != null && p.m_buildPieces == item.m_shared.m_buildPieces) p.m_buildPieces = null;
    }

    /// <summary>Food and consumables are eaten (one leaves the inventory); equipment is equipped or unequipped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.GetAllItems().Contains(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemType.Consumable || item.m_shared.m_food > 0)
        {
            inventory.RemoveItem(item, 1);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_consumed " + item.m_shared.m_name);
        }
        else if (item.IsEquipable())
        {
            if (item.m_equipped) UnequipItem(item);
            else EquipItem(item);
        }
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public float m_maxInteractDistance = 5f;
    internal PieceTable m_buildPieces;
    internal readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    internal readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    internal readonly Skills m_skills = new Skills();
    CraftingStation m_currentStation;
    internal Vector3 m_lookDir = Vector3.forward;

    public Vector3 GetEyePoint() => transform.position + new Vector3(0, 1.6f, 0);
    public Vector3 GetLookDir() => m_lookDir;

    /// <summary>What the aim hits within interact reach.</summary>
    public GameObject GetHoverObject()
        => Physics.Raycast(new Ray(GetEyePoint(), m_lookDir), out var hit, m_maxInteractDistance) ? hit.collider.gameObject : null;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFront = false)
        => MessageHud.instance?.ShowMessage(type, msg, amount, icon);

    /// <summary>A picked-up item becomes a known material, and recipes may become known.</summary>
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null || !m_knownMaterial.Add(item.m_shared.m_name)) return;
        UpdateKnownRecipesList();
    }

    /// <summary>Learns every enabled recipe whose materials are all known.</summary>
    public void UpdateKnownRecipesList()
    {
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe.m_enabled || recipe.m_item == null) continue;
            if (recipe.m_resources.All(r => r.m_resItem == null || m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name)))
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
        }
    }

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>Known, enabled recipes of the current station at its level, or the station-free ones when there is none.</summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe.m_enabled || recipe.m_item == null || !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)) continue;
            if (m_currentStation == null ? recipe.m_craftingStation == null
                : recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == m_currentStation.m_name && m_currentStation.GetLevel() >= recipe.m_minStationLevel)
                available.Add(recipe);
        }
    }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
        => m_skills.m_levels[skill] = m_skills.GetSkillLevel(skill) + value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.CanBuild && piece.m_craftingStation != null
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        foreach (var req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            switch (mode)
            {
                case RequirementMode.IsKnown: if (!m_knownMaterial.Contains(name)) return false; break;
                case RequirementMode.CanAlmostBuild: if (m_inventory.CountItems(name) <= 0) return false; break;
                default: if (m_inventory.CountItems(name) < req.m_amount) return false; break;
            }
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
        => recipe.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);

    /// <summary>Removes what each requirement asks for at that quality from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        foreach (var req in requirements)
            if (req.m_resItem != null)
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel), itemQuality);
    }

    /// <summary>Drops the amount of the stack in front of the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0 || !inventory.GetAllItems().Contains(item)) return false;
        if (item.m_equipped) UnequipItem(item);
        ItemDrop.DropItem(item, amount, transform.position + m_lookDir, Quaternion.identity);
        inventory.RemoveItem(item, amount);
        // Unlike the game, this stub also reports each drop as a "[World] dropped" line through
        // HostOutput.
        HostOutput.Line($"[World] dropped {amount}x {Localization.instance.Localize(item.m_shared.m_name)}");
        return true;
    }
}
