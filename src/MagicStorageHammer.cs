/*
 * Lets the local player build with the hammer using materials held in a storage network. A postfix
 * on HaveRequirements turns a failed build check into a pass when carried plus stored counts cover
 * the cost, and a prefix/postfix pair on ConsumeResources takes from storage whatever the
 * inventory lacks. MagicStorageHammerSystem keeps one static snapshot of the build core's
 * containers and per-item totals. Equipping the hammer prewarms it, BeginMenuSnapshot reuses or
 * rebuilds it, and every Inventory.Changed call drops it. Prewarm sets the refresh deadlines to
 * infinity, so timed rescans stop until Invalidate clears the totals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagicStorageValheim;

internal static class MagicStorageHammerSystem
{
    internal const string PrefabName = "MagicStorageHammer";
    /// <summary>
    /// Core that the cached containers and totals belong to. A different core makes EnsureSnapshot
    /// rebuild the containers and makes BeginMenuSnapshot invalidate.
    /// </summary>
    private static StorageCore _cachedCore;
    private static List<Container> _cachedContainers;
    /// <summary>
    /// Sum of m_stack per shared item name across the cached containers, compared ordinally. Null
    /// means the next read must recount.
    /// </summary>
    private static Dictionary<string, int> _cachedTotals;
    /// <summary>
    /// Same sums for the player's own inventory, filled only through Prewarm.
    /// </summary>
    private static Dictionary<string, int> _cachedPlayerTotals;
    /// <summary>
    /// Realtime deadlines for the timed refresh. Prewarm sets both to positive infinity, which
    /// freezes the snapshot for menu checks.
    /// </summary>
    private static float _nextContainerRefresh;
    private static float _nextTotalsRefresh;
    private const float ContainerRefreshSeconds = 5f;
    private const float TotalsRefreshSeconds = 0.35f;
    [ThreadStatic] internal static bool MenuSnapshotScope;
    /// <summary>
    /// Set only at the end of Prewarm and cleared by Invalidate. CanAffordMenuSnapshot refuses to
    /// answer while it is false.
    /// </summary>
    private static bool _menuSnapshotValid;

    /// <summary>
    /// Matches an equipped item whose drop prefab is named exactly PrefabName or starts with
    /// "MagicStorageHammer(", so Unity instance names such as "MagicStorageHammer(Clone)" also
    /// count.
    /// </summary>
    internal static bool IsEquipped(Player player)
    {
        Inventory inv = player?.GetInventory();
        if (inv == null) return false;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            if (item?.m_equipped != true || item.m_dropPrefab == null) continue;
            string prefab = item.m_dropPrefab.name ?? "";
            if (prefab == PrefabName || prefab.StartsWith("MagicStorageHammer(")) return true;
        }
        return false;
    }

    /// <summary>
    /// The core's own container comes first, then every StorageUnit in the scene whose centre lies
    /// within NetworkRadius of the core. With a radius of 20, a unit 19.5 away is included and one
    /// 20.5 away is not. This scans the whole scene, which is why callers cache the result.
    /// </summary>
    private static List<Container> BuildContainers(StorageCore core)
    {
        List<Container> containers = new();
        if (core == null) return containers;
        if (core.Container != null) containers.Add(core.Container);
        foreach (StorageUnit unit in UnityEngine.Object.FindObjectsByType<StorageUnit>(FindObjectsSortMode.None))
        {
            if (unit?.Container == null) continue;
            if (Vector3.Distance(core.transform.position, unit.transform.position) <= MagicStoragePlugin.NetworkRadius.Value)
                containers.Add(unit.Container);
        }
        return containers;
    }

    private static void EnsureSnapshot(StorageCore core)
    {
        if (core == null) return;
        float now = Time.realtimeSinceStartup;
        // Containers are rebuilt when the core changes, on first use, or after 5 s. Clearing
        // _cachedTotals here forces the recount below even if the totals deadline has not yet
        // passed.
        if (_cachedCore != core || _cachedContainers == null || now >= _nextContainerRefresh)
        {
            _cachedCore = core;
            _cachedContainers = BuildContainers(core);
            _nextContainerRefresh = now + ContainerRefreshSeconds;
            _cachedTotals = null;
        }
        // Totals younger than 0.35 s are reused. Calls at t=10.0 and t=10.2 share one count, and a
        // call at t=10.4 recounts.
        if (_cachedTotals != null && now < _nextTotalsRefresh) return;
        Dictionary<string, int> totals = new(StringComparer.Ordinal);
        foreach (Container container in _cachedContainers)
        {
            Inventory inv = container?.GetInventory();
            if (inv == null) continue;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                string name = item?.m_shared?.m_name;
                if (string.IsNullOrEmpty(name)) continue;
                // For a name not seen yet, TryGetValue leaves current at 0, so the first stack
                // starts the sum.
                totals.TryGetValue(name, out int current);
                totals[name] = current + item.m_stack;
            }
        }
        _cachedTotals = totals;
        _nextTotalsRefresh = now + TotalsRefreshSeconds;
    }

    /// <summary>
    /// When a core is given, the cache is cleared only if it belongs to that core. The container
    /// list is kept, while both totals and the menu flag are cleared, so the next BeginMenuSnapshot
    /// prewarms again.
    /// </summary>
    internal static void Invalidate(StorageCore core = null)
    {
        if (core != null && _cachedCore != core) return;
        _cachedTotals = null;
        _cachedPlayerTotals = null;
        _nextTotalsRefresh = 0f;
        _menuSnapshotValid = false;
    }

    private static void CachePlayerTotals(Player player)
    {
        Dictionary<string, int> totals = new(StringComparer.Ordinal);
        Inventory inv = player?.GetInventory();
        if (inv != null)
        {
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                string name = item?.m_shared?.m_name;
                if (string.IsNullOrEmpty(name)) continue;
                totals.TryGetValue(name, out int current);
                totals[name] = current + item.m_stack;
            }
        }
        _cachedPlayerTotals = totals;
    }

    /// <summary>
    /// Refreshes the storage and carried-item snapshot for the player's build core so that
    /// placement checks can read it without rescanning.
    /// </summary>
    internal static void Prewarm(Player player)
    {
        if (!IsEquipped(player)) return;
        if (!WirelessRemoteSystem.TryGetBuildCore(player, out StorageCore core)) return;
        // Skips the rebuild when the same core already has both totals. After any Invalidate, the
        // totals are null and the rebuild runs.
        if (_cachedCore == core && _cachedTotals != null && _cachedPlayerTotals != null) return;
        _cachedCore = core;
        _cachedContainers = BuildContainers(core);
        _nextContainerRefresh = float.PositiveInfinity;
        _cachedTotals = null;
        _nextTotalsRefresh = 0f;
        EnsureSnapshot(core);
        _nextTotalsRefresh = float.PositiveInfinity;
        CachePlayerTotals(player);
        _menuSnapshotValid = true;
    }

    /// <summary>
    /// Reuses the last valid snapshot, otherwise prewarms once. Returns whether a snapshot is available.
    /// </summary>
    internal static bool BeginMenuSnapshot(Player player)
    {
        if (!IsEquipped(player)) return false;
        // The snapshot stands only while its Core is still the linked one in the remote's range;
        // out of range the build check falls back to the inventory alone.
        if (!WirelessRemoteSystem.TryGetBuildCore(player, out StorageCore core) || core != _cachedCore) Invalidate();
        // Fast path: the earlier snapshot still belongs to the current core and has not been
        // invalidated.
        if (_menuSnapshotValid && _cachedCore != null && _cachedTotals != null && _cachedPlayerTotals != null) return true;
        Prewarm(player);
        // Prewarm returns early without a hammer or a build core, so the flags are checked again
        // rather than assumed.
        return _menuSnapshotValid && _cachedCore != null && _cachedTotals != null && _cachedPlayerTotals != null;
    }

    /// <summary>
    /// Checks the piece's resources against the cached storage and carried totals
    /// using dictionary lookups only.
    /// </summary>
    internal static bool CanAffordMenuSnapshot(Player player, Piece piece)
    {
        // With no valid snapshot the answer is false, which leaves the vanilla result unchanged.
        if (piece?.m_resources == null || !_menuSnapshotValid || _cachedTotals == null) return false;
        foreach (Piece.Requirement need in piece.m_resources)
        {
            if (need?.m_resItem?.m_itemData?.m_shared == null) continue;
            int amount = RequirementAmount(need);
            if (amount <= 0) continue;
            string canonical = need.m_resItem.m_itemData.m_shared.m_name;
            _cachedTotals.TryGetValue(canonical, out int stored);
            int carried = 0;
            // If the player totals are null, TryGetValue is not called and carried stays 0.
            _cachedPlayerTotals?.TryGetValue(canonical, out carried);
            // For example, a cost of 10 wood with 4 carried and 5 stored gives 9 < 10, so the
            // piece is refused.
            if (carried + stored < amount) return false;
        }
        return true;
    }
    /// <summary>
    /// Live count with no caching. CanAfford and the consume prefix use it to see what is carried
    /// at that moment.
    /// </summary>
    internal static int InventoryCount(Player player, string sharedName)
    {
        Inventory inv = player?.GetInventory();
        if (inv == null || string.IsNullOrEmpty(sharedName)) return 0;
        int total = 0;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
            if (item?.m_shared != null && item.m_shared.m_name == sharedName) total += item.m_stack;
        return total;
    }

    /// <summary>
    /// Goes through EnsureSnapshot, so after Prewarm it returns the frozen totals until Invalidate
    /// runs.
    /// </summary>
    internal static int StoredCount(StorageCore core, string sharedName)
    {
        if (core == null || string.IsNullOrEmpty(sharedName)) return 0;
        EnsureSnapshot(core);
        return _cachedTotals != null && _cachedTotals.TryGetValue(sharedName, out int total) ? total : 0;
    }

    /// <summary>
    /// A quality below 1 is raised to 1 and negative amounts become 0. If GetAmount throws, the
    /// base m_amount is used instead.
    /// </summary>
    internal static int RequirementAmount(Piece.Requirement req, int quality = 1)
    {
        if (req == null) return 0;
        try { return Math.Max(0, req.GetAmount(Math.Max(1, quality))); }
        catch { return Math.Max(0, req.m_amount); }
    }

    /// <summary>
    /// Reads the private m_buildPieces field by reflection and calls its GetSelectedPiece. Any
    /// failure returns null, and the consume prefix then does nothing.
    /// </summary>
    internal static Piece SelectedBuildPiece(Player player)
    {
        if (player == null) return null;
        try
        {
            FieldInfo buildPiecesField = AccessTools.Field(typeof(Player), "m_buildPieces");
            object buildPieces = buildPiecesField?.GetValue(player);
            if (buildPieces == null) return null;
            MethodInfo getSelectedPiece = AccessTools.Method(buildPieces.GetType(), "GetSelectedPiece");
            return getSelectedPiece?.Invoke(buildPieces, null) as Piece;
        }
        catch { return null; }
    }

    /// <summary>
    /// Applies the same rule as CanAffordMenuSnapshot, but counts the inventory live for each
    /// requirement and uses EnsureSnapshot's timed refresh rather than the frozen player totals.
    /// </summary>
    internal static bool CanAfford(Player player, Piece piece)
    {
        if (!IsEquipped(player) || piece?.m_resources == null) return false;
        if (!WirelessRemoteSystem.TryGetBuildCore(player, out StorageCore core)) return false;
        EnsureSnapshot(core);
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req?.m_resItem?.m_itemData?.m_shared == null) continue;
            int required = RequirementAmount(req);
            if (required <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (InventoryCount(player, name) + StoredCount(core, name) < required) return false;
        }
        return true;
    }
}

// Equipping the hammer warms the snapshot before the first hover.
[HarmonyPatch]
internal static class MagicStorageHammerEquipPrewarmPatch
{
    /// <summary>
    /// Picks the first EquipItem overload that takes an ItemData. If no overload matches,
    /// FirstOrDefault yields null.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        return typeof(Humanoid).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(m => m.Name == "EquipItem"
                && m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData)));
    }

    private static void Postfix(Humanoid __instance, object[] __args)
    {
        if (__instance is not Player player || player != Player.m_localPlayer) return;
        // The item is found by type among the arguments, not by position, so it works on any
        // matching overload.
        ItemDrop.ItemData item = __args?.OfType<ItemDrop.ItemData>().FirstOrDefault();
        string prefab = item?.m_dropPrefab?.name ?? "";
        if (prefab != MagicStorageHammerSystem.PrefabName && !prefab.StartsWith("MagicStorageHammer(")) return;
        MagicStorageHammerSystem.Prewarm(player);
    }
}

[HarmonyPatch]
internal static class MagicStorageHammerHaveRequirementsPatch
{
    /// <summary>
    /// Targets every bool-returning HaveRequirements overload that takes a Piece and an enum named
    /// RequirementMode.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        return typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == "HaveRequirements" && m.ReturnType == typeof(bool)
                && m.GetParameters().Any(p => p.ParameterType == typeof(Piece))
                && m.GetParameters().Any(p => p.ParameterType.IsEnum && p.ParameterType.Name == "RequirementMode"));
    }

    private static void Postfix(Player __instance, object[] __args, ref bool __result)
    {
        // Acts only on a failed check for the local player holding the hammer. It can turn a fail
        // into a pass but never the reverse.
        if (__result || __instance != Player.m_localPlayer
            || !MagicStorageHammerSystem.IsEquipped(__instance)) return;
        Piece piece = __args?.OfType<Piece>().FirstOrDefault();
        if (piece == null) return;
        object mode = (__args ?? Array.Empty<object>()).FirstOrDefault(a =>
            a != null && a.GetType().IsEnum && a.GetType().Name == "RequirementMode");
        if (mode == null) return;
        string modeName = mode.ToString();
        // The mode is compared by name. Only CanBuild and CanAlmostBuild are overridden, and other
        // modes keep the vanilla result.
        if (!string.Equals(modeName, "CanBuild", StringComparison.Ordinal)
            && !string.Equals(modeName, "CanAlmostBuild", StringComparison.Ordinal)) return;
        // A build station out of range keeps the failed result; storage stands in for resources
        // alone.
        if (piece.m_craftingStation != null
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position) == null) return;
        if (!MagicStorageHammerSystem.BeginMenuSnapshot(__instance)) return;
        if (MagicStorageHammerSystem.CanAffordMenuSnapshot(__instance, piece)) __result = true;
    }
}

// Any inventory change, a move by hand included, drops the frozen snapshot, so the next build
// check counts storage and carried items again.
[HarmonyPatch(typeof(Inventory), "Changed")]
internal static class MagicStorageHammerInventoryChangedPatch
{
    private static void Postfix() => MagicStorageHammerSystem.Invalidate();
}

[HarmonyPatch]
internal static class MagicStorageHammerConsumeResourcesPatch
{
    /// <summary>
    /// Counts nested ConsumeResources calls on this thread, so only the outermost call plans and
    /// consumes. Inner calls just move the counter.
    /// </summary>
    [ThreadStatic] private static int _depth;
    /// <summary>
    /// Amount the inventory lacks per item name, worked out before vanilla removes anything.
    /// </summary>
    [ThreadStatic] private static List<KeyValuePair<string, int>> _shortfalls;
    [ThreadStatic] private static StorageCore _core;

    private static IEnumerable<MethodBase> TargetMethods()
    {
        return typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == "ConsumeResources" && m.GetParameters().Any(p => p.ParameterType == typeof(Piece.Requirement[])));
    }

    private static void Prefix(Player __instance, object[] __args)
    {
        // The counter is raised before any early return, so the Postfix decrement always stays
        // balanced.
        _depth++;
        if (_depth != 1 || __instance != Player.m_localPlayer
            || !MagicStorageHammerSystem.IsEquipped(__instance)) return;
        // Clears the previous plan so a call that exits early cannot reuse it.
        _shortfalls = null;
        _core = null;
        if (!WirelessRemoteSystem.TryGetBuildCore(__instance, out StorageCore core)) return;
        Piece.Requirement[] requirements = __args?.FirstOrDefault(a => a is Piece.Requirement[]) as Piece.Requirement[];
        if (requirements == null) return;
        Piece selected = MagicStorageHammerSystem.SelectedBuildPiece(__instance);
        // Acts only when the array is the selected piece's own resource array, checked by
        // reference. Other ConsumeResources callers are left to vanilla.
        if (selected?.m_resources == null || !ReferenceEquals(requirements, selected.m_resources)) return;
        int quality = 1;
        // The first positive int argument is taken as the quality level; with none, quality stays 1.
        foreach (object argument in __args ?? Array.Empty<object>())
            if (argument is int value && value > 0) { quality = value; break; }
        List<KeyValuePair<string, int>> shortfalls = new();
        foreach (Piece.Requirement req in requirements)
        {
            if (req?.m_resItem?.m_itemData?.m_shared == null) continue;
            int required = MagicStorageHammerSystem.RequirementAmount(req, quality);
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            // For example, a cost of 10 with 6 carried leaves 4 missing, which storage supplies in
            // the Postfix. With 12 carried the result is floored at 0.
            int missing = Math.Max(0, required - MagicStorageHammerSystem.InventoryCount(__instance, name));
            if (missing > 0) shortfalls.Add(new KeyValuePair<string, int>(name, missing));
        }
        // With nothing missing, _core stays null and the Postfix consumes nothing.
        if (shortfalls.Count > 0) { _core = core; _shortfalls = shortfalls; }
    }

    private static void Postfix()
    {
        try
        {
            // Only the outermost call consumes, and only when the prefix recorded a shortfall.
            if (_depth == 1 && _core != null && _shortfalls != null)
            {
                foreach (KeyValuePair<string, int> item in _shortfalls)
                    if (!StorageNetwork.Consume(_core, item.Key, item.Value))
                        MagicStoragePlugin.Log.LogWarning($"Magic Storage Hammer: storage changed before consumption of {item.Value}x {item.Key} completed.");
                // The storage contents changed, so the cached totals for this core are dropped.
                MagicStorageHammerSystem.Invalidate(_core);
            }
        }
        finally
        {
            // Runs in finally so the state is reset even if Consume or logging throws. The counter
            // is clamped at 0.
            if (_depth == 1) { _shortfalls = null; _core = null; }
            _depth = Math.Max(0, _depth - 1);
        }
    }
}
