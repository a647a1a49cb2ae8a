/*
 * Two Harmony patches single out containers that carry a StorageCore. The interact patch binds
 * every bool-returning Container.Interact overload with a Humanoid-compatible parameter and, for
 * Cores only, cancels the original with a false result. The hover patch replaces a Core's hover
 * text with a localized title and open-key hint and records that Core with a timestamp in
 * StorageCoreHoverState.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MagicStorageValheim
{
    [HarmonyPatch]
    internal static class StorageCoreInteractPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Matching by name and shape instead of an exact signature binds whichever Interact
            // overloads fit.
            return typeof(Container).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "Interact" && m.ReturnType == typeof(bool) && m.GetParameters().Any(p => typeof(Humanoid).IsAssignableFrom(p.ParameterType)));
        }

        static bool Prefix(Container __instance, ref bool __result)
        {
            if (__instance == null || __instance.GetComponent<StorageCore>() == null) return true;
            // The Core is not a generic chest: block the container interaction.
            __result = false;
            // A false prefix return skips the original, so the caller sees __result = false.
            return false;
        }
    }

    // Captures the live hovered Core so the final hover string can be
    // rewritten centrally.
    internal static class StorageCoreHoverState
    {
        internal static StorageCore Core;
        internal static float LastSeenTime;
        internal static void Mark(StorageCore core) { Core = core; LastSeenTime = Time.unscaledTime; }
        internal static bool TryGetRecent(out StorageCore core)
        {
            core = Core;
            // A hover counts as current only within 0.25 s of unscaled time, so the reference goes
            // stale soon after the player looks away, even while time scale is changed.
            return core != null && Time.unscaledTime - LastSeenTime <= 0.25f;
        }
    }

    [HarmonyPatch]
    internal static class StorageCoreHoverPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Container).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "GetHoverText" && m.ReturnType == typeof(string) && m.GetParameters().Length == 0);
        }

        static void Postfix(Container __instance, ref string __result)
        {
            if (__instance == null || __instance.GetComponent<StorageCore>() == null) return;
            var core = __instance.GetComponent<StorageCore>();
            StorageCoreHoverState.Mark(core);
            // Shows G when the key binding config is absent.
            string key = MagicStoragePlugin.OpenKey != null ? MagicStoragePlugin.OpenKey.Value.MainKey.ToString() : "G";
            __result = MSLoc.T("storage_core") + "\n[" + key + "] " + MSLoc.T("open_magic_storage");
        }
    }
}
