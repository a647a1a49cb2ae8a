/*
 * Hooks every InventoryGui method named DoCrafting. After each call it passes the recipe selected
 * in the normal crafting window to ImpactfulSkillsCompat.ObserveVanillaCauldronCraft, so vanilla
 * cooking keeps the Magic Storage cooking streak going.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagicStorageValheim
{
    // Counts vanilla cooking crafts toward the Magic Storage cooking streak.
    [HarmonyPatch]
    internal static class ImpactfulSkillsVanillaCraftObserverPatch
    {
        /// <summary>
        /// Private field read by reflection. If the lookup fails this is null, and the postfix does
        /// nothing.
        /// </summary>
        private static readonly FieldInfo SelectedRecipeField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");

        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Every overload of DoCrafting is patched, whatever its parameters.
            return typeof(InventoryGui).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "DoCrafting");
        }

        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                if (!ImpactfulSkillsCompat.Installed || __instance == null || SelectedRecipeField == null) return;
                var recipe = SelectedRecipeField.GetValue(__instance) as Recipe;
                ImpactfulSkillsCompat.ObserveVanillaCauldronCraft(recipe);
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and swallowed, so the game's own crafting still
                // completes.
                MagicStoragePlugin.Log?.LogWarning("Impactful Skills vanilla-craft observer skipped: " + ex.GetBaseException().Message);
            }
        }
    }
}
