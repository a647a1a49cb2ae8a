/*
 * Keeps a per-item favourite flag in the item's custom data, lets the player toggle it with Alt +
 * click on their own inventory grid, and draws a two-tone frame over favourite slots. The flag is
 * the only state the two patches share: the click patch writes it through FavoriteSystem.Toggle,
 * and the UpdateGui postfix reads it through IsFavorite on every grid refresh to show or hide a
 * frame per slot. Frames are created lazily, cached per InventoryElement and after that only
 * switched on or off.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MagicStorageValheim
{
    /// <summary>
    /// Per-item Favourite marker. The persistent state is a normal Valheim item string.
    /// Alt + click toggles it.
    /// </summary>
    internal static class FavoriteSystem
    {
        /// <summary>
        /// Custom-data key for the flag. Only the exact value "1" counts as favourite; any other
        /// stored value reads as not favourite.
        /// </summary>
        private const string Key = "MagicStorageValheim.Favorite";

        /// <summary>
        /// A null item or an item without custom data reads as not favourite, so callers need no
        /// null checks of their own.
        /// </summary>
        internal static bool IsFavorite(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null) return false;
            return item.m_customData.TryGetValue(Key, out string value) && value == "1";
        }

        /// <summary>
        /// Flips the flag and returns the new state. Setting writes "1"; clearing removes the key
        /// entirely rather than storing another value.
        /// </summary>
        internal static bool Toggle(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            // Created on demand so the first toggle works on items that have never had custom
            // data.
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            bool newState = !IsFavorite(item);
            if (newState) item.m_customData[Key] = "1";
            else item.m_customData.Remove(Key);
            return newState;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class MagicStorageAltFavoritePatch
    {
        /// <summary>
        /// Runs before InventoryGui.OnSelectedItem. Returning true lets the normal click handling
        /// run; returning false consumes the click, so the item is neither picked up nor moved
        /// while its flag is toggled.
        /// </summary>
        static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        {
            if (Player.m_localPlayer == null || grid == null || item == null) return true;
            // Both Valheim's ZInput and Unity's Input are checked, so Alt is seen through either
            // input path.
            bool altHeld = ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true) || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (!altHeld) return true;

            Inventory playerInv = Player.m_localPlayer.GetInventory();
            // Only unequipped items in the local player's own inventory grid are toggled. Clicks
            // in container grids or on equipped items fall through to normal handling even with
            // Alt held.
            if (playerInv == null || grid.GetInventory() != playerInv || item.m_equipped) return true;

            bool now = FavoriteSystem.Toggle(item);
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                now ? "★ Favourite: Deposit All will ignore this stack" : "Favourite removed", 0, null, false);
            MagicStoragePlugin.Log.LogInfo($"v1.2.8 favourite: {(now ? "added" : "removed")} '{item.m_shared?.m_name}' at {pos}.");
            return false;
        }
    }

    /// <summary>
    /// Draws a separate decorated frame around favourite slots.
    ///
    /// The favourite slot keeps its native appearance and only gets a clean, decorative
    /// blue frame. No sprite asset is required; the frame is code-generated once per slot
    /// and then only toggles visibility each inventory refresh.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class MagicStorageFavoriteMarkerPatch
    {
        /// <summary>
        /// m_elements is read by reflection; if the field cannot be found this stays null and the
        /// postfix does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ElementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        /// <summary>
        /// Frame cache keyed by slot element. Entries are added when a frame is created and reused
        /// on later refreshes.
        /// </summary>
        private static readonly Dictionary<InventoryElement, GameObject> Markers = new Dictionary<InventoryElement, GameObject>();

        /// <summary>
        /// Runs after each InventoryGrid.UpdateGui. Visibility follows the item currently at each
        /// slot position, so when a favourite stack is moved its frame moves with it.
        /// </summary>
        static void Postfix(InventoryGrid __instance)
        {
            if (Player.m_localPlayer == null || __instance == null)
            {
                // Without a local player every cached frame is hidden, so no frame stays visible
                // from an earlier state.
                HideAll();
                return;
            }

            Inventory inv = __instance.GetInventory();
            // Only the player's own inventory grid gets frames, matching the only grid where Alt +
            // click sets the flag.
            if (inv == null || inv != Player.m_localPlayer.GetInventory()) return;
            if (ElementsField == null || !(ElementsField.GetValue(__instance) is System.Collections.IList elements)) return;

            foreach (object obj in elements)
            {
                var element = obj as InventoryElement;
                if (element == null) continue;
                // An empty slot yields null and its frame is hidden.
                ItemDrop.ItemData item = inv.GetItemAt(element.Position.x, element.Position.y);
                bool fav = item != null && FavoriteSystem.IsFavorite(item);
                // Every slot gets a frame, favourite or not, and frames start hidden, so later
                // refreshes only call SetActive.
                GameObject frame = GetOrCreateMarker(element.gameObject, element);
                if (frame != null) frame.SetActive(fav);
            }
        }

        /// <summary>
        /// Builds an inactive frame object stretched over the slot. It returns null if the slot has
        /// no RectTransform or creation throws; GetOrCreateMarker does not cache null, so creation
        /// is tried again on the next refresh.
        /// </summary>
        internal static GameObject CreateFrameMarker(GameObject slot, string name)
        {
            if (slot == null) return null;
            try
            {
                RectTransform parent = slot.GetComponent<RectTransform>();
                if (parent == null) parent = slot.GetComponentInChildren<RectTransform>(true);
                if (parent == null) return null;

                GameObject root = new GameObject(name, typeof(RectTransform), typeof(CanvasGroup));
                RectTransform rt = root.GetComponent<RectTransform>();
                // SetParent with false keeps local values, so the zero offsets below fit the frame
                // exactly to the parent's rectangle.
                rt.SetParent(parent, false);
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;

                CanvasGroup group = root.GetComponent<CanvasGroup>();
                // The frame ignores raycasts, so clicks, drags and hovers still reach the slot
                // underneath.
                group.blocksRaycasts = false;
                group.interactable = false;

                // Two rims of Image strips give a crisp square frame and avoid
                // Outline/Shadow material variants. Dark outer rim gives contrast;
                // brighter inner rim makes the frame read as decorative while still
                // preserving icon visibility.
                Color outer = new Color(0.16f, 0.23f, 0.49f, 0.98f);
                Color inner = new Color(0.35f, 0.43f, 0.72f, 0.98f);
                // The outer rim sits on the slot edge (inset 0, 1 unit wide) and the inner rim
                // just inside it (inset 1, 1 unit wide), giving a 2-unit two-tone border.
                AddFrameStrips(root.transform, "Outer", 0f, 1f, outer);
                AddFrameStrips(root.transform, "Inner", 1f, 1f, inner);

                // As the last sibling the frame draws above the slot's own icon and background.
                root.transform.SetAsLastSibling();
                root.SetActive(false);
                return root;
            }
            catch (System.Exception e)
            {
                MagicStoragePlugin.Log?.LogWarning("Favourite frame could not be created: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds four strips for one rim. Top and bottom span the width less the inset on each
        /// side; left and right are shortened by inset + width at each end so they fill only the
        /// gap between top and bottom without overlap. For inset 1, width 1: top spans x 1 to -1
        /// from the sides and y -2 to -1 below the top edge; left spans x 1 to 2 and y 2 to -2.
        /// </summary>
        private static void AddFrameStrips(Transform parent, string prefix, float inset, float width, Color color)
        {
            AddStrip(parent, prefix + "Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(inset, -(inset + width)), new Vector2(-inset, -inset), color);
            AddStrip(parent, prefix + "Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(inset, inset), new Vector2(-inset, inset + width), color);
            AddStrip(parent, prefix + "Left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(inset, inset + width), new Vector2(inset + width, -(inset + width)), color);
            AddStrip(parent, prefix + "Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-(inset + width), inset + width), new Vector2(-inset, -(inset + width)), color);
        }

        private static void AddStrip(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, Color color)
        {
            // Each strip is a plain coloured Image with no sprite, and raycastTarget is off so it
            // never intercepts input.
            GameObject strip = new GameObject(name, typeof(RectTransform), typeof(Image));
            RectTransform rt = strip.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;

            Image img = strip.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
        }

        /// <summary>
        /// Returns the cached frame while it still exists. Unity's overloaded null check treats a
        /// destroyed frame as null, so it is rebuilt and the cache entry replaced.
        /// </summary>
        private static GameObject GetOrCreateMarker(GameObject slot, InventoryElement key)
        {
            if (key != null && Markers.TryGetValue(key, out GameObject existing) && existing != null)
                return existing;

            GameObject marker = CreateFrameMarker(slot, "MagicStorage_FavouriteFrame");
            if (key != null && marker != null) Markers[key] = marker;
            return marker;
        }

        /// <summary>
        /// Only deactivates frames; it neither destroys them nor clears the cache.
        /// </summary>
        private static void HideAll()
        {
            foreach (GameObject marker in Markers.Values)
            {
                if (marker != null && marker.activeSelf) marker.SetActive(false);
            }
        }
    }
}
