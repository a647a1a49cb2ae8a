/*
 * Implements a Wireless Storage Remote item that remembers one Storage Core by its network id and
 * position, opens that Core from a distance, and lets the local player raise its range by spending
 * boss trophies. All state lives in the item's custom data under three keys (core id, core
 * position, tier), so each remote carries its own link and tier. Harmony patches route
 * Humanoid.UseItem for remotes into HandleUse and add link and range details to item tooltips.
 * Opening compares straight-line distance to the stored position with the tier range, opens an
 * already loaded Core at once, and otherwise pokes the surrounding zones and polls for the Core in
 * a coroutine.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MagicStorageValheim
{
    /// <summary>
    /// Consumable item + upgrade ladder.
    ///
    /// Range is the plain distance from the player to the linked Core.
    ///
    /// When a Remote is linked and the player is within its range, Magic Storage may
    /// request the linked Storage Core's network zones through Valheim's own zone
    /// mechanisms. That may activate the remote area and trigger Valheim zone
    /// generation for empty zones. Then it resolves the linked Core by persistent id
    /// and opens it through the normal Storage Core UI path.
    /// </summary>
    internal static class WirelessRemoteSystem
    {
        internal const string RemotePrefabName = "MagicStorageWirelessRemote";
        /// <summary>
        /// Holds the Core's NetworkId string; an empty or missing value means the remote is
        /// unlinked.
        /// </summary>
        private const string CoreIdKey = "magicstorage.remote.core";
        /// <summary>
        /// Holds the Core position as "x,y,z" in invariant culture, so the comma separator never
        /// collides with a decimal comma.
        /// </summary>
        private const string CorePosKey = "magicstorage.remote.corepos";
        /// <summary>
        /// Holds the tier index into Tiers as an invariant-culture integer string.
        /// </summary>
        private const string TierKey = "magicstorage.remote.tier";

        /// <summary>
        /// Re-entrancy guard: set while HandleUse runs, so a nested call returns false at once
        /// instead of handling the remote twice.
        /// </summary>
        private static bool _handlingUse;

        internal static bool IsRemote(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null) return false;
            // Instantiated objects carry a "(Clone)" suffix, so it is stripped before the ordinal
            // comparison with the prefab name.
            string prefab = item.m_dropPrefab.name.Replace("(Clone)", "");
            return string.Equals(prefab, RemotePrefabName, StringComparison.Ordinal);
        }

        private static int GetTier(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null) return 0;
            // Parsed values are clamped to 0..7, so a stored 12 reads as Fader and -1 as Base;
            // missing or unparseable data reads as Base.
            if (item.m_customData.TryGetValue(TierKey, out string raw) && int.TryParse(raw, out int tier))
                return Mathf.Clamp(tier, 0, Tiers.Length - 1);
            return 0;
        }

        private static void SetTier(ItemDrop.ItemData item, int tier)
        {
            if (item == null) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // Clamped the same way as GetTier, so the stored value is always a valid index.
            item.m_customData[TierKey] = Mathf.Clamp(tier, 0, Tiers.Length - 1).ToString(CultureInfo.InvariantCulture);
        }

        internal static bool IsLinked(ItemDrop.ItemData item)
        {
            return IsRemote(item) && !string.IsNullOrEmpty(GetCoreId(item));
        }

        internal static void OpenLinkedFromKey(ItemDrop.ItemData item)
        {
            // Does nothing for unlinked remotes or other items.
            if (IsLinked(item)) TryOpenLinked(item);
        }

        /// <summary>
        /// Returns true for every remote, even when nothing was linked, so the key press counts as
        /// handled; returns false only for other items.
        /// </summary>
        internal static bool TryLinkFromOpenKey(ItemDrop.ItemData item)
        {
            if (!IsRemote(item)) return false;
            StorageCore looked = LookedAtCore();
            if (looked == null)
            {
                Message("Look at a Storage Core, then Shift + Open Magic Storage to link it.");
                return true;
            }

            SetLink(item, looked);
            return true;
        }

        /// <summary>
        /// Returns the linked Core for build checks while the player is in the remote's
        /// configured circular area.
        /// </summary>
        internal static bool TryGetBuildCore(Player player, out StorageCore core)
        {
            // Scans the inventory in order and returns the first linked remote whose stored Core
            // position is within its tier range and whose Core is loaded. A remote in range whose
            // Core is not loaded only triggers a zone poke and the scan moves on, so this keeps
            // returning false until that Core appears in the scene.
            core = null;
            Inventory inv = player?.GetInventory();
            if (inv == null) return false;

            foreach (var item in inv.GetAllItems())
            {
                if (!IsLinked(item)) continue;
                if (!TryGetCorePosition(item, out Vector3 corePos)) continue;

                int tier = GetTier(item);
                float remoteRange = Tiers[tier].Range;
                // Range is measured to the position saved at link time, not to the Core's current
                // transform.
                float distance = Vector3.Distance(player.transform.position, corePos);

                // The Fader tier has infinite range; no distance is greater than infinity, but the
                // check keeps the intent explicit.
                if (!float.IsPositiveInfinity(remoteRange) && distance > remoteRange) continue;

                StorageCore loaded = FindLoadedCore(GetCoreId(item));
                if (loaded == null)
                {
                    // If a remote link exists but the linked core is not loaded, the build
                    // check cannot reach it. This pokes the nearby network zones so the
                    // core can load before or while the Magic Storage Hammer's checks run.
                    PokeNetworkZones(corePos);
                    continue;
                }

                core = loaded;
                return true;
            }

            return false;
        }

        private static string GetCoreId(ItemDrop.ItemData item)
        {
            // A stored null becomes empty, so callers only need IsNullOrEmpty.
            if (item?.m_customData != null && item.m_customData.TryGetValue(CoreIdKey, out string value))
                return value ?? "";
            return "";
        }

        private static bool TryGetCorePosition(ItemDrop.ItemData item, out Vector3 position)
        {
            position = Vector3.zero;
            if (item?.m_customData == null ||
                !item.m_customData.TryGetValue(CorePosKey, out string raw) ||
                string.IsNullOrWhiteSpace(raw))
                return false;

            string[] parts = raw.Split(',');
            // Anything other than exactly three comma-separated parts is rejected, as is any part
            // that fails invariant-culture float parsing; the position then stays zero and the
            // method returns false.
            if (parts.Length != 3) return false;

            if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                return false;

            position = new Vector3(x, y, z);
            return true;
        }

        private static void SetLink(ItemDrop.ItemData item, StorageCore core)
        {
            if (item == null || core == null) return;

            // Without a NetworkId there is nothing to find the Core by later, so nothing is
            // written.
            string linkedId = core.NetworkId;
            if (string.IsNullOrEmpty(linkedId))
            {
                Message("Could not create a persistent link to that Core.");
                return;
            }

            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[CoreIdKey] = linkedId;

            // The "R" round-trip format lets parsing yield the same floats; a Core at (12.5, 30,
            // -7.25) is stored as "12.5,30,-7.25".
            Vector3 p = core.transform.position;
            item.m_customData[CorePosKey] =
                p.x.ToString("R", CultureInfo.InvariantCulture) + "," +
                p.y.ToString("R", CultureInfo.InvariantCulture) + "," +
                p.z.ToString("R", CultureInfo.InvariantCulture);

            // Relinking keeps the stored tier; only the id and position are replaced.
            Message("Wireless Storage Remote linked. Range: " + RangeText(GetTier(item)));
            MagicStoragePlugin.Log.LogInfo($"v0.1.38 remote: linked to Core network {linkedId} at {p}.");
        }

        /// <summary>
        /// Returns true whenever a remote was handled and false for other items or a nested call;
        /// the finally block clears the guard even if a step throws.
        /// </summary>
        internal static bool HandleUse(ItemDrop.ItemData item)
        {
            if (!IsRemote(item) || _handlingUse) return false;
            _handlingUse = true;
            try
            {
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

                // Ctrl is checked before Shift, so Ctrl + Shift + Use upgrades rather than
                // relinks.
                if (ctrl)
                {
                    TryUpgrade(item);
                    return true;
                }

                if (shift)
                {
                    StorageCore looked = LookedAtCore();
                    if (looked == null) Message("Look at a Storage Core, then Shift + Use the remote to link it.");
                    else SetLink(item, looked);
                    return true;
                }

                string id = GetCoreId(item);
                // An unlinked remote used while looking at a Core links to it, so a plain Use also
                // works for first-time linking.
                if (string.IsNullOrEmpty(id))
                {
                    StorageCore looked = LookedAtCore();
                    if (looked != null) SetLink(item, looked);
                    else Message("Remote is unlinked. Look at a Storage Core and use it once, or Shift + Use to link.");
                    return true;
                }

                TryOpenLinked(item);
                return true;
            }
            finally { _handlingUse = false; }
        }

        /// <summary>
        /// Raises the tier by one. The next tier's trophy is found by prefab name in the player's
        /// inventory, one is removed, then the tier is saved. A tier 0 remote (50 m) with an
        /// Eikthyr trophy becomes tier 1 at 100 m; each step up to The Queen doubles the range, and
        /// Fader removes the limit.
        /// </summary>
        private static void TryUpgrade(ItemDrop.ItemData item)
        {
            int tier = GetTier(item);
            // Tier 7 is the last index, so there is nothing further to upgrade to.
            if (tier >= Tiers.Length - 1)
            {
                Message("Wireless Storage Remote is already at Fader tier: unlimited range.");
                return;
            }

            Player player = Player.m_localPlayer;
            Inventory inv = player?.GetInventory();
            if (inv == null) return;

            TierInfo next = Tiers[tier + 1];
            ItemDrop.ItemData trophy = inv.GetAllItems().FirstOrDefault(x =>
                x?.m_dropPrefab != null &&
                string.Equals(x.m_dropPrefab.name.Replace("(Clone)", ""), next.TrophyPrefab, StringComparison.Ordinal));

            if (trophy == null)
            {
                Message("Next wireless upgrade requires: " + next.TrophyName);
                return;
            }

            // Reached only when a trophy was found; otherwise the method has already returned and
            // nothing changed.
            inv.RemoveItem(trophy, 1);
            SetTier(item, tier + 1);
            Message("Wireless range upgraded: " + next.Name + " — " + RangeText(tier + 1));
            MagicStoragePlugin.Log.LogInfo($"v0.1.38 remote: upgraded to tier {tier + 1} ({next.Name}, {RangeText(tier + 1)}).");
        }

        private static void TryOpenLinked(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            string linkedId = GetCoreId(item);
            // A link without a readable position cannot be range-checked, so the player is asked
            // to relink.
            if (!TryGetCorePosition(item, out Vector3 corePos))
            {
                Message("Remote link is missing its Core position. Relink it with Shift + Use.");
                return;
            }

            int tier = GetTier(item);
            float range = Tiers[tier].Range;
            float dist = Vector3.Distance(player.transform.position, corePos);

            // Out of range, both values are rounded to whole metres: 437.6 m away with a 400 m
            // Bonemass remote shows "Linked Core is 438m away. Current remote range: 400m."
            if (!float.IsPositiveInfinity(range) && dist > range)
            {
                Message($"Linked Core is {dist:0}m away. Current remote range: {range:0}m.");
                return;
            }

            // Normal case: the linked Core is already active/loaded. No zone wizardry
            // needed; simply open it.
            StorageCore loaded = FindLoadedCore(linkedId);
            // A Core already in the scene opens at once; otherwise the coroutine runs on the
            // plugin's MonoBehaviour, and nothing happens if the plugin instance is missing.
            if (loaded != null)
            {
                MagicStoragePlugin.Instance?.OpenStorageCore(loaded);
                return;
            }

            // Remote case: the player may be outside the core zone. First ask Valheim
            // to activate the zones around the linked Core. This may generate empty
            // zones like Valheim's normal zone-activation path.
            if (MagicStoragePlugin.Instance != null)
                MagicStoragePlugin.Instance.StartCoroutine(LoadNetworkAndOpen(linkedId, corePos, tier));
        }

        /// <summary>
        /// Pokes the zones once, then polls for the Core every 0.1 s of real time for up to 50
        /// tries, so the wait does not depend on game time scale. The first match opens through the
        /// normal Storage Core path; if none appears, a message is shown.
        /// </summary>
        private static System.Collections.IEnumerator LoadNetworkAndOpen(string coreId, Vector3 corePos, int tier)
        {
            if (!PokeNetworkZones(corePos))
            {
                Message("Linked Core is outside the loaded world and its zone could not be activated.");
                yield break;
            }

            // Give ZNetScene/ZDO/Core registration a short chance to arrive, then open
            // using the normal path so the UI behaves exactly like a directly opened
            // Storage Core.
            for (int i = 0; i < 50; i++) // 5 seconds total
            {
                yield return new WaitForSecondsRealtime(0.1f);
                StorageCore core = FindLoadedCore(coreId);
                if (core != null)
                {
                    MagicStoragePlugin.Log.LogInfo($"v0.1.38 remote: activated linked Core zone and opened tier {Tiers[tier].Name} remote.");
                    MagicStoragePlugin.Instance?.OpenStorageCore(core);
                    yield break;
                }
            }

            Message("Linked Core could not be loaded. On a dedicated server this may require server-side remote-zone support.");
        }

        /// <summary>
        /// Samples a 3 x 3 grid of points around the Core on the horizontal plane, spaced by the
        /// network radius but at least 8, maps each point to its zone with ZoneSystem.GetZone and
        /// pokes each distinct zone once. A radius of 30 samples x and z offsets of -30, 0 and 30.
        /// Returns true if at least one zone was poked, and false if a needed method is missing or
        /// anything throws.
        /// </summary>
        private static bool PokeNetworkZones(Vector3 center)
        {
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                if (zs == null) return false;

                // GetZone/PokeLocalZone are looked up by reflection. This keeps it
                // version-tolerant without requiring publicized references and asks
                // Valheim to activate zones around the linked Core using its own
                // zone-poke mechanism.
                MethodInfo getZone = typeof(ZoneSystem).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "GetZone" && m.GetParameters().Length == 1 &&
                                         m.GetParameters()[0].ParameterType == typeof(Vector3));
                if (getZone == null) return false;

                MethodInfo poke = null;
                var seen = new HashSet<string>();
                float radius = Mathf.Max(8f, MagicStoragePlugin.NetworkRadius.Value);

                foreach (float dx in new[] { -radius, 0f, radius })
                {
                    foreach (float dz in new[] { -radius, 0f, radius })
                    {
                        // Zones are deduplicated by their string form, since neighbouring sample
                        // points can fall in the same zone.
                        object zone = getZone.Invoke(null, new object[] { center + new Vector3(dx, 0f, dz) });
                        if (zone == null) continue;
                        string key = zone.ToString();
                        if (!seen.Add(key)) continue;

                        // PokeLocalZone is looked up once, using the runtime type of the first
                        // zone returned, so its parameter type matches what GetZone produces.
                        if (poke == null)
                        {
                            Type zoneType = zone.GetType();
                            poke = typeof(ZoneSystem).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                .FirstOrDefault(m => m.Name == "PokeLocalZone" && m.GetParameters().Length == 1 &&
                                                     m.GetParameters()[0].ParameterType == zoneType);
                            if (poke == null) return false;
                        }

                        poke.Invoke(zs, new object[] { zone });
                    }
                }

                return seen.Count > 0;
            }
            catch (Exception e)
            {
                MagicStoragePlugin.Log.LogWarning($"v0.1.38 remote zone activation failed: {e.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Linear scan of every StorageCore in the scene with ordinal id comparison; an empty id
        /// never matches.
        /// </summary>
        private static StorageCore FindLoadedCore(string coreId)
        {
            if (string.IsNullOrEmpty(coreId)) return null;
            foreach (StorageCore core in UnityEngine.Object.FindObjectsByType<StorageCore>(FindObjectsSortMode.None))
            {
                if (core != null && string.Equals(core.NetworkId, coreId, StringComparison.Ordinal))
                    return core;
            }
            return null;
        }

        /// <summary>
        /// Prefers the Core the player hovered most recently, then falls back to a 6 m raycast from
        /// the eye along the look direction. Either result must also pass StorageGui's
        /// interact-reach check, so a Core that is seen but out of reach gives null.
        /// </summary>
        private static StorageCore LookedAtCore()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return null;

            if (StorageCoreHoverState.TryGetRecent(out StorageCore hovered) &&
                StorageGui.IsCoreWithinInteractReach(player, hovered))
            {
                return hovered;
            }

            Ray ray = new Ray(player.GetEyePoint(), player.GetLookDir());
            if (!Physics.Raycast(ray, out RaycastHit hit, 6.0f)) return null;
            // GetComponentInParent lets a hit on any child collider resolve to its Core.
            StorageCore core = hit.collider.GetComponentInParent<StorageCore>();
            return core != null && StorageGui.IsCoreWithinInteractReach(player, core) ? core : null;
        }

        /// <summary>
        /// Other items pass through unchanged. For remotes, the English default description and the
        /// $msv_wireless_remote_desc token are replaced with the localized description, then a
        /// block with tier, range, link state, usage lines and the next upgrade is appended.
        /// </summary>
        internal static string AppendTooltip(ItemDrop.ItemData item, string tooltip)
        {
            if (!IsRemote(item)) return tooltip;

            if (!string.IsNullOrEmpty(tooltip))
            {
                tooltip = tooltip.Replace("Use: open linked Magic Storage. Shift + Use while looking at a Storage Core: link/relink. Ctrl + Use: consume the next boss trophy to increase wireless range.",
                                          MSLoc.T("wireless_remote_desc"));
                tooltip = tooltip.Replace("$msv_wireless_remote_desc", MSLoc.T("wireless_remote_desc"));
            }

            int tier = GetTier(item);
            string link = string.IsNullOrEmpty(GetCoreId(item)) ? MSLoc.T("unlinked") : MSLoc.T("linked");
            // The leading empty entry makes the joined block start with a newline, separating it
            // from the existing tooltip text.
            var lines = new List<string>
            {
                "",
                "<color=#75d7ff>" + MSLoc.T("wireless_tier") + ":</color> " + (tier == 0 ? MSLoc.T("tier_base") : Tiers[tier].Name),
                "<color=#75d7ff>" + MSLoc.T("range") + ":</color> " + RangeText(tier),
                "<color=#75d7ff>" + MSLoc.T("core") + ":</color> " + link,
                MSLoc.T("remote_use"),
                MSLoc.T("remote_shift_use"),
                MSLoc.T("remote_ctrl_use")
            };

            // Below the last tier the next trophy and its range are shown; at tier 2 the line
            // names the Bonemass trophy and 400 m.
            if (tier < Tiers.Length - 1)
                lines.Add(MSLoc.T("next") + ": " + LocalizedTrophyName(tier + 1) + " → " + RangeText(tier + 1));
            else
                lines.Add(MSLoc.T("maximum_tier_global"));

            string extra = string.Join("\n", lines);
            // If the tooltip already has the tier header, in English or localized, the block is
            // not added again, so text that has already been through this method gets no second
            // copy.
            if (!string.IsNullOrEmpty(tooltip) && (tooltip.Contains("<color=#75d7ff>Wireless Tier:</color>") || tooltip.Contains("<color=#75d7ff>" + MSLoc.T("wireless_tier") + ":</color>")))
                return tooltip;
            // A null tooltip concatenates as empty, leaving just the block.
            return tooltip + extra;
        }


        /// <summary>
        /// Per-tier data: display name, range in metres, the trophy prefab needed to reach the
        /// tier, and a fallback display name for that trophy.
        /// </summary>
        private sealed class TierInfo
        {
            public string Name;
            public float Range;
            public string TrophyPrefab;
            public string TrophyName;
        }

        /// <summary>
        /// The index is the tier. Base needs no trophy; each later entry names the trophy used up
        /// to reach it. Ranges double from 50 to 3200, and the last tier is infinite.
        /// </summary>
        private static readonly TierInfo[] Tiers = new[]
        {
            new TierInfo { Name = "Base", Range = 50f, TrophyPrefab = null, TrophyName = null },
            new TierInfo { Name = "Eikthyr", Range = 100f, TrophyPrefab = "TrophyEikthyr", TrophyName = "Eikthyr Trophy" },
            new TierInfo { Name = "The Elder", Range = 200f, TrophyPrefab = "TrophyTheElder", TrophyName = "The Elder Trophy" },
            new TierInfo { Name = "Bonemass", Range = 400f, TrophyPrefab = "TrophyBonemass", TrophyName = "Bonemass Trophy" },
            new TierInfo { Name = "Moder", Range = 800f, TrophyPrefab = "TrophyDragonQueen", TrophyName = "Moder Trophy" },
            new TierInfo { Name = "Yagluth", Range = 1600f, TrophyPrefab = "TrophyGoblinKing", TrophyName = "Yagluth Trophy" },
            new TierInfo { Name = "The Queen", Range = 3200f, TrophyPrefab = "TrophySeekerQueen", TrophyName = "The Queen Trophy" },
            new TierInfo { Name = "Fader", Range = float.PositiveInfinity, TrophyPrefab = "TrophyFader", TrophyName = "Fader Trophy" }
        };

        /// <summary>
        /// Resolves the trophy's in-game name through ObjectDB and Localization; any missing piece
        /// or exception falls back to TrophyName, or to the tier Name when TrophyName is null, as
        /// for Base.
        /// </summary>
        private static string LocalizedTrophyName(int tier)
        {
            tier = Mathf.Clamp(tier, 0, Tiers.Length - 1);
            string prefab = Tiers[tier].TrophyPrefab;
            try
            {
                GameObject go = ObjectDB.instance?.GetItemPrefab(prefab);
                ItemDrop drop = go?.GetComponent<ItemDrop>();
                string key = drop?.m_itemData?.m_shared?.m_name;
                if (!string.IsNullOrEmpty(key) && Localization.instance != null)
                    return Localization.instance.Localize(key);
            }
            catch { }
            return Tiers[tier].TrophyName ?? Tiers[tier].Name;
        }

        private static string RangeText(int tier)
        {
            // Infinite range shows the localized unlimited text; finite ranges round to whole
            // metres, so 1600 gives "1600 m".
            float r = Tiers[Mathf.Clamp(tier, 0, Tiers.Length - 1)].Range;
            return float.IsPositiveInfinity(r) ? MSLoc.T("unlimited") : $"{r:0} m";
        }

        private static void Message(string text)
        {
            // Does nothing when the HUD does not exist.
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
        }
    }

    [HarmonyPatch]
    internal static class WirelessRemoteUsePatch
    {
        /// <summary>
        /// Targets every UseItem overload on Humanoid that takes an ItemData parameter, so the
        /// patch does not depend on one exact signature.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Humanoid).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "UseItem" && m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData)));
        }

        /// <summary>
        /// Arguments are read through __args because the overloads differ; the first ItemData
        /// argument is the used item. Only the local player's remotes are intercepted, and for them
        /// the original UseItem is skipped.
        /// </summary>
        static bool Prefix(Humanoid __instance, object[] __args)
        {
            if (__instance != Player.m_localPlayer || __args == null) return true;
            var item = __args.OfType<ItemDrop.ItemData>().FirstOrDefault();
            if (!WirelessRemoteSystem.IsRemote(item)) return true;
            WirelessRemoteSystem.HandleUse(item);
            return false;
        }
    }

    [HarmonyPatch]
    internal static class WirelessRemoteTooltipPatch
    {
        /// <summary>
        /// Targets the static GetTooltip overloads on ItemData that return a string and take an
        /// ItemData, for the same signature tolerance.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "GetTooltip" && m.ReturnType == typeof(string) && m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData)));
        }

        /// <summary>
        /// Rewrites the finished tooltip; items that are not remotes come back unchanged from
        /// AppendTooltip.
        /// </summary>
        static void Postfix(object[] __args, ref string __result)
        {
            if (__args == null) return;
            var item = __args.OfType<ItemDrop.ItemData>().FirstOrDefault();
            if (item != null) __result = WirelessRemoteSystem.AppendTooltip(item, __result);
        }
    }
}
