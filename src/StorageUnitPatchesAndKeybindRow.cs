/*
 * Harmony patches make a Container that carries a StorageUnit behave as an upgradable storage
 * unit, and a Settings row lets the player rebind the key that opens storage. The Interact prefix
 * swallows hold-interactions and routes the local player's tap to TryUpgrade. The hover postfix
 * replaces the container's text with the unit's own. The DropResources prefix and postfix
 * temporarily append upgrade refunds to the piece's resources and then restore them.
 * MagicStorageKeybindSettingsRow polls for the Settings keybind list, clones one of its rows, and
 * captures a key in OnGUI to save into the OpenKey config.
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
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagicStorageValheim
{
    [HarmonyPatch]
    internal static class StorageUnitInteractPatch
    {
        /// <summary>
        /// Matches every Container.Interact overload that returns bool and has a Humanoid-typed
        /// parameter, so the patch applies whatever the exact signature is.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Container)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "Interact"
                            && m.ReturnType == typeof(bool)
                            && m.GetParameters().Any(p => typeof(Humanoid).IsAssignableFrom(p.ParameterType)));
        }

        /// <summary>
        /// Returning true lets the game's Interact run; returning false skips it and __result
        /// becomes the answer. Containers without a StorageUnit, or calls without a Humanoid
        /// argument, pass through unchanged.
        /// </summary>
        private static bool Prefix(Container __instance, MethodBase __originalMethod, object[] __args, ref bool __result)
        {
            var unit = __instance?.GetComponent<StorageUnit>();
            if (unit == null) return true;

            var user = __args?.OfType<Humanoid>().FirstOrDefault();
            if (user == null) return true;

            // The hold flag is found by a bool parameter named "hold" rather than by position; if
            // no such parameter exists, hold stays false.
            bool hold = false;
            var methodParams = __originalMethod?.GetParameters();
            if (methodParams != null && __args != null)
            {
                for (int i = 0; i < methodParams.Length && i < __args.Length; i++)
                {
                    if (methodParams[i].ParameterType == typeof(bool)
                        && string.Equals(methodParams[i].Name, "hold", StringComparison.OrdinalIgnoreCase))
                    {
                        hold = __args[i] is bool b && b;
                        break;
                    }
                }
            }

            // Held interactions are swallowed and report false, so holding the use key on a unit
            // neither opens nor upgrades it.
            if (hold)
            {
                __result = false;
                return false;
            }

            // Only the local player's tap is redirected to TryUpgrade and reports its result; any
            // other humanoid gets the normal Interact.
            if (user == Player.m_localPlayer)
            {
                __result = unit.TryUpgrade(user);
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch]
    internal static class StorageUnitHoverPatch
    {
        /// <summary>
        /// Patches each parameterless GetHoverText overload on Container that returns a string.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Container)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "GetHoverText"
                            && m.ReturnType == typeof(string)
                            && m.GetParameters().Length == 0);
        }

        /// <summary>
        /// As a postfix, the vanilla text is built first and then replaced entirely for storage
        /// units.
        /// </summary>
        private static void Postfix(Container __instance, ref string __result)
        {
            var unit = __instance?.GetComponent<StorageUnit>();
            if (unit != null)
                __result = unit.BuildHoverText();
        }
    }

    [HarmonyPatch(typeof(Piece), "DropResources")]
    internal static class StorageUnitDropResourcesPatch
    {
        /// <summary>
        /// Appends upgrade refunds so the game's own DropResources drops base cost and upgrade
        /// materials in one pass. For example, 2 base requirements plus 3 refund entries drop 5.
        /// __state carries the original array to the postfix.
        /// </summary>
        private static void Prefix(Piece __instance, ref Piece.Requirement[] __state)
        {
            if (__instance == null) return;

            var unit = __instance.GetComponent<StorageUnit>();
            if (unit == null) return;

            var refund = unit.BuildUpgradeRefundRequirements();
            if (refund == null || refund.Length == 0) return;

            // __state is set only when a refund exists, so the postfix restores only arrays it
            // replaced; a null base list is treated as empty.
            __state = __instance.m_resources;
            var baseResources = __state ?? Array.Empty<Piece.Requirement>();
            __instance.m_resources = baseResources.Concat(refund).ToArray();

            MagicStoragePlugin.Log.LogInfo("Storage Unit dismantled at tier " + unit.TierName + ": upgrade materials added to vanilla DropResources.");
        }

        /// <summary>
        /// Puts the original array back so later uses of the piece's resources do not include the
        /// added refund.
        /// </summary>
        private static void Postfix(Piece __instance, Piece.Requirement[] __state)
        {
            if (__instance != null && __state != null)
                __instance.m_resources = __state;
        }
    }

    /// <summary>
    /// Component that inserts an "Open Magic Storage" row into the Settings keybind list by cloning
    /// the row labelled "Open Radial Wheel". Clicking the row's button lets the player rebind
    /// MagicStoragePlugin.OpenKey.
    /// </summary>
    internal sealed class MagicStorageKeybindSettingsRow : MonoBehaviour
    {
        private GameObject _row;
        private Button _button;
        private TMP_Text _keyText;
        /// <summary>
        /// True from a click on the row button until a key is accepted, Escape is pressed or the
        /// row disappears.
        /// </summary>
        private bool _capturing;
        private bool _rowErrorLogged;
        /// <summary>
        /// Unscaled time of the next row search; it throttles the FindObjectsOfTypeAll scan.
        /// </summary>
        private float _nextScan;

        private void Update()
        {
            // Searches at most four times a second. Unscaled time keeps the search running while
            // game time is paused. Once a row exists, no search runs until Unity destroys it and
            // _row compares equal to null.
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 0.25f;

            if (_row == null)
                TryCreateRow();
        }

        private void OnGUI()
        {
            // Capture ends with its row, so closing Settings while it waits leaves later key
            // presses to gameplay.
            if (_row == null) _capturing = false;
            if (!_capturing) return;

            // Keys are read from IMGUI KeyDown events, and each handled event is consumed with Use
            // so it does not reach other GUI handlers.
            Event e = Event.current;
            if (e == null || e.type != EventType.KeyDown) return;

            KeyCode k = e.keyCode;
            if (k == KeyCode.None) return;

            // Escape cancels capture and restores the label to the current binding without
            // changing it.
            if (k == KeyCode.Escape)
            {
                _capturing = false;
                RefreshKeyText();
                e.Use();
                return;
            }

            // Modifier-only presses are consumed without leaving capture mode.
            if (IsModifierOnlyKey(k))
            {
                e.Use();
                return;
            }

            // The new binding is a single key with no modifiers, and the config is saved
            // immediately.
            if (MagicStoragePlugin.OpenKey != null)
            {
                MagicStoragePlugin.OpenKey.Value = new KeyboardShortcut(k);
                MagicStoragePlugin.Instance?.Config.Save();
                MagicStoragePlugin.Log.LogInfo(string.Format(
                    "Open Magic Storage key rebound to {0}; captured from Settings key event.", k));
            }

            _capturing = false;
            RefreshKeyText();
            e.Use();
        }

        private static bool IsModifierOnlyKey(KeyCode key)
        {
            return key == KeyCode.LeftShift || key == KeyCode.RightShift ||
                   key == KeyCode.LeftControl || key == KeyCode.RightControl ||
                   key == KeyCode.LeftAlt || key == KeyCode.RightAlt;
        }

        /// <summary>
        /// Looks through all loaded TMP_Text objects, active ones only, for the exact radial-wheel
        /// label, trimmed and case-insensitive. While Settings is closed nothing matches, and
        /// Update retries later.
        /// </summary>
        private void TryCreateRow()
        {
            try
            {
                TMP_Text[] allText = Resources.FindObjectsOfTypeAll<TMP_Text>() ?? Array.Empty<TMP_Text>();
                TMP_Text wheelText = null;
                foreach (TMP_Text t in allText)
                {
                    if (t == null) continue;
                    GameObject labelObject = null;
                    try { labelObject = t.gameObject; } catch { continue; }
                    if (labelObject == null || !labelObject.activeInHierarchy) continue;
                    string value = "";
                    try { value = (t.text ?? "").Trim(); } catch { continue; }
                    if (value.Equals("Open Radial Wheel", StringComparison.OrdinalIgnoreCase))
                    {
                        wheelText = t;
                        break;
                    }
                }

                if (wheelText == null || wheelText.transform == null) return;

                // Walks up from the label to the first ancestor containing a Button, treating it
                // as the whole keybind row; that row's parent is the list the new row joins.
                Transform rowTransform = wheelText.transform.parent;
                while (rowTransform != null)
                {
                    Button btn = null;
                    try { btn = rowTransform.GetComponentInChildren<Button>(true); }
                    catch { btn = null; }
                    if (btn != null) break;
                    rowTransform = rowTransform.parent;
                }

                if (rowTransform == null || rowTransform.gameObject == null) return;
                Transform parent = rowTransform.parent;
                if (parent == null || !parent.gameObject) return;

                Transform existing = null;
                // Reuses a row with the fixed name if one already exists under the same parent, so
                // repeated scans never add duplicates.
                try { existing = parent.Find("MagicStorage_Open_Keybind"); }
                catch { existing = null; }
                if (existing != null && existing.gameObject)
                {
                    _row = existing.gameObject;
                    BindExistingRow();
                    _rowErrorLogged = false;
                    return;
                }

                GameObject source = rowTransform.gameObject;
                if (source == null) return;

                GameObject created = UnityEngine.Object.Instantiate(source, parent);
                if (created == null) return;

                _row = created;
                _row.name = "MagicStorage_Open_Keybind";
                // The clone is placed directly after the source row. Only its label is renamed
                // here; the button text comes from RefreshKeyText.
                _row.transform.SetSiblingIndex(rowTransform.GetSiblingIndex() + 1);

                TMP_Text[] clonedText = _row.GetComponentsInChildren<TMP_Text>(true);
                foreach (TMP_Text t in clonedText)
                {
                    if (t == null) continue;
                    string value = "";
                    try { value = (t.text ?? "").Trim(); } catch { continue; }
                    if (value.Equals("Open Radial Wheel", StringComparison.OrdinalIgnoreCase))
                        t.text = "Open Magic Storage";
                }

                BindExistingRow();
                RefreshKeyText();
                _rowErrorLogged = false;
            }
            catch (Exception e)
            {
                // The Settings UI may be rebuilt while this runs; drop this attempt and retry later.
                _row = null;
                _button = null;
                _keyText = null;
                _capturing = false;
                // After a failure, the next search waits two seconds, and only the first of
                // consecutive failures is logged; a later success clears the flag.
                _nextScan = Time.unscaledTime + 2f;
                if (!_rowErrorLogged)
                {
                    _rowErrorLogged = true;
                    MagicStoragePlugin.Log.LogWarning(
                        "Magic Storage keybind row could not be attached to the current Settings UI; " +
                        "gameplay binding remains available. " + e.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Takes the row's first Button and that button's first text as the key display. Listeners
        /// copied from the cloned row are removed so that a click only starts capture.
        /// </summary>
        private void BindExistingRow()
        {
            try
            {
                if (_row == null) return;

                _button = _row.GetComponentInChildren<Button>(true);
                if (_button == null) return;

                TMP_Text[] labels = _button.GetComponentsInChildren<TMP_Text>(true);
                _keyText = labels != null ? labels.FirstOrDefault(x => x != null) : null;

                _button.onClick.RemoveAllListeners();
                _button.onClick.AddListener(() =>
                {
                    _capturing = true;
                    if (_keyText != null) _keyText.text = "...";
                });
            }
            catch
            {
                _button = null;
                _keyText = null;
                _capturing = false;
            }
        }

        private void RefreshKeyText()
        {
            try
            {
                if (_keyText == null || MagicStoragePlugin.OpenKey == null) return;
                // Shows the main key only; modifiers are not displayed.
                _keyText.text = MagicStoragePlugin.OpenKey.Value.MainKey.ToString();
            }
            catch
            {
                // Ignore cosmetic label refresh failures; the actual keybind still works.
                _keyText = null;
            }
        }
    }
}
