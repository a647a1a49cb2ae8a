using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagicStorageValheim;

/// <summary>
/// Clears the vanilla hover name text while any Magic Storage screen is open.
///
/// Postfixed on Hud.UpdateCrosshair so it reapplies every frame over whatever vanilla
/// assigns.
/// </summary>
[HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
internal static class HideVanillaHoverWhileStorageOpenPatch
{
    private static void Postfix(Hud __instance)
    {
        // Only while a storage screen is open; otherwise the game's caption shows unchanged.
        if (!StorageGui.IsOpen || __instance == null) return;
        try
        {
            // Reflection keeps this working whether the field is a legacy or a TextMeshPro text,
            // as both expose a text property.
            FieldInfo hoverNameField = AccessTools.Field(typeof(Hud), "m_hoverName");
            object hoverName = hoverNameField?.GetValue(__instance);
            PropertyInfo textProp = hoverName?.GetType().GetProperty("text");
            if (textProp == null) return;
            textProp.SetValue(hoverName, string.Empty, null);
        }
        catch
        {
            // Never let a cosmetic cleanup throw into the game's update.
        }
    }
}
