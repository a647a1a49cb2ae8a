/*
 * Moves items between a player's inventory and a network of storage containers around a storage
 * core, using guarded transfers that verify each step before committing. FindUnits collects
 * containers within the configured radius and sorts them by distance, with the core's own
 * container first. It also reloads containers this client does not own. Each single deposit goes
 * through TryDepositWithOneRefresh, which offers the stack to each container through
 * TryCommitDeposit: claim ownership, validate slots, add a clone, check totals, save, then remove
 * from the source. SyncStacks merges stacks inside single containers from a precomputed plan.
 * DepositAll leaves a per-stack account in LastDepositAllReport.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace MagicStorageValheim;

/// <summary>
/// All members are static, and the only shared mutable state is LastDepositAllReport. Every
/// persistent save goes through SaveToNetwork, which refuses containers this client does not own.
/// </summary>
public static class StorageNetwork
{
    /// <summary>Presentation snapshot for the most recent Deposit All refresh.</summary>
    public static DepositAllReport LastDepositAllReport { get; private set; }

    /// <summary>
    /// Uses the raw shared name, or a placeholder when the item or its shared data is null,
    /// whenever localization is not ready or its Localize call throws.
    /// </summary>
    private static string DisplayItemName(ItemDrop.ItemData item)
    {
        string name = item?.m_shared?.m_name ?? "<unknown item>";
        try
        {
            if (Localization.instance != null) return Localization.instance.Localize(name);
        }
        catch { }
        return name;
    }

    /// <summary>
    /// Adds one report entry per stack that stayed in the player's inventory. Protected stacks add
    /// to both the stack and item counters, while genuine failures only add to FailedStacks.
    /// </summary>
    private static void RecordDepositIssue(DepositAllReport report, ItemDrop.ItemData item,
        int amount, string reason, bool protectedItem)
    {
        report.Entries.Add(new DepositAllEntry
        {
            Item = DisplayItemName(item),
            Amount = amount,
            Reason = reason ?? "unknown reason",
            Protected = protectedItem
        });
        if (protectedItem)
        {
            report.ProtectedStacks++;
            report.ProtectedItems += amount;
        }
        else
        {
            report.FailedStacks++;
        }
    }

    // ---- v1.4.9 atomic storage contracts ------------------------------
    // These helpers are deliberately conservative. They do not move or rewrite
    // stored items merely because validation failed.

    private static bool TryGetNetworkView(Container container, out ZNetView nview, out string reason)
    {
        // Checks run from the container down to its ZDO, and the first failing check sets the
        // reason that callers log or return. An exception from the component lookup becomes a
        // false result instead of propagating.
        nview = null; reason = null;
        if (container == null) { reason = "container is null"; return false; }
        try
        {
            nview = container.GetComponent<ZNetView>();
            if (nview == null) { reason = "missing ZNetView"; return false; }
            if (!nview.IsValid()) { reason = "invalid ZNetView"; return false; }
            if (nview.GetZDO() == null) { reason = "missing ZDO"; return false; }
            return true;
        }
        catch (Exception e)
        {
            reason = "network-view check failed: " + e.GetBaseException().Message;
            return false;
        }
    }

    /// <summary>
    /// Validation never rearranges stored items. It only ensures the physical
    /// Inventory dimensions and existing stack slots are internally
    /// self-consistent.
    /// </summary>
    public static bool ValidateStorageSlots(Container container, out string reason)
    {
        reason = null;
        // A null container or inventory counts as invalid, not as empty, so callers skip it
        // instead of writing to it.
        if (container == null || container.GetInventory() == null)
        {
            reason = "container/inventory unavailable";
            return false;
        }

        Inventory inventory = container.GetInventory();
        int width = inventory.GetWidth(), height = inventory.GetHeight();
        // Zero or negative dimensions fail before any slot check, because no grid position could
        // be in bounds.
        if (width <= 0 || height <= 0)
        {
            reason = $"invalid inventory dimensions {width}x{height}";
            return false;
        }

        // The tier comparison only happens when a StorageUnit component exists and its
        // TryGetExpectedInventoryDimensions call succeeds. A core's container without that
        // component skips it.
        StorageUnit unit = container.GetComponent<StorageUnit>();
        if (unit != null && unit.TryGetExpectedInventoryDimensions(out int expectedWidth, out int expectedHeight) &&
            (width != expectedWidth || height != expectedHeight))
        {
            reason = $"tier capacity mismatch: actual {width}x{height}, expected {expectedWidth}x{expectedHeight} ({unit.TierName})";
            return false;
        }

        // Records each occupied cell so two stacks claiming the same cell are caught. The first
        // problem found is reported and the scan stops there.
        HashSet<long> occupied = new();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            // Null entries in the item list are ignored and do not occupy a cell.
            if (item == null) continue;
            int x = item.m_gridPos.x, y = item.m_gridPos.y;
            string name = item.m_shared?.m_name ?? "<unknown>";
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                reason = $"'{name}' has out-of-bounds slot ({x},{y}) in {width}x{height}";
                return false;
            }
            // Packs y into the high 32 bits and x into the low 32 bits, so each in-bounds cell
            // gets a distinct key; for example (3,2) becomes (2 << 32) | 3 = 8589934595.
            long key = ((long)y << 32) | (uint)x;
            if (!occupied.Add(key))
            {
                reason = $"'{name}' overlaps an existing stack at ({x},{y})";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Rediscover the current network and report every container whose
    /// slots fail validation before any user inspects or mutates the network.
    /// </summary>
    public static List<Container> RefreshOnOpen(StorageCore core)
    {
        // FindUnits already reloads containers this client does not own, so this pass only counts
        // stacks and validates slots.
        List<Container> containers = FindUnits(core);
        int invalid = 0, visibleItems = 0;
        foreach (Container container in containers)
        {
            if (container == null) continue;
            if (container.GetInventory() != null)
                visibleItems += container.GetInventory().GetAllItems().Count;

            // An invalid container is logged but still returned in the list. TryCommitDeposit and
            // SyncStacks validate again and skip it themselves.
            if (!ValidateStorageSlots(container, out string reason))
            {
                invalid++;
                MagicStoragePlugin.Log.LogWarning(
                    $"v1.4.9 Core-open integrity warning in {DescribeContainer(container)}: {reason}. " +
                    "No items were moved or deleted; unsafe deposits will be skipped.");
            }
        }
        // The stack total counts item records across all rediscovered containers, not item
        // quantities.
        MagicStoragePlugin.Log.LogInfo(
            $"v1.4.9 Core-open refresh: rediscovered {containers.Count} container(s), " +
            $"{visibleItems} stack(s), {invalid} container(s) requiring attention.");
        return containers;
    }

    /// <summary>
    /// Returns true only when the container has a valid network view and this client owns it after
    /// a possible claim. Callers use it before changing a container's inventory.
    /// </summary>
    private static bool EnsureWriteOwnership(Container container)
    {
        if (!TryGetNetworkView(container, out var nview, out string reason))
        {
            MagicStoragePlugin.Log.LogWarning(
                $"v1.4.9 Storage write skipped for {DescribeContainer(container)}: {reason}.");
            return false;
        }
        try
        {
            // Claim ownership through the private ClaimOwnership method, then
            // confirm it before allowing any write.
            if (!nview.IsOwner())
                AccessTools.Method(typeof(ZNetView), "ClaimOwnership", Type.EmptyTypes)?.Invoke(nview, null);

            // Ownership is read again after the claim because the reflected call's return value is
            // ignored. If ClaimOwnership is not found, the null-conditional skips the call and
            // this check alone decides.
            if (!nview.IsValid() || nview.GetZDO() == null || !nview.IsOwner())
            {
                MagicStoragePlugin.Log.LogWarning(
                    $"v1.4.9 Storage write skipped for {DescribeContainer(container)}: ownership was not confirmed.");
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            // Exceptions from reflection or the network view become a logged refusal, so a failed
            // claim never lets a write proceed.
            MagicStoragePlugin.Log.LogWarning(
                $"Storage sync: could not claim Container ownership for {DescribeContainer(container)}: {e.GetBaseException().Message}");
            return false;
        }
    }

    /// <summary>
    /// A read-only check that makes no claim. It runs right before and after a save to catch
    /// ownership passing to another client in between.
    /// </summary>
    private static bool StillOwnsWritableContainer(Container container, out string reason)
    {
        reason = null;
        if (!TryGetNetworkView(container, out var nview, out reason)) return false;
        try
        {
            if (!nview.IsOwner())
            {
                reason = "ownership changed";
                return false;
            }
        }
        catch (Exception e)
        {
            reason = "ownership re-check failed: " + e.GetBaseException().Message;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Re-reads a container's inventory from its network data, but only for containers this client
    /// does not own. Owned containers keep their in-memory inventory untouched.
    /// </summary>
    private static void ReloadFromNetwork(Container container)
    {
        if (container == null) return;
        try
        {
            var nview = container.GetComponent<ZNetView>();
            // Returning early for owned containers keeps local edits that have not been saved yet
            // from being replaced by this reload.
            if (nview == null || !nview.IsValid() || nview.GetZDO() == null || nview.IsOwner()) return;
            // Load is found by reflection. If it is missing, nothing is reloaded, but the tier
            // dimensions below are still applied.
            AccessTools.Method(typeof(Container), "Load", Type.EmptyTypes)?.Invoke(container, null);
            // Re-assert per-tier dimensions after a re-read so the
            // next FindUnits pass sees current widths (cheap — width+height only).
            container.GetComponent<StorageUnit>()?.EnsureRuntimeInventoryDimensions("network reload");
        }
        catch (Exception e)
        {
            MagicStoragePlugin.Log.LogWarning($"Storage sync: Container reload failed: {e.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Returns true only when ownership holds before the save, Save exists, the call does not
    /// throw, and ownership still holds afterwards. Callers must not treat a false result as a
    /// durable write.
    /// </summary>
    private static bool SaveToNetwork(Container container)
    {
        if (container == null) return false;
        try
        {
            // Containers this client does not own must never be saved by this path.
            if (!StillOwnsWritableContainer(container, out string ownershipReason))
            {
                MagicStoragePlugin.Log.LogWarning(
                    $"v1.4.9 Storage save refused for {DescribeContainer(container)}: {ownershipReason}.");
                return false;
            }
            // Save is looked up by reflection on every call, and a missing method is reported as a
            // refusal instead of silently succeeding.
            var save = AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes);
            if (save == null)
            {
                MagicStoragePlugin.Log.LogWarning(
                    $"v1.4.9 Storage save refused for {DescribeContainer(container)}: Container.Save was not found.");
                return false;
            }
            save.Invoke(container, null);

            // Confirm the network object is still owned after save; otherwise
            // report failure to callers instead of assuming durable success.
            if (!StillOwnsWritableContainer(container, out string afterReason))
            {
                MagicStoragePlugin.Log.LogWarning(
                    $"v1.4.9 Storage save could not be confirmed for {DescribeContainer(container)}: {afterReason}.");
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            MagicStoragePlugin.Log.LogWarning(
                $"Storage sync: Container save failed for {DescribeContainer(container)}: {e.GetBaseException().Message}");
            return false;
        }
    }

    private static void DiscardUncommittedMutation(Container container)
    {
        // Restore persisted state after an attempted mutation loses its
        // save/source/ownership guard.
        if (container == null) return;
        try
        {
            // Unlike ReloadFromNetwork, this does not skip owned containers, because the edits
            // being thrown away live in the owning client's memory. It still needs a valid view
            // and ZDO.
            if (!TryGetNetworkView(container, out _, out _)) return;
            AccessTools.Method(typeof(Container), "Load", Type.EmptyTypes)?.Invoke(container, null);
        }
        catch (Exception e)
        {
            MagicStoragePlugin.Log.LogWarning(
                $"v1.4.9 Could not discard an uncommitted storage mutation for {DescribeContainer(container)}: {e.GetBaseException().Message}");
        }
    }

    /// <summary>Human-friendly container identity for logs, using the prefab/GameObject name and world position.</summary>
    private static string DescribeContainer(Container container)
    {
        // The whole lookup is wrapped so that a destroyed or half-initialised object still yields
        // a label for the log instead of throwing.
        try
        {
            if (container == null) return "<null container>";
            // The StorageUnit check runs before the StorageCore check, so a container that has
            // both components is labelled as a unit.
            var storageUnit = container.GetComponent<StorageUnit>() ?? container.GetComponentInParent<StorageUnit>();
            if (storageUnit != null)
                return $"Storage Unit '{container.gameObject.name}' at {container.transform.position}";
            var core = container.GetComponent<StorageCore>() ?? container.GetComponentInParent<StorageCore>();
            if (core != null)
                return $"Storage Core '{container.gameObject.name}' at {container.transform.position}";
            return $"Container '{container.gameObject.name}' at {container.transform.position}";
        }
        catch { return "<container>"; }
    }

    /// <summary>
    /// True only when this exact object is still in the source list and holds at least amount. A
    /// zero or negative amount always fails; for example, a stack of 10 passes for amount 10 and
    /// fails for 11.
    /// </summary>
    private static bool SourceContainsExactStack(Inventory source, ItemDrop.ItemData item, int amount)
    {
        if (source == null || item == null || amount <= 0 || item.m_stack < amount) return false;
        // Use the inventory's item list; reference identity rejects
        // stale/salvaged stacks.
        return source.GetAllItems().Any(candidate => candidate == item);
    }

    /// <summary>Public read-only freshness check for the window's drag and split deposits.</summary>
    public static bool SourceItemStillPresent(Inventory source, ItemDrop.ItemData item)
        => SourceContainsExactStack(source, item, 1);

    /// <summary>
    /// The operation text names the checkpoint that caught the stale source, so the log shows at
    /// which stage the transfer was abandoned.
    /// </summary>
    private static void WarnStaleSource(Inventory source, ItemDrop.ItemData item, int amount, string operation)
    {
        MagicStoragePlugin.Log.LogWarning(
            $"v1.4.9 Stale source rejected ({operation}): x{amount} '{item?.m_shared?.m_name ?? "<unknown>"}' " +
            "is not present in its source inventory (or stack amount changed). This can happen after salvage/recycle; no deposit was made.");
    }

    /// <summary>
    /// Best-effort compensating rollback for the case where a storage save
    /// succeeded but the guarded source removal could not be confirmed. The
    /// rollback removes only matching stack deltas, never existing unrelated
    /// items, and saves the reversal.
    /// </summary>
    private static bool RollBackCommittedDeposit(Container container,
        Dictionary<ItemDrop.ItemData, int> beforeStacks, int expectedAdded)
    {
        // Set in advance so the error log has a reason when the null or amount checks fail;
        // short-circuiting then skips the ownership check, which would otherwise overwrite this
        // value.
        string ownershipReason = "missing rollback context";
        if (container == null || beforeStacks == null || expectedAdded <= 0 ||
            !StillOwnsWritableContainer(container, out ownershipReason))
        {
            MagicStoragePlugin.Log.LogError(
                $"v1.4.9 Deposit compensation could not start for {DescribeContainer(container)}: {ownershipReason ?? "unknown storage ownership"}. Manual inventory reconciliation may be required.");
            return false;
        }

        Inventory inventory = container.GetInventory();
        if (inventory == null) return false;

        var deltas = new List<KeyValuePair<ItemDrop.ItemData, int>>();
        int removable = 0;
        // Each stack's growth is its current size minus its recorded size, and a stack absent from
        // the snapshot counts from zero. For example, a stack that went from 40 to 50 plus a new
        // stack of 5 gives deltas of 10 and 5.
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
        {
            if (item == null) continue;
            beforeStacks.TryGetValue(item, out int before);
            int delta = item.m_stack - before;
            // Stacks that shrank or stayed the same are left alone, since the deposit can only
            // have added items.
            if (delta <= 0) continue;
            deltas.Add(new KeyValuePair<ItemDrop.ItemData, int>(item, delta));
            removable += delta;
        }

        // If the growth does not equal the deposited amount, something else also changed the
        // container, so nothing is removed. For example, expecting +15 but detecting +20 aborts.
        if (removable != expectedAdded)
        {
            MagicStoragePlugin.Log.LogError(
                $"v1.4.9 Deposit compensation aborted for {DescribeContainer(container)}: " +
                $"expected +{expectedAdded}, detected +{removable}. Refusing to remove unrelated items; manual reconciliation may be required.");
            return false;
        }

        // Removes exactly each stack's growth, so quantities that were there before the deposit
        // stay in place.
        foreach (var delta in deltas)
            inventory.RemoveItem(delta.Key, delta.Value);
        var afterItems = inventory.GetAllItems();
        // Checks that each touched stack is back to its recorded size. A stack created by the
        // deposit has a recorded size of 0 and must now be gone from the inventory.
        foreach (var delta in deltas)
        {
            beforeStacks.TryGetValue(delta.Key, out int before);
            int after = afterItems.Any(x => x == delta.Key) ? delta.Key.m_stack : 0;
            if (after != before)
            {
                MagicStoragePlugin.Log.LogError(
                    $"v1.4.9 Deposit compensation incomplete for {DescribeContainer(container)}; manual reconciliation may be required.");
                return false;
            }
        }

        // The reversal only counts once it is saved. A failed save leaves the change in memory and
        // is reported as a failure.
        if (!SaveToNetwork(container))
        {
            MagicStoragePlugin.Log.LogError(
                $"v1.4.9 Deposit compensation could not be saved for {DescribeContainer(container)}; manual reconciliation may be required.");
            return false;
        }

        MagicStoragePlugin.Log.LogWarning(
            $"v1.4.9 Reversed unconsumed deposit x{expectedAdded} in {DescribeContainer(container)}.");
        return true;
    }

    /// <summary>
    /// Describe the destination's placement capacity for diagnostic messages.
    /// </summary>
    private static string DescribeDepositCapacity(Inventory inventory, ItemDrop.ItemData clone)
    {
        if (inventory == null) return "inventory unavailable";
        try
        {
            // Collects figures only for the failure text that TryCommitDeposit prepares before
            // calling AddItem.
            int width = inventory.GetWidth(), height = inventory.GetHeight();
            int occupied = inventory.GetAllItems().Count(x => x != null);
            // Clamped so that negative dimensions cannot produce a negative slot total in the
            // message.
            int slots = Math.Max(0, width * height);
            string native;
            // The inner try keeps a CanAddItem exception inside the message, so the other figures
            // are not lost with it.
            try { native = inventory.CanAddItem(clone, -1).ToString(); }
            catch (Exception e) { native = "error: " + e.GetBaseException().Message; }
            return $"CanAddItem={native}; {occupied}/{slots} physical slots occupied; " +
                   $"requested={clone?.m_stack ?? 0}; maxStack={clone?.m_shared?.m_maxStackSize ?? 0}";
        }
        catch (Exception e) { return "capacity probe failed: " + e.GetBaseException().Message; }
    }

    /// <summary>
    /// Commit one owned source stack to one validated destination.
    /// Source removal happens only after destination save-and-ownership
    /// confirmation. If confirmation fails, the original source stack remains
    /// untouched and the unsaved destination mutation is discarded.
    /// </summary>
    private static bool TryCommitDeposit(Container container, ItemDrop.ItemData clone,
        Inventory source, ItemDrop.ItemData sourceItem, int amount, out string failure)
    {
        failure = null;
        // A non-positive amount is rejected here, which also keeps the exact-stack check and the
        // rollback from ever seeing it.
        if (container == null || clone == null || source == null || sourceItem == null || amount <= 0)
        {
            failure = "missing source, destination or item";
            return false;
        }
        // This is the first of three source checks: before ownership, before mutation, and after
        // the destination save. The source can change while ownership is claimed or while the save
        // runs.
        if (!SourceContainsExactStack(source, sourceItem, amount))
        {
            failure = "source item is missing or stale";
            WarnStaleSource(source, sourceItem, amount, "before ownership request");
            return false;
        }
        // The failure texts set in this method start with fixed prefixes that MayRetryAfterRefresh
        // and MustAbortAfterFailure match, so changing any of them changes retry and abort
        // behaviour.
        if (!EnsureWriteOwnership(container))
        {
            failure = "destination is not safely writable";
            return false;
        }
        // A separate ownership read right after the claim. Its reason text, when present, becomes
        // the failure string passed to the classifiers.
        if (!StillOwnsWritableContainer(container, out string ownership))
        {
            failure = ownership ?? "ownership changed before deposit";
            return false;
        }

        Inventory inventory = container.GetInventory();
        if (inventory == null) { failure = "destination inventory is unavailable"; return false; }
        // Refuses to write into a container whose slots are already inconsistent. Nothing has been
        // changed at this point, so no discard is needed.
        if (!ValidateStorageSlots(container, out string validationReason))
        {
            failure = "destination inventory positions invalid: " + validationReason;
            MagicStoragePlugin.Log.LogWarning(
                $"v1.4.9 Deposit blocked in {DescribeContainer(container)}: {failure}. No stored items were rearranged.");
            return false;
        }
        if (!SourceContainsExactStack(source, sourceItem, amount))
        {
            failure = "source item disappeared before mutation";
            WarnStaleSource(source, sourceItem, amount, "before storage mutation");
            return false;
        }

        // A snapshot of each stored stack's size, keyed by the item objects. It drives both the
        // total check below and any later rollback.
        var beforeStacks = inventory.GetAllItems()
            .Where(x => x != null)
            .ToDictionary(x => x, x => x.m_stack);
        // Totals are summed as long so that many large stacks cannot overflow an int.
        long beforeStoredTotal = beforeStacks.Sum(kv => (long)kv.Value);

        // The destination receives the clone sized to the requested amount, never the source item
        // object itself.
        clone.m_stack = amount;
        // The capacity text is captured before AddItem, so a refusal message shows the state that
        // caused the refusal.
        string capacity = DescribeDepositCapacity(inventory, clone);
        try
        {
            // The count/source/save checks below still commit or roll back
            // atomically.
            if (!inventory.AddItem(clone))
            {
                failure = "destination AddItem refused stack (" + capacity + ")";
                // A refused add may still have partly changed the inventory, so saved state is
                // reloaded before returning.
                DiscardUncommittedMutation(container);
                return false;
            }
        }
        catch (Exception e)
        {
            failure = "destination AddItem exception: " + e.GetBaseException().Message;
            DiscardUncommittedMutation(container);
            return false;
        }

        // The stored total must grow by exactly amount. For example, 120 before and amount 20 must
        // give 140; any other figure, or broken slots, discards the add before anything is saved.
        long afterStoredTotal = inventory.GetAllItems().Where(x => x != null)
            .Sum(x => (long)x.m_stack);
        bool positionsValid = ValidateStorageSlots(container, out string after);
        if (afterStoredTotal - beforeStoredTotal != amount || !positionsValid)
        {
            failure = afterStoredTotal - beforeStoredTotal != amount
                ? $"destination count mismatch (expected +{amount}, found +{afterStoredTotal - beforeStoredTotal})"
                : "destination developed invalid positions: " + after;
            MagicStoragePlugin.Log.LogError($"v1.4.9 Deposit rejected in {DescribeContainer(container)}: {failure}.");
            DiscardUncommittedMutation(container);
            return false;
        }
        // A failed save discards the in-memory add, so the destination goes back to its last saved
        // contents and the source is untouched.
        if (!SaveToNetwork(container))
        {
            failure = "destination save/ownership confirmation failed";
            DiscardUncommittedMutation(container);
            return false;
        }

        // One final check immediately before source mutation catches source
        // disappearance during the destination save. This avoids committing a
        // second storage copy after the first save.
        if (!SourceContainsExactStack(source, sourceItem, amount))
        {
            failure = "source vanished during destination save";
            WarnStaleSource(source, sourceItem, amount, "after storage save");
            // The destination is already saved at this point, so discarding unsaved state is not
            // enough; the saved deposit has to be reversed and saved again.
            RollBackCommittedDeposit(container, beforeStacks, amount);
            return false;
        }

        // The size before removal is recorded so that the remainder check does not depend on what
        // RemoveItem reports.
        int before = sourceItem.m_stack;
        // An exception here is only logged, because the remainder check below decides whether the
        // removal happened.
        try { source.RemoveItem(sourceItem, amount); }
        catch (Exception e)
        {
            MagicStoragePlugin.Log.LogWarning(
                $"v1.4.9 Source RemoveItem threw for '{sourceItem.m_shared?.m_name}': {e.GetBaseException().Message}");
        }

        // For example, a stack of 30 with amount 30 expects 0 and the item must be gone; with
        // amount 12 it expects 18 on the same object.
        int expectedRemainder = before - amount;
        bool sourceStillPresent = source.GetAllItems().Any(x => x == sourceItem);
        // A source item no longer in the list counts as 0, which matches a full-stack removal.
        int actualRemainder = sourceStillPresent ? sourceItem.m_stack : 0;
        if (actualRemainder != expectedRemainder)
        {
            failure = $"source consumption failed (expected {expectedRemainder}, found {actualRemainder})";
            MagicStoragePlugin.Log.LogError(
                $"v1.4.9 Source consumption unconfirmed: x{amount} '{sourceItem.m_shared?.m_name}', " +
                $"expected remainder {expectedRemainder}, actual {actualRemainder}; attempting storage compensation.");
            // The source did not lose exactly amount, so the saved destination copy is reversed to
            // avoid duplicating items.
            RollBackCommittedDeposit(container, beforeStacks, amount);
            return false;
        }

        MagicStoragePlugin.Log.LogInfo(
            $"v1.4.9 Storage deposit committed: x{amount} '{clone.m_shared?.m_name}' -> {DescribeContainer(container)}; source consumption verified.");
        return true;
    }

    /// <summary>Refresh each container so the next normal access reads
    /// authoritative network state.</summary>
    public static void RefreshNetworkState(IEnumerable<Container> containers)
    {
        // A null sequence is ignored. Null entries inside it are tolerated by both calls in the
        // loop.
        if (containers == null) return;
        foreach (var container in containers)
        {
            // The reload skips owned containers, but the dimension enforcement below still runs
            // for every unit, owned or not.
            ReloadFromNetwork(container);
            // Apply per-tier grid dimensions on network discovery.
            // Idempotent: tier already matches → zero-cost return.
            container?.GetComponent<StorageUnit>()?.EnsureRuntimeInventoryDimensions("network discovery");
        }
    }

    public static List<Container> FindUnits(StorageCore core)
    {
        // With no core, the result is an empty list and no reload happens.
        var list = new List<Container>();
        if (core == null) return list;
        // Scans every StorageUnit in the loaded scene and keeps those with a container whose
        // distance from the core is at most NetworkRadius.
        foreach (var unit in UnityEngine.Object.FindObjectsByType<StorageUnit>(FindObjectsSortMode.None))
        {
            if (unit == null || unit.Container == null) continue;
            if (Vector3.Distance(core.transform.position, unit.transform.position) <= MagicStoragePlugin.NetworkRadius.Value) list.Add(unit.Container);
        }
        // Sort by distance so consolidation prefers pulling from nearby units
        // first (keeps the network feeling physically sensible).
        list.Sort((a, b) =>
        {
            // Squared distances give the same order as real distances without square roots.
            // Instance IDs break ties so that equal distances still give a consistent order.
            float da = (a.transform.position - core.transform.position).sqrMagnitude;
            float db = (b.transform.position - core.transform.position).sqrMagnitude;
            int c = da.CompareTo(db);
            return c != 0 ? c : a.GetInstanceID().CompareTo(b.GetInstanceID());
        });
        // The core's own container goes in front of every unit, so deposits and searches try it
        // first, and it is reloaded along with the units.
        if (core.Container != null) list.Insert(0, core.Container);
        // Every network discovery re-reads every reachable container this
        // client does not own before a deposit/search scan.
        RefreshNetworkState(list);
        return list;
    }

    /// <summary>
    /// Lazily yields every non-null item from every network container. Each new enumeration runs
    /// FindUnits again, including its reloads.
    /// </summary>
    public static IEnumerable<ItemDrop.ItemData> AllItems(StorageCore core)
    { foreach (Container c in FindUnits(core)) foreach (var item in c.GetInventory().GetAllItems()) if (item != null) yield return item; }

    /// <summary>
    /// Sums the stack sizes of items whose shared name matches exactly across the network. It
    /// returns 0 when nothing matches.
    /// </summary>
    public static int Count(StorageCore core, string name) => AllItems(core).Where(x => x.m_shared != null && x.m_shared.m_name == name).Sum(x => x.m_stack);

    /// <summary>When "repair-on-deposit" is enabled, damaged gear has its durability
    /// restored to max if a matching crafting station of sufficient level is nearby.
    /// Returns true if repaired.</summary>
    private static bool TryRepairOnDeposit(ItemDrop.ItemData item, Player player, out string reason)
    {
        reason = null;
        // A disabled setting, missing item data, no local player, or durability already at maximum
        // all return false and leave reason null.
        if (!MagicStoragePlugin.RepairOnDeposit.Value || item?.m_shared == null || player == null) return false;
        if (item.m_durability >= item.GetMaxDurability()) return false;
        try
        {
            // The recipe is found by matching the crafted item's shared name, and the first
            // matching recipe is used.
            Recipe recipe = null;
            if (ObjectDB.instance != null)
                recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null &&
                    r.m_item.m_itemData?.m_shared != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
            if (recipe == null) { reason = "No repair recipe"; return false; }

            var stationPrefab = recipe.m_craftingStation;
            // A recipe minimum level below 1 is raised to 1, so any matching station meets a
            // level-0 requirement.
            int required = Math.Max(1, recipe.m_minStationLevel);
            // A recipe without a crafting station repairs unconditionally, without searching for
            // nearby stations.
            if (stationPrefab == null)
            {
                item.m_durability = item.GetMaxDurability();
                reason = "Repaired";
                return true;
            }
            // Stations are compared by GameObject name with the instantiation suffix removed,
            // ignoring case, so a placed copy matches its prefab.
            string stationName = stationPrefab.gameObject.name.Replace("(Clone)", "");
            CraftingStation bestStation = null;
            int bestLevel = 0;
            foreach (var cs in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
            {
                if (cs == null) continue;
                string csName = cs.gameObject.name.Replace("(Clone)", "");
                if (!string.Equals(csName, stationName, StringComparison.OrdinalIgnoreCase)) continue;
                // Only stations within 20 units of the player are considered.
                if (Vector3.Distance(player.transform.position, cs.transform.position) > 20f) continue;
                // If GetLevel is missing or throws, a matching station counts as level 1. The game's
                // GetLevel takes checkExtensions, which is passed as true.
                int level = 1;
                try { var m = AccessTools.Method(typeof(CraftingStation), "GetLevel"); if (m != null) level = Convert.ToInt32(m.Invoke(cs, m.GetParameters().Length == 0 ? null : new object[] { true })); } catch { }
                // Keeps the highest-level station among the nearby matches.
                if (level > bestLevel) { bestStation = cs; bestLevel = level; }
            }
            string stationDisplay = Localization.instance != null ? Localization.instance.Localize(stationPrefab.m_name) : stationPrefab.m_name;
            if (bestStation == null) { reason = $"Requires {stationDisplay} level {required}"; return false; }
            // For example, a requirement of 3 with a best nearby level of 2 produces the "(nearby:
            // 2)" message and no repair.
            if (bestLevel < required) { reason = $"Requires {stationDisplay} level {required} (nearby: {bestLevel})"; return false; }
            item.m_durability = item.GetMaxDurability();
            reason = $"Repaired at {stationDisplay} level {bestLevel}";
            return true;
        }
        catch (Exception e)
        {
            MagicStoragePlugin.Log.LogWarning($"Repair-on-deposit check failed for {item.m_shared.m_name}: {e.Message}");
            reason = "Repair check failed";
            return false;
        }
    }

    /// <summary>
    /// Safety predicate for merge passes. Both stacks must be unequipped,
    /// stackable, free of custom data, and every other instance field apart
    /// from stack size and grid position must be equal.
    /// </summary>
    private static bool CanSafelyMerge(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        // The same object is never merged with itself, and missing shared data rules out a merge.
        if (a == null || b == null || ReferenceEquals(a, b) || a.m_shared == null || b.m_shared == null)
            return false;
        // Equipped stacks, empty stacks, and non-stackable items (maximum stack of 1 or less)
        // never merge.
        if (a.m_equipped || b.m_equipped || a.m_stack <= 0 || b.m_stack <= 0 ||
            a.m_shared.m_maxStackSize <= 1 || b.m_shared.m_maxStackSize <= 1)
            return false;
        // Any non-empty custom data blocks the merge, so that data cannot be lost when the donor
        // disappears.
        if ((a.m_customData != null && a.m_customData.Count > 0) ||
            (b.m_customData != null && b.m_customData.Count > 0))
            return false;
        try
        {
            // Compares every instance field by reflection except stack size, grid position and
            // custom data. Each value is compared with object.Equals for its type.
            foreach (var f in typeof(ItemDrop.ItemData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (f.Name == "m_stack" || f.Name == "m_gridPos" || f.Name == "m_customData")
                    continue;
                if (!object.Equals(f.GetValue(a), f.GetValue(b))) return false;
            }
            // A reflection failure blocks the merge instead of allowing it.
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the number of item records removed across all containers. skipped counts containers
    /// that failed validation, ownership, freshness or commit; containers with nothing to merge are
    /// not counted.
    /// </summary>
    public static int SyncStacks(StorageCore core, out int skipped)
    {
        // Merge compatible, unequipped stacks within each container. Stacks
        // that fail the merge predicate are left untouched.
        skipped = 0;
        if (core == null) return 0;
        int freed = 0;

        // RefreshOnOpen rediscovers the network and logs invalid containers. Each one is still
        // revalidated here and skipped.
        foreach (Container container in RefreshOnOpen(core))
        {
            if (!ValidateStorageSlots(container, out _)) { skipped++; continue; }
            Inventory inv = container.GetInventory();
            if (inv == null) { skipped++; continue; }

            // Sorting largest first makes big stacks the merge targets and small stacks the
            // donors.
            var items = inv.GetAllItems()
                .Where(x => x != null)
                .OrderByDescending(x => x.m_stack)
                .ToList();

            // Compute the combining plan up-front — what the stacks in this
            // single unit can merge among themselves. If none of them combine,
            // the container is skipped entirely (no save, no count change).
            var plan = new List<Tuple<ItemDrop.ItemData, ItemDrop.ItemData, int>>(); // (target, donor, amount)
            // Holds each stack's planned size and is updated as moves are planned, so later
            // targets and donors see quantities the plan has already used.
            var residualAfter = items.ToDictionary(x => x, x => x.m_stack);
            for (int ti = 0; ti < items.Count; ti++)
            {
                ItemDrop.ItemData target = items[ti];
                if (target == null || target.m_shared == null || target.m_shared.m_maxStackSize <= 1 || residualAfter[target] <= 0)
                    continue;
                // For example, with a maximum of 50 and a target planned at 42, room is 8. Donors
                // of 5 and 6 are taken smallest first, moving 5 and then 3, which leaves the
                // 6-stack at 3.
                int room = Math.Max(0, target.m_shared.m_maxStackSize - residualAfter[target]);
                if (room <= 0)
                    continue;
                // Pull from lowest-quantity stacks first.
                for (int di = items.Count - 1; di > ti && room > 0; di--)
                {
                    ItemDrop.ItemData donor = items[di];
                    if (donor == null || residualAfter[donor] <= 0 || !CanSafelyMerge(target, donor))
                        continue;
                    int move = Math.Min(room, residualAfter[donor]);
                    if (move <= 0) continue;
                    plan.Add(Tuple.Create(target, donor, move));
                    residualAfter[target] += move;
                    residualAfter[donor] -= move;
                    room -= move;
                }
            }

            if (plan.Count == 0)
            {
                continue; // natural no-op: do NOT save
            }

            // Plan ready: do it as one "merge into target, delete donor" pass.
            // Inventory is authoritative; we never invent stacks and never
            // increase the inventory's physical item count.
            if (!EnsureWriteOwnership(container) ||
                !StillOwnsWritableContainer(container, out _))
            { skipped++; continue; }
            // Skips the container if any planned stack has left the inventory or emptied between
            // planning and execution.
            if (items.Any(x => !inv.GetAllItems().Any(y => x == y) || x.m_stack < 1)) { skipped++; continue; }

            // The total item quantity before merging; it must be the same after all moves.
            int beforeItems = items.Sum(x => x.m_stack);
            // The record count before merging, used to measure how many slots the merge freed.
            int beforeRecords = items.Count;
            try
            {
                // Each move adds to the target and then removes the same amount from the donor. A
                // missing donor throws, so the catch discards the whole container's edits.
                foreach (var move in plan)
                {
                    if (!inv.GetAllItems().Any(x => x == move.Item2))
                        throw new InvalidOperationException("donor disappeared during Sync Stacks");
                    move.Item1.m_stack += move.Item3;
                    inv.RemoveItem(move.Item2, move.Item3);
                }
                // Merging must not change the total quantity; any difference throws, and the
                // container's changes are discarded.
                if (inv.GetAllItems().Where(x => x != null).Sum(x => x.m_stack) != beforeItems)
                    throw new InvalidOperationException("item total changed during Sync Stacks");
                if (!ValidateStorageSlots(container, out string postValidation))
                    throw new InvalidOperationException("inventory position became invalid: " + postValidation);
                if (!SaveToNetwork(container))
                    throw new InvalidOperationException("storage ownership/save was not confirmed");

                // Freed slots are the drop in record count; for example, 12 records becoming 9
                // adds 3.
                int removed = beforeRecords - inv.GetAllItems().Where(x => x != null).Count();
                freed += removed;
            }
            catch (Exception e)
            {
                skipped++;
                MagicStoragePlugin.Log.LogError(
                    $"v1.4.9 Sync Stacks failed in {DescribeContainer(container)}: {e.GetBaseException().Message}. Restoring last synced data where possible; verify item totals.");
                // Reloads the container, which also undoes any moves already applied in memory for
                // this container.
                DiscardUncommittedMutation(container);
            }
        }
        // One-line summary only — per-container debug chatter is omitted.
        MagicStoragePlugin.Log.LogInfo($"v1.4.9 Sync Stacks: freed {freed} slots within individual units; skipped {skipped} unit(s).");
        // Reports records removed in the units that were changed, not the number of stacks moved.
        return freed;
    }

    /// <summary>
    /// Matches failure text by prefix, ignoring case, so it depends on the exact strings
    /// TryCommitDeposit assigns. Stale-source failures never qualify.
    /// </summary>
    private static bool MayRetryAfterRefresh(string failure)
    {
        // Retry only when a refreshed destination could change the result.
        // A stale source is not retried.
        if (string.IsNullOrEmpty(failure)) return false;
        return failure.StartsWith("destination is not safely writable", StringComparison.OrdinalIgnoreCase) ||
               failure.StartsWith("destination inventory is unavailable", StringComparison.OrdinalIgnoreCase) ||
               failure.StartsWith("destination AddItem refused", StringComparison.OrdinalIgnoreCase) ||
               failure.StartsWith("destination inventory positions invalid", StringComparison.OrdinalIgnoreCase) ||
               failure.StartsWith("ownership changed before deposit", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any failure starting with "source" aborts, which covers stale, vanished and unconfirmed
    /// source removal. Integrity and save failures on the destination abort as well.
    /// </summary>
    private static bool MustAbortAfterFailure(string failure)
    {
        // Stop the whole batch for source or integrity failures; for normal
        // denials continue with other candidates.
        if (string.IsNullOrEmpty(failure)) return false;
        return failure.StartsWith("source", StringComparison.OrdinalIgnoreCase) ||
               failure.StartsWith("destination count mismatch", StringComparison.OrdinalIgnoreCase) ||
               failure.StartsWith("destination developed invalid positions", StringComparison.OrdinalIgnoreCase) ||
               failure.StartsWith("destination AddItem exception", StringComparison.OrdinalIgnoreCase) ||
               failure.StartsWith("destination save/ownership confirmation failed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Offers the stack to each container in FindUnits order and stops at the first commit.
    /// Failures that MustAbortAfterFailure flags end the attempt at once. One rediscovery pass
    /// follows only if a first-pass failure was retryable and the source is still intact.
    /// </summary>
    private static bool TryDepositWithOneRefresh(StorageCore core, Inventory source,
        ItemDrop.ItemData item, int amount, out string failure, bool repairOnDeposit = true)
    {
        // This default remains the failure when the network has no containers at all.
        failure = "no writable network destination";
        bool retryAllowed = false;
        var refusals = new List<string>();
        int firstUnitCount = 0, secondUnitCount = 0;
        // The candidate is cloned and repaired once, and every container attempt gets its own
        // clone of it. A clone handed to one container is therefore never handed to another.
        ItemDrop.ItemData candidate = item.Clone();
        candidate.m_stack = amount;

        // The repair message only appears after a successful commit, and a failed deposit discards
        // the repaired clone with it.
        bool repaired = repairOnDeposit &&
            TryRepairOnDeposit(candidate, Player.m_localPlayer, out string repairReason);

        foreach (Container container in FindUnits(core))
        {
            firstUnitCount++;
            ItemDrop.ItemData clone = candidate.Clone();
            if (TryCommitDeposit(container, clone, source, item, amount, out string reason))
            {
                if (repaired) MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, MSLoc.F("repaired_items", 1));
                return true;
            }
            failure = reason ?? "unknown destination error";
            refusals.Add("pass 1: " + DescribeContainer(container) + ": " + failure);
            if (MustAbortAfterFailure(failure))
            {
                LogAllDepositRefusals(item, amount, refusals, true);
                return false;
            }
            // One retryable failure anywhere in the first pass is enough to allow the second pass.
            retryAllowed |= MayRetryAfterRefresh(failure);
        }

        // The retry needs the exact source stack to be unchanged, so a shrunken or removed stack
        // is never deposited on the second pass.
        if (retryAllowed && SourceContainsExactStack(source, item, amount))
        {
            MagicStoragePlugin.Log.LogWarning(
                $"v1.4.9 Deposit refused x{amount} '{item.m_shared?.m_name}'; " +
                "rediscovering the network once before a guarded retry.");
            // RefreshOnOpen calls FindUnits again and also logs any invalid containers before the
            // guarded retry.
            foreach (Container container in RefreshOnOpen(core))
            {
                secondUnitCount++;
                ItemDrop.ItemData clone = candidate.Clone();
                if (TryCommitDeposit(container, clone, source, item, amount, out string reason))
                {
                    if (repaired) MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, MSLoc.F("repaired_items", 1));
                    return true;
                }
                failure = reason ?? "unknown destination error";
                refusals.Add("pass 2: " + DescribeContainer(container) + ": " + failure);
                if (MustAbortAfterFailure(failure))
                {
                    LogAllDepositRefusals(item, amount, refusals, true);
                    return false;
                }
            }
        }

        // The returned text keeps the last container's failure first, so prefix checks by callers
        // still work. Example: "destination AddItem refused stack (...); rejected by 4 network
        // container(s) and 4 after refresh; see per-unit diagnostic log".
        LogAllDepositRefusals(item, amount, refusals, false);
        failure = failure +
            $"; rejected by {firstUnitCount} network container(s)" +
            (secondUnitCount > 0 ? $" and {secondUnitCount} after refresh" : "") +
            "; see per-unit diagnostic log";
        return false;
    }

    /// <summary>Log per-unit rejection detail as warnings so the log
    /// alone explains the failure.</summary>
    private static void LogAllDepositRefusals(ItemDrop.ItemData item, int amount,
        List<string> refusals, bool aborted)
    {
        // The header gives the number of attempts and whether the batch aborted, and each refusal
        // follows on its own line.
        MagicStoragePlugin.Log.LogWarning(
            $"v1.4.9 Deposit rejection detail for x{amount} '{item?.m_shared?.m_name}': " +
            $"{refusals.Count} unit attempt(s); {(aborted ? "ABORTED for transaction safety" : "all destinations refused")}. ");
        foreach (string refusal in refusals)
            MagicStoragePlugin.Log.LogWarning($"v1.4.9 Deposit candidate: {refusal}");
    }

    /// <summary>
    /// Deposit All batch report. Surfaces both successful moves and stacks that
    /// were NOT transferred so the UI can show a remaining-items list.
    /// Protected gear (equipped/hotbar/favorites) is left in place, and a
    /// failed stack is left in the player's inventory and recorded for
    /// display — never deleted or reordered.
    /// </summary>
    public sealed class DepositAllEntry
    {
        public string Item;        // localized display name
        public int Amount;         // stack size that was not moved
        public string Reason;      // human-readable why-not
        public bool Protected;     // true = intentionally protected gear; false = genuine failure
    }

    /// <summary>
    /// Moved counts items, not stacks. FailedStacks and ProtectedStacks count stacks, and only
    /// protected entries add to ProtectedItems.
    /// </summary>
    public sealed class DepositAllReport
    {
        public int Moved;
        public int FailedStacks;
        public int ProtectedStacks;
        public int ProtectedItems;
        /// <summary>
        /// Set when the batch stopped early on a stale source or an abort-class failure, so later
        /// stacks were never tried.
        /// </summary>
        public bool StoppedForSafety;
        public readonly List<DepositAllEntry> Entries = new();
    }

    /// <summary>
    /// Returns the number of items moved. The new report is published before the null checks, so
    /// callers see an empty report even when nothing is attempted.
    /// </summary>
    public static int DepositAll(StorageCore core, Inventory playerInventory)
    {
        var report = new DepositAllReport();
        LastDepositAllReport = report;
        if (core == null || playerInventory == null) return 0;
        // Loops over a copy of the list because successful deposits remove items from the
        // inventory during the loop.
        foreach (var item in playerInventory.GetAllItems().ToList())
        {
            if (item == null) continue;
            // Snapshot the stack size BEFORE any mutation below, so a failure
            // message reports the original quantity.
            int originalAmount = item.m_stack;

            // Stacks without shared data are recorded as protected and left alone instead of being
            // tried.
            if (item.m_shared == null)
            {
                RecordDepositIssue(report, item, originalAmount, "unknown item metadata", protectedItem: true);
                continue;
            }
            if (item.m_equipped)
            {
                RecordDepositIssue(report, item, originalAmount, "equipped (protected)", protectedItem: true);
                continue;
            }
            // Row 0 of the player grid is treated as the hotbar and never deposited.
            if (item.m_gridPos.y == 0)
            {
                RecordDepositIssue(report, item, originalAmount, "hotbar row (protected)", protectedItem: true);
                continue;
            }
            if (FavoriteSystem.IsFavorite(item))
            {
                RecordDepositIssue(report, item, originalAmount, "favourite (protected)", protectedItem: true);
                continue;
            }
            // A stale stack means state changed outside the atomic transfer;
            // stop the batch without mutating anything.
            if (!SourceContainsExactStack(playerInventory, item, originalAmount))
            {
                WarnStaleSource(playerInventory, item, originalAmount, "Deposit All");
                RecordDepositIssue(report, item, originalAmount, "stale source: no transfer attempted", protectedItem: false);
                report.StoppedForSafety = true;
                break;
            }

            // Always tries the whole stack, with repair enabled, through the same guarded path as
            // a single drag deposit.
            if (TryDepositWithOneRefresh(core, playerInventory, item, originalAmount,
                    out string failure, repairOnDeposit: true))
            {
                report.Moved += originalAmount;
            }
            else
            {
                // Genuine storage/transfer failure: leave the stack untouched
                // and record exactly why it remains. Do NOT claim a deposit.
                RecordDepositIssue(report, item, originalAmount, failure, protectedItem: false);
                MagicStoragePlugin.Log.LogWarning(
                    $"v1.4.9 Deposit All rejected x{originalAmount} '{item.m_shared.m_name}': {failure}.");
                // The failure string begins with TryCommitDeposit's own prefix, so the abort check
                // still works after the summary text appended to it.
                if (MustAbortAfterFailure(failure)) { report.StoppedForSafety = true; break; }
            }
        }

        MagicStoragePlugin.Log.LogInfo(
            $"v1.4.9 Deposit All result: moved {report.Moved}, FAILED {report.FailedStacks} stack(s), " +
            $"PROTECTED {report.ProtectedStacks} stack(s) ({report.ProtectedItems} item(s)); " +
            (report.StoppedForSafety ? "batch stopped for safety." : "batch completed."));
        // Every entry, protected or failed, is logged so the log alone lists what stayed in the
        // inventory.
        foreach (var leftover in report.Entries)
        {
            MagicStoragePlugin.Log.LogInfo(
                $"v1.4.9 Deposit All remaining [{(leftover.Protected ? "protected" : "FAILED")}]: " +
                $"x{leftover.Amount} '{leftover.Item}' — {leftover.Reason}");
        }
        return report.Moved;
    }
    /// <summary>
    /// An alias for Count, summing the quantity stored under the exact item name.
    /// </summary>
    public static int StoredCount(StorageCore core, string itemName) => Count(core, itemName);

    /// <summary>
    /// Removes amount units of the named item, walking containers in FindUnits order and stacks in
    /// list order. It returns true once the total is reached and false otherwise; units already
    /// removed stay removed.
    /// </summary>
    public static bool Consume(StorageCore core, string itemName, int amount)
    {
        int remaining = amount;
        foreach (Container container in FindUnits(core))
        {
            foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems().Where(x => x?.m_shared?.m_name == itemName).ToList())
            {
                // The take is capped by what is still needed; for example, amount 7 with stacks of
                // 5 and 4 takes 5 and then 2.
                int take = Math.Min(remaining, item.m_stack);
                // A container this client cannot own is skipped for this stack, and the loop moves
                // on to the next one.
                if (!EnsureWriteOwnership(container)) continue;
                container.GetInventory().RemoveItem(item, take);
                SaveToNetwork(container);
                remaining -= take;
                if (remaining <= 0) return true;
            }
        }
        return remaining <= 0;
    }

    /// <summary>
    /// Moves part of a stack with repair turned off, so the split amount is deposited as it is.
    /// </summary>
    public static bool DepositItemAmount(StorageCore core, ItemDrop.ItemData item, Inventory source, int amount)
    {
        // Transfer only the requested amount — never the full stack.
        if (core == null || item == null || source == null || amount <= 0)
            return false;
        if (!SourceContainsExactStack(source, item, amount))
        {
            WarnStaleSource(source, item, amount, "split deposit");
            return false;
        }
        amount = Math.Min(amount, item.m_stack);
        if (TryDepositWithOneRefresh(core, source, item, amount, out string reason, repairOnDeposit: false))
            return true;

        MagicStoragePlugin.Log.LogWarning($"v1.4.9 Split deposit failed: {reason}.");
        return false;
    }

    /// <summary>
    /// Deposits a whole stack, refusing equipped items up front and applying repair-on-deposit to
    /// the moved copy.
    /// </summary>
    public static bool DepositItem(StorageCore core, ItemDrop.ItemData item, Inventory source)
    {
        if (core == null || item == null || source == null || item.m_equipped)
            return false;
        if (!SourceContainsExactStack(source, item, item.m_stack))
        {
            WarnStaleSource(source, item, item.m_stack, "drag/quick deposit");
            return false;
        }
        int amount = item.m_stack;
        if (TryDepositWithOneRefresh(core, source, item, amount, out string reason, repairOnDeposit: true))
            return true;

        MagicStoragePlugin.Log.LogWarning($"v1.4.9 Quick deposit failed: {reason}.");
        return false;
    }

    /// <summary>
    /// Returns the first stack with the exact name, searching the core's container first and then
    /// the nearest units. It moves no items.
    /// </summary>
    public static bool TryGetDragSource(StorageCore core, string itemName, out ItemDrop.ItemData item, out Inventory inventory)
    {
        item = null; inventory = null;
        if (core == null) return false;
        foreach (Container container in FindUnits(core))
        {
            Inventory candidateInventory = container?.GetInventory();
            if (candidateInventory == null) continue;
            ItemDrop.ItemData candidate = candidateInventory.GetAllItems()
                .FirstOrDefault(x => x != null && x.m_shared != null && x.m_shared.m_name == itemName);
            if (candidate == null) continue;
            item = candidate;
            inventory = candidateInventory;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Takes one unit from the first container that holds the named item. It returns false without
    /// trying other containers if that container cannot be owned or the destination refuses the
    /// item.
    /// </summary>
    public static bool WithdrawOne(StorageCore core, string itemName, Inventory destination)
    {
        if (core == null || destination == null) return false;
        foreach (Container container in FindUnits(core))
        {
            ItemDrop.ItemData item = container.GetInventory().GetAllItems()
                .FirstOrDefault(x => x != null && x.m_shared != null && x.m_shared.m_name == itemName);
            if (item == null) continue;
            if (!EnsureWriteOwnership(container)) return false;

            // A one-unit clone goes to the destination, while the stored stack shrinks by one
            // afterwards.
            ItemDrop.ItemData clone = item.Clone();
            clone.m_stack = 1;
            if (!destination.CanAddItem(clone, -1)) return false;
            if (!destination.AddItem(clone)) return false;

            container.GetInventory().RemoveItem(item, 1);
            SaveToNetwork(container);
            return true;
        }
        return false;
    }
}
