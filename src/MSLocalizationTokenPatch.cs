/*
 * Rewrites each $msv_ token in the text passed to the game's Localize(string) to what MSLoc.T
 * returns for the token's name, before the original method runs on the changed text.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace MagicStorageValheim
{
    [HarmonyPatch]
    internal static class MSLocalizationTokenPatch
    {
        private static MethodBase TargetMethod()
        {
            // Picks the overload that takes a single string.
            return AccessTools.Method(typeof(Localization), "Localize", new[] { typeof(string) });
        }

        private static void Prefix(ref string text)
        {
            // A case-insensitive check skips the regex for null, empty or token-free text.
            if (string.IsNullOrEmpty(text) || text.IndexOf("$msv_", StringComparison.OrdinalIgnoreCase) < 0)
                return;
            // For example, "$MSV_open_chest" passes "open_chest" to MSLoc.T, because the pattern
            // also ignores case.
            text = System.Text.RegularExpressions.Regex.Replace(
                text,
                @"\$msv_([A-Za-z0-9_]+)",
                m => MSLoc.T(m.Groups[1].Value),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }
}
