/*
 * Tracks a cooking streak and, only when a loaded plugin's GUID or name contains both "impactful"
 * and "skill", awards Cooking skill XP for Magic Storage crafts with a streak multiplier. Plugin
 * detection runs once and is cached for the process. AwardMagicStorageCooking raises Cooking once
 * per crafted output and grows the streak. ObserveVanillaCauldronCraft only grows the streak, for
 * normal game cooking crafts. Both paths share one counter and one timestamp, and a gap of more
 * than 120 seconds of unscaled time resets the streak before either path reads it.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MagicStorageValheim
{
    internal static class ImpactfulSkillsCompat
    {
        /// <summary>
        /// Null until Installed is first read, then the cached result, so plugins loaded later are
        /// never rechecked.
        /// </summary>
        private static bool? _installed;
        private static bool _loggedDetection;
        /// <summary>
        /// Streak length counted in crafted outputs. Both update paths keep it between 0 and 10,
        /// and each step adds 0.10 to the multiplier.
        /// </summary>
        private static int _cookingStreakActions;
        /// <summary>
        /// Unscaled time of the last streak step. The large negative start makes the first
        /// RefreshTimeout see an expired streak.
        /// </summary>
        private static float _lastCookingAction = -10000f;

        internal static bool Installed
        {
            get
            {
                if (_installed.HasValue) return _installed.Value;
                bool found = false;
                try
                {
                    foreach (var info in Chainloader.PluginInfos.Values)
                    {
                        if (info?.Metadata == null) continue;
                        string probe = info.Metadata.GUID + " " + info.Metadata.Name;
                        // Both words must appear somewhere in the combined GUID and name, in any
                        // case. A plugin named "ImpactfulSkills" matches, while one containing
                        // only "skill" does not.
                        if (probe.IndexOf("impactful", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            probe.IndexOf("skill", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            found = true;
                            break;
                        }
                    }
                }
                catch { found = false; }
                // A scan that threw is cached as not installed as well, so it is never retried.
                _installed = found;
                // The detection result is logged at most once, on the first evaluation.
                if (!_loggedDetection)
                {
                    _loggedDetection = true;
                    MagicStoragePlugin.Log?.LogInfo(found
                        ? "Impactful Skills detected: enabling Magic Storage cooking-streak compatibility."
                        : "Impactful Skills not detected: using normal Magic Storage Crafting/Cooking XP.");
                }
                return found;
            }
        }

        private static void RefreshTimeout()
        {
            // Resets the streak when more than 120 seconds of unscaled time have passed since the
            // last cooking action; a gap of exactly 120 seconds keeps it.
            if (Time.unscaledTime - _lastCookingAction > CookingStreakTimeout) _cookingStreakActions = 0;
        }

        /// <summary>
        /// Number of items one craft yields, never below 1. The recipe amount wins, and the result
        /// stack is used only when there is no recipe; an exception leaves the default of 1.
        /// </summary>
        private static int OutputCount(Recipe recipe, ItemDrop.ItemData result)
        {
            int count = 1;
            try
            {
                if (recipe != null) count = Math.Max(1, recipe.m_amount);
                else if (result != null) count = Math.Max(1, result.m_stack);
            }
            catch { }
            return count;
        }

        /// <summary>
        /// A craft counts as cooking when the item has a food value above zero, or when the
        /// station's object name or m_name contains one of the listed words in any case. A recipe
        /// with no station and no food value is not cooking.
        /// </summary>
        internal static bool IsCookingRecipe(Recipe recipe, ItemDrop.ItemData result = null)
        {
            try
            {
                var item = result ?? recipe?.m_item?.m_itemData;
                if (item?.m_shared != null && item.m_shared.m_food > 0f) return true;
                var station = recipe?.m_craftingStation;
                if (station == null) return false;
                string stationName = "";
                try
                {
                    // The two names are joined so a keyword in either one counts. If that throws,
                    // m_name alone is used.
                    stationName = station.gameObject?.name + " " + station.m_name;
                }
                catch
                {
                    stationName = station.m_name ?? "";
                }
                stationName = stationName.ToLowerInvariant();
                return stationName.Contains("cauldron") || stationName.Contains("preptable") ||
                       stationName.Contains("food") || stationName.Contains("cooking") ||
                       stationName.Contains("ketill") || stationName.Contains("mead");
            }
            catch { return false; }
        }

        /// <summary>
        /// With an idle reset after 120 seconds and 0.10 per action, the 2.00 ceiling is reached
        /// exactly at the cap of 10 actions (1 + 10 × 0.10).
        /// </summary>
        private const float CookingStreakTimeout = 120f;
        private const float CookingStreakStep = 0.10f;
        private const float CookingStreakMaxMultiplier = 2.00f;

        // Raises Cooking once per crafted output, scaled by the current cooking streak.
        internal static bool AwardMagicStorageCooking(Player player, Recipe recipe, ItemDrop.ItemData result, float baseXpPerItem)
        {
            // Returns false without raising XP when the compat plugin is absent or any input is
            // null; true means Cooking was raised here.
            if (!Installed || player == null || recipe == null || result == null) return false;
            // Resolves the Cooking skill by name, ignoring case. If the SkillType enum has no such
            // member, nothing is awarded.
            if (!Enum.TryParse<Skills.SkillType>("Cooking", true, out var cooking)) return false;

            RefreshTimeout();
            int outputs = OutputCount(recipe, result);
            float start = Mathf.Min(CookingStreakMaxMultiplier, 1f + _cookingStreakActions * CookingStreakStep);
            float raw = 0f;
            for (int i = 0; i < outputs; i++)
            {
                // The multiplier is recomputed for each output, so later items in one craft earn
                // more. Example: streak 3, two outputs, base 1: the first item gets 1.3, the
                // second 1.4, raw total 2.7, and the final multiplier is 1.5.
                float streakMultiplier = Mathf.Min(CookingStreakMaxMultiplier, 1f + _cookingStreakActions * CookingStreakStep);
                float amount = baseXpPerItem * streakMultiplier;
                player.RaiseSkill(cooking, amount);
                raw += amount;
                // The streak grows by one per output up to 10, and the timestamp moves so the
                // 120-second window restarts.
                _cookingStreakActions = Mathf.Min(10, _cookingStreakActions + 1);
                _lastCookingAction = Time.unscaledTime;
            }

            float final = Mathf.Min(CookingStreakMaxMultiplier, 1f + _cookingStreakActions * CookingStreakStep);
            MagicStoragePlugin.Log?.LogInfo(
                $"Impactful Skills compat: Magic Storage cooking x{outputs}, " +
                $"streak {start:0.0}x -> {final:0.0}x, raw Cooking XP {raw:0.###}.");
            return true;
        }

        /// <summary>
        /// Feeds normal cooking crafts into the shared streak without awarding XP, adding all
        /// outputs at once up to the cap of 10.
        /// </summary>
        internal static void ObserveVanillaCauldronCraft(Recipe recipe)
        {
            // IsCookingRecipe gets no result item here, so the decision rests on the recipe's own
            // item and station.
            if (!Installed || recipe == null || !IsCookingRecipe(recipe, null)) return;
            RefreshTimeout();
            int outputs = OutputCount(recipe, recipe.m_item?.m_itemData);
            _cookingStreakActions = Math.Min(10, _cookingStreakActions + outputs);
            _lastCookingAction = Time.unscaledTime;
        }
    }
}
