/*
 * Resizes the game's Inventory grid for storage units, and re-checks a storage unit's dimensions
 * after its container loads. A Harmony postfix on the parameterless Container.Load finds the
 * StorageUnit component and asks it to ensure its runtime dimensions, logging any failure as a
 * warning. InventorySizer offers three entry points. SetSize resizes on a best-effort basis.
 * TrySetSizeWithoutMovingItems validates first, then resizes, verifies and rolls back on failure.
 * SetSizePreserveItems relocates stacks into free cells before resizing. All three reach the grid
 * through SetSizeRaw, which uses reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace MagicStorageValheim
{
    [HarmonyPatch]
    internal static class MagicStorageContainerLoadTierDimensionsPatch
    {
        /// <summary>
        /// Harmony calls this to pick the patch target: the Load overload of Container with no
        /// parameters, looked up by name so it may be non-public.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Container), "Load", Type.EmptyTypes);
        }

        /// <summary>
        /// Runs after Load has finished, so the StorageUnit check sees the loaded inventory;
        /// containers without a StorageUnit are left untouched.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            // Exceptions are caught and logged so a failed dimension check cannot break the game's
            // Load.
            try
            {
                var unit = __instance?.GetComponent<StorageUnit>();
                if (unit == null) return;

                unit.EnsureRuntimeInventoryDimensions("Container.Load");
            }
            catch (Exception e)
            {
                MagicStoragePlugin.Log.LogWarning(
                    "v1.4.9 Container.Load capacity check failed: " + e.GetBaseException().Message);
            }
        }
    }

    internal static class InventorySizer
    {
        /// <summary>
        /// Best-effort resize: a null inventory is ignored, and any exception from the reflective
        /// setter is logged rather than thrown. Nothing checks that items still fit.
        /// </summary>
        public static void SetSize(Inventory inventory, int width, int height)
        {
            if (inventory == null) return;
            try { SetSizeRaw(inventory, width, height); }
            catch (Exception e) { MagicStoragePlugin.Log.LogWarning("Could not resize storage inventory: " + e.Message); }
        }

        /// <summary>Refuses an incompatible resize instead of discarding stacks.</summary>
        public static bool TrySetSizeWithoutMovingItems(Inventory inventory, int width, int height, out string reason)
        {
            // Checks the current layout against the target grid before touching it. Every non-null
            // stack must lie inside the new bounds and no two stacks may share a cell. The first
            // failure found is returned in reason.
            reason = null;
            if (inventory == null || width <= 0 || height <= 0)
            {
                reason = "invalid inventory or target dimensions";
                return false;
            }

            List<ItemDrop.ItemData> beforeList = inventory.GetAllItems()?.Where(i => i != null).ToList() ?? new List<ItemDrop.ItemData>();
            // A cheap count check runs before any positions are read. For example, 7 stacks
            // against a 3x2 target (6 cells) are refused here.
            if (beforeList.Count > width * height)
            {
                reason = string.Format("{0} stacks cannot fit inside {1}x{2}", beforeList.Count, width, height);
                return false;
            }

            var occupied = new HashSet<long>();
            var before = new Dictionary<ItemDrop.ItemData, Vector2i>();
            var expectedAmounts = new Dictionary<ItemDrop.ItemData, int>();
            foreach (var item in beforeList)
            {
                Vector2i pos = item.m_gridPos;
                if (pos.x < 0 || pos.y < 0 || pos.x >= width || pos.y >= height)
                {
                    reason = string.Format("existing stack at {0},{1} would not fit {2}x{3}", pos.x, pos.y, width, height);
                    return false;
                }
                // Packs a cell into one long with y in the high 32 bits and x in the low 32 bits.
                // For example, x=3, y=2 gives 2·2^32+3 = 8589934595. The uint cast keeps x from
                // sign-extending over the y bits.
                long key = ((long)pos.y << 32) | (uint)pos.x;
                if (!occupied.Add(key))
                {
                    reason = string.Format("overlapping stacks at {0},{1}", pos.x, pos.y);
                    return false;
                }
                // Positions and amounts are keyed by item instance so the check after the resize
                // can detect stacks that moved, vanished or changed amount.
                before.Add(item, pos);
                expectedAmounts.Add(item, item.m_stack);
            }

            // The old dimensions are kept so every failure path below can restore them.
            int oldWidth = inventory.GetWidth();
            int oldHeight = inventory.GetHeight();
            try
            {
                SetSizeRaw(inventory, width, height);
                // The size is read back because SetSizeRaw does nothing when neither the SetSize
                // method nor the size fields are found.
                if (inventory.GetWidth() != width || inventory.GetHeight() != height)
                {
                    reason = string.Format("resize did not apply (still {0}x{1})", inventory.GetWidth(), inventory.GetHeight());
                    SetSizeRaw(inventory, oldWidth, oldHeight);
                    return false;
                }

                var after = inventory.GetAllItems()?.Where(i => i != null).ToList() ?? new List<ItemDrop.ItemData>();
                // Success needs the same stack count, with every stack a known instance at its old
                // cell holding its old amount; otherwise the old size is restored.
                if (after.Count != beforeList.Count || after.Any(i => !before.TryGetValue(i, out var oldPos) || i.m_gridPos.x != oldPos.x || i.m_gridPos.y != oldPos.y || i.m_stack != expectedAmounts[i]))
                {
                    reason = "inventory content changed unexpectedly during resize";
                    SetSizeRaw(inventory, oldWidth, oldHeight);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                reason = e.GetBaseException().Message;
                // Exceptions from the rollback itself are swallowed so that reason keeps the
                // original error.
                try { SetSizeRaw(inventory, oldWidth, oldHeight); } catch { }
                return false;
            }
        }

        /// <summary>
        /// This variant moves stacks. Those outside the new grid, or sharing a cell with an earlier
        /// stack, get the first free cells in row-major order, and then the grid is resized and
        /// verified. A null inventory or an unchanged size returns true, and movedItems counts the
        /// relocations.
        /// </summary>
        public static bool SetSizePreserveItems(Inventory inventory, int width, int height, string context, out int movedItems)
        {
            movedItems = 0;
            if (inventory == null) return true;
            if (width <= 0 || height <= 0) return false;

            try
            {
                int oldWidth = inventory.GetWidth();
                int oldHeight = inventory.GetHeight();
                if (oldWidth == width && oldHeight == height) return true;

                List<ItemDrop.ItemData> items = inventory.GetAllItems()?.Where(i => i != null).ToList()
                    ?? new List<ItemDrop.ItemData>();
                int newCapacity = width * height;
                if (items.Count > newCapacity)
                {
                    MagicStoragePlugin.Log.LogWarning(string.Format(
                        "v1.4.5 Safe resize blocked ({0}): {1} occupied stack(s) cannot fit in {2}x{3} ({4}) slots.",
                        context, items.Count, width, height, newCapacity));
                    return false;
                }

                // The first pass keeps each stack that is in bounds and first in its cell; all
                // others go to overflow. For example, when shrinking 5x4 to 4x4, a stack at 4,1
                // overflows.
                var occupied = new HashSet<long>();
                var overflow = new List<ItemDrop.ItemData>();
                foreach (var item in items)
                {
                    int x = item.m_gridPos.x;
                    int y = item.m_gridPos.y;
                    bool inNewBounds = x >= 0 && y >= 0 && x < width && y < height;
                    long key = ((long)y << 32) | (uint)x;
                    if (inNewBounds && occupied.Add(key)) continue;
                    overflow.Add(item);
                }

                foreach (var item in overflow)
                {
                    bool placed = false;
                    // Scans rows top to bottom and columns left to right. occupied.Add both tests
                    // and claims a cell, so two overflow stacks never receive the same slot. For
                    // example, with 0,0 and 1,0 taken, the first overflow stack lands at 2,0.
                    for (int y = 0; y < height && !placed; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            long key = ((long)y << 32) | (uint)x;
                            if (!occupied.Add(key)) continue;

                            Vector2i old = item.m_gridPos;
                            item.m_gridPos = new Vector2i(x, y);
                            movedItems++;
                            MagicStoragePlugin.Log.LogInfo("v1.4.5 Safe resize (" + context + "): preserved '" + SafeItemName(item) +
                                "' " + string.Format("from slot {0},{1} -> {2},{3}.", old.x, old.y, x, y));
                            placed = true;
                            break;
                        }
                    }

                    if (!placed)
                    {
                        MagicStoragePlugin.Log.LogWarning("v1.4.5 Safe resize blocked (" + context +
                            "): no valid slot remained for '" + SafeItemName(item) + "'.");
                        return false;
                    }
                }

                // Positions are rewritten before the grid shrinks, so the resize already sees
                // every stack inside the new bounds.
                SetSizeRaw(inventory, width, height);
                if (inventory.GetWidth() != width || inventory.GetHeight() != height)
                {
                    MagicStoragePlugin.Log.LogError(string.Format(
                        "v1.4.9 Safe resize setter did not establish {0}x{1} ({2}); ", width, height, context)
                        + string.Format("actual={0}x{1}.", inventory.GetWidth(), inventory.GetHeight()));
                    return false;
                }

                // Do not accept the resize while any item still points outside the new width/height.
                foreach (var item in inventory.GetAllItems())
                {
                    if (item == null) continue;
                    if (item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= width || item.m_gridPos.y >= height)
                    {
                        MagicStoragePlugin.Log.LogError(string.Format(
                            "v1.4.5 Safe resize verification failed ({0}) for '{1}' at {2},{3}; refusing to treat resize as successful.",
                            context, SafeItemName(item), item.m_gridPos.x, item.m_gridPos.y));
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including those thrown through reflection, is logged with the
                // caller's context and becomes a false return.
                MagicStoragePlugin.Log.LogWarning("v1.4.5 Safe resize failed (" + context + "): " + e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Used only for log text. It prefers the drop prefab name with "(Clone)" stripped, then
        /// the shared item name, and falls back to "unknown item" when both are missing or reading
        /// them throws.
        /// </summary>
        private static string SafeItemName(ItemDrop.ItemData item)
        {
            try
            {
                if (item?.m_dropPrefab != null) return item.m_dropPrefab.name.Replace("(Clone)", "");
                if (item?.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name)) return item.m_shared.m_name;
            }
            catch { }
            return "unknown item";
        }

        /// <summary>
        /// Shared by every resize path. It invokes a SetSize(int, int) method on Inventory when one
        /// exists, otherwise it writes the private m_width and m_height fields directly. A missing
        /// field is skipped silently, which is why callers read the size back.
        /// </summary>
        private static void SetSizeRaw(Inventory inventory, int width, int height)
        {
            MethodInfo method = typeof(Inventory).GetMethod("SetSize", new Type[] { typeof(int), typeof(int) });
            if (method != null)
            {
                method.Invoke(inventory, new object[] { width, height });
                return;
            }

            FieldInfo widthField = typeof(Inventory).GetField("m_width", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo heightField = typeof(Inventory).GetField("m_height", BindingFlags.Instance | BindingFlags.NonPublic);
            widthField?.SetValue(inventory, width);
            heightField?.SetValue(inventory, height);
        }
    }
}
