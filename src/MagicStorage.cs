/*
 * Lets the local player's building check for resources and spend them from a storage network
 * around a core, as well as from the inventory. WirelessBuildResources holds a timed static
 * snapshot of the network's containers and per-item totals, and both patches read it. The
 * HaveRequirements postfix turns a failed check into success for the selected piece when inventory
 * plus stored counts cover each requirement. Before vanilla consumption runs, the ConsumeResources
 * prefix records how much of each item the inventory lacks. The postfix then withdraws exactly
 * those amounts from the network and drops the cached totals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace MagicStorageValheim
{
    /// <summary>
    /// Wireless Build v1.2.11: whenever the local player's build asks whether resources exist for the
    /// selected piece, count the nearby Storage Network together with the player inventory.
    /// On player-build consumption, withdraw only the actual inventory shortfall; this
    /// leaves vanilla inventory-first accounting intact while moving network items on demand.
    /// </summary>
    internal static class WirelessBuildResources
    {
        /// <summary>
        /// The snapshot belongs to one core; asking with a different core rebuilds both the
        /// container list and the totals.
        /// </summary>
        private static StorageCore _cachedCore;
        private static List<Container> _cachedContainers;
        private static Dictionary<string, int> _cachedTotals;
        /// <summary>
        /// Deadlines are in Time.realtimeSinceStartup seconds. Totals go stale much sooner than the
        /// container list, because item counts change more often than which units are in range.
        /// </summary>
        private static float _nextContainerRefresh;
        private static float _nextTotalsRefresh;
        private const float ContainerRefreshSeconds = 5f;
        private const float TotalsRefreshSeconds = 0.35f;

        /// <summary>
        /// Puts the core's own container first, then the container of every StorageUnit in the
        /// scene within NetworkRadius of the core. A null core gives an empty list. Because this
        /// scans the whole scene, it only runs on the container refresh interval.
        /// </summary>
        private static List<Container> BuildContainers(StorageCore core)
        {
            var list = new List<Container>();
            if (core == null) return list;
            if (core.Container != null) list.Add(core.Container);
            var units = UnityEngine.Object.FindObjectsByType<StorageUnit>(FindObjectsSortMode.None);
            for (int i = 0; i < units.Length; i++)
            {
                var unit = units[i];
                if (unit?.Container == null) continue;
                // The comparison is inclusive: with a radius of 20, a unit exactly 20 units away
                // is still part of the network.
                if (Vector3.Distance(core.transform.position, unit.transform.position) <= MagicStoragePlugin.NetworkRadius.Value)
                    list.Add(unit.Container);
            }
            return list;
        }

        private static void EnsureSnapshot(StorageCore core)
        {
            if (core == null) return;
            float now = Time.realtimeSinceStartup;
            // Rebuilds the container list on a core change, on first use, or once the five-second
            // window has passed.
            if (_cachedCore != core || _cachedContainers == null || now >= _nextContainerRefresh)
            {
                _cachedCore = core;
                _cachedContainers = BuildContainers(core);
                _nextContainerRefresh = now + ContainerRefreshSeconds;
                // Nulling the totals forces a recount against the new container list in the same
                // call.
                _cachedTotals = null;
            }
            // Reuses totals younger than 0.35 s; otherwise it counts again from the current
            // inventories.
            if (_cachedTotals != null && now < _nextTotalsRefresh) return;
            // Ordinal keys match item shared names exactly, the same way InventoryCount compares
            // with ==.
            var totals = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < _cachedContainers.Count; i++)
            {
                var inv = _cachedContainers[i]?.GetInventory();
                if (inv == null) continue;
                var items = inv.GetAllItems();
                for (int j = 0; j < items.Count; j++)
                {
                    var d = items[j];
                    string name = d?.m_shared?.m_name;
                    if (string.IsNullOrEmpty(name)) continue;
                    totals.TryGetValue(name, out int old);
                    // Stacks add up across all containers: 50 wood in the core and 30 in a unit
                    // give a total of 80.
                    totals[name] = old + d.m_stack;
                }
            }
            _cachedTotals = totals;
            _nextTotalsRefresh = now + TotalsRefreshSeconds;
        }

        /// <summary>
        /// Called without a core, it always clears the totals; called with a core, it only clears
        /// them if that core is the cached one. The container list stays, so the next query
        /// recounts items only.
        /// </summary>
        internal static void Invalidate(StorageCore core = null)
        {
            if (core != null && _cachedCore != core) return;
            _cachedTotals = null;
            _nextTotalsRefresh = 0f;
        }

        /// <summary>
        /// Returns 0 for a missing core or name, and for items the network doesn't hold.
        /// </summary>
        internal static int FastStoredCount(StorageCore core, string sharedName)
        {
            if (core == null || string.IsNullOrEmpty(sharedName)) return 0;
            EnsureSnapshot(core);
            return _cachedTotals != null && _cachedTotals.TryGetValue(sharedName, out int n) ? n : 0;
        }

        /// <summary>
        /// Reads the live inventory on every call rather than a cache, so it reflects any item that
        /// was just removed.
        /// </summary>
        internal static int InventoryCount(Player player, string sharedName)
        {
            var inv = player?.GetInventory();
            if (inv == null || string.IsNullOrEmpty(sharedName)) return 0;
            int n = 0;
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var d = items[i];
                if (d?.m_shared != null && d.m_shared.m_name == sharedName) n += d.m_stack;
            }
            return n;
        }

        /// <summary>
        /// Quality below 1 is raised to 1. If GetAmount throws, the base m_amount is used instead,
        /// and negative results become 0.
        /// </summary>
        internal static int RequirementAmount(Piece.Requirement req, int quality = 1)
        {
            if (req == null) return 0;
            try { return Math.Max(0, req.GetAmount(Math.Max(1, quality))); }
            catch { return Math.Max(0, req.m_amount); }
        }

        /// <summary>
        /// Reaches the private m_buildPieces controller through reflection and calls its
        /// GetSelectedPiece. A missing member or any exception yields null, and both patches then
        /// leave vanilla behaviour alone.
        /// </summary>
        internal static Piece SelectedBuildPiece(Player player)
        {
            if (player == null) return null;
            try
            {
                var field = AccessTools.Field(typeof(Player), "m_buildPieces");
                object controller = field != null ? field.GetValue(player) : null;
                if (controller == null) return null;
                var method = AccessTools.Method(controller.GetType(), "GetSelectedPiece");
                return method?.Invoke(controller, null) as Piece;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns false when the player has no build core. Each requirement is checked on its own
        /// at quality 1: needing 10 wood with 4 in the inventory and 6 stored passes, while 4 and 5
        /// fails.
        /// </summary>
        internal static bool CanAfford(Player player, Piece piece)
        {
            if (player == null || piece?.m_resources == null) return false;
            if (!WirelessRemoteSystem.TryGetBuildCore(player, out var core)) return false;
            EnsureSnapshot(core);
            foreach (var req in piece.m_resources)
            {
                if (req?.m_resItem?.m_itemData?.m_shared == null) continue;
                int amount = RequirementAmount(req);
                if (amount <= 0) continue;
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                if (InventoryCount(player, name) + FastStoredCount(core, name) < amount) return false;
            }
            return true;
        }
    }

    [HarmonyPatch]
    internal static class WirelessBuildHaveRequirementsPatch
    {
        /// <summary>
        /// Patches every Player HaveRequirements overload that returns bool and takes a Piece
        /// parameter.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "HaveRequirements"
                         && m.ReturnType == typeof(bool)
                         && m.GetParameters().Any(p => p.ParameterType == typeof(Piece)));
        }

        private static void Postfix(Player __instance, object[] __args, ref bool __result)
        {
            // Only a failed result for the local player is ever changed; a true result is never
            // touched.
            if (__result || __instance != Player.m_localPlayer) return;
            var queried = __args != null ? __args.OfType<Piece>().FirstOrDefault() : null;
            if (queried == null) return;
            var selected = WirelessBuildResources.SelectedBuildPiece(__instance);
            // Queries about any piece other than the selected one keep the vanilla result.
            if (selected == null || !ReferenceEquals(queried, selected)) return;
            // Storage stands in for resources alone: a piece not yet known, or one whose build
            // station is out of range, keeps the failed result.
            if (__args.Any(a => a is Player.RequirementMode mode && mode == Player.RequirementMode.IsKnown)) return;
            if (queried.m_craftingStation != null
                && CraftingStation.HaveBuildStationInRange(queried.m_craftingStation.m_name, __instance.transform.position) == null) return;
            if (WirelessBuildResources.CanAfford(__instance, queried)) __result = true;
        }
    }

    [HarmonyPatch]
    internal static class WirelessBuildConsumeResourcesPatch
    {
        /// <summary>
        /// Counts nested ConsumeResources calls on this thread. Only the outermost call records
        /// shortfalls and withdraws them, so a reentrant call can't take items twice.
        /// </summary>
        [ThreadStatic] private static int _depth;
        [ThreadStatic] private static List<KeyValuePair<string, int>> _shortfalls;
        [ThreadStatic] private static StorageCore _core;

        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "ConsumeResources"
                         && m.GetParameters().Any(p => p.ParameterType == typeof(Piece.Requirement[])));
        }

        private static void Prefix(Player __instance, object[] __args)
        {
            _depth++;
            // The depth is raised before any early return so that the postfix's decrement stays
            // balanced.
            if (_depth != 1 || __instance != Player.m_localPlayer) return;
            // Clears anything left over from an earlier call before deciding anew.
            _shortfalls = null;
            _core = null;
            if (!WirelessRemoteSystem.TryGetBuildCore(__instance, out var core)) return;
            var req = (__args?.FirstOrDefault(a => a is Piece.Requirement[])) as Piece.Requirement[];
            if (req == null) return;
            var selected = WirelessBuildResources.SelectedBuildPiece(__instance);
            // Compared by reference: only consumption of the selected piece's own requirement
            // array draws on storage.
            if (selected?.m_resources == null || req != selected.m_resources) return;
            int quality = 1;
            // The first positive int argument is taken as the quality; if there is none, 1 is
            // used.
            foreach (var a in __args ?? Array.Empty<object>()) if (a is int q && q > 0) { quality = q; break; }
            var list = new List<KeyValuePair<string, int>>();
            foreach (var r in req)
            {
                if (r?.m_resItem?.m_itemData?.m_shared == null) continue;
                int amount = WirelessBuildResources.RequirementAmount(r, quality);
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                // Worked example: needing 10 with 4 in the inventory gives a shortfall of 6.
                // Vanilla then takes the 4 from the inventory and the postfix takes 6 from the
                // network.
                int shortfall = Math.Max(0, amount - WirelessBuildResources.InventoryCount(__instance, name));
                if (shortfall > 0) list.Add(new KeyValuePair<string, int>(name, shortfall));
            }
            // When the inventory covers everything, nothing is stored and the postfix withdraws
            // nothing.
            if (list.Count > 0) { _core = core; _shortfalls = list; }
        }

        private static void Postfix()
        {
            try
            {
                if (_depth == 1 && _core != null && _shortfalls != null)
                {
                    // A failed withdrawal is logged and the remaining items are still withdrawn.
                    foreach (var item in _shortfalls)
                        if (!StorageNetwork.Consume(_core, item.Key, item.Value))
                            MagicStoragePlugin.Log.LogWarning($"v1.2.11 wireless build: storage changed before consumption of {item.Value}x {item.Key} completed.");
                    // The network's contents have changed, so the cached totals for this core are
                    // dropped.
                    WirelessBuildResources.Invalidate(_core);
                }
            }
            finally
            {
                // The finally block clears the state and lowers the depth even if a withdrawal
                // throws; otherwise later calls would never be seen as outermost.
                if (_depth == 1) { _shortfalls = null; _core = null; }
                _depth = Math.Max(0, _depth - 1);
            }
        }
    }
}
