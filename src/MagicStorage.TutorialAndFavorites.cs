/*
 * Adds several inventory-screen behaviours around Magic Storage through Harmony patches, plus the
 * in-game guide. One postfix frames the first eight hotbar slots whose item in the inventory's
 * first row is a favourite. Two others act only while the storage window is open with an active
 * core. Confirming the split dialog deposits the split stack on the next frame. A Ctrl-drop of an
 * unequipped item from the player's own inventory deposits it into the network instead of dropping
 * it. MagicStorageTutorial draws the guide with IMGUI, from a localized table, built-in French
 * text or built-in English text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using Debug = UnityEngine.Debug;

namespace MagicStorageValheim
{
    // Visual marker for favourites placed in the regular bottom quickbar/hotbar.
    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
    internal static class MagicStorageFavoriteHotbarMarkerPatch
    {
        /// <summary>
        /// Private list of hotbar elements read by reflection. When it is missing or yields no
        /// slots, the bar's child transforms are used instead.
        /// </summary>
        private static readonly FieldInfo ElementsField = AccessTools.Field(typeof(HotkeyBar), "m_elements");
        /// <summary>
        /// One marker per slot GameObject, so each UpdateIcons call reuses existing frames instead
        /// of creating new ones.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> Markers = new Dictionary<GameObject, GameObject>();

        private static void Postfix(HotkeyBar __instance)
        {
            Player player = Player.m_localPlayer;
            if (player == null || __instance == null) return;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;
            // Slots come from m_elements first. When that yields nothing, the bar's active direct
            // children are used in transform order.
            List<GameObject> slots = new List<GameObject>();
            if (ElementsField != null && ElementsField.GetValue(__instance) is System.Collections.IList elements)
            {
                foreach (object element in elements)
                {
                    GameObject root = GetElementGameObject(element);
                    if (root != null) slots.Add(root);
                }
            }
            if (slots.Count == 0)
            {
                for (int i = 0; i < __instance.transform.childCount; i++)
                {
                    Transform child = __instance.transform.GetChild(i);
                    if (child != null && child.gameObject.activeInHierarchy) slots.Add(child.gameObject);
                }
            }
            // At most eight slots are marked, and slot i is matched to the item at column i of row
            // 0. With a bar of 5 elements, only columns 0 to 4 are checked.
            int count = Mathf.Min(slots.Count, 8);
            for (int index = 0; index < count; index++)
            {
                GameObject slot = slots[index];
                ItemDrop.ItemData item = inventory.GetItemAt(index, 0);
                // An empty cell or a non-favourite item hides the marker, so a slot loses its
                // frame once its item changes.
                bool fav = item != null && FavoriteSystem.IsFavorite(item);
                GameObject marker = GetOrCreateMarker(slot);
                if (marker != null) marker.SetActive(fav);
            }
        }

        /// <summary>
        /// Finds the GameObject behind one element. It tries the element itself, then the owning
        /// GameObject if the element is a component, then the first instance field holding a
        /// GameObject or component.
        /// </summary>
        private static GameObject GetElementGameObject(object element)
        {
            if (element == null) return null;
            if (element is GameObject direct) return direct;
            if (element is Component component) return component.gameObject;
            Type type = element.GetType();
            // Reflection scan for wrapper types. It returns null when no field qualifies, and that
            // slot is then skipped.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object value = field.GetValue(element);
                if (value is GameObject go) return go;
                if (value is Component c) return c.gameObject;
            }
            return null;
        }

        private static GameObject GetOrCreateMarker(GameObject slot)
        {
            if (slot == null) return null;
            // Unity's overloaded null check treats a destroyed marker as missing, so the marker is
            // recreated and the cache entry replaced.
            if (Markers.TryGetValue(slot, out GameObject existing) && existing != null) return existing;
            // Frame creation is shared with the storage window's favourite marker patch. A null
            // result is not cached, so creation is tried again on the next call.
            GameObject marker = MagicStorageFavoriteMarkerPatch.CreateFrameMarker(slot, "MagicStorage_HotbarFavouriteFrame");
            if (marker != null) Markers[slot] = marker;
            return marker;
        }
    }

    // After the split dialog is confirmed, deposits the split stack into the open storage.
    [HarmonyPatch]
    internal static class MagicStorageSplitDepositPatch
    {
        /// <summary>
        /// Patches the split-confirm method under either casing of its name.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(InventoryGui).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "OnSplitOk" || m.Name == "OnSplitOK");
        }

        private static void Postfix()
        {
            // Does nothing unless the storage window is open with an active core and the plugin
            // instance exists to run the coroutine.
            if (!StorageGui.IsOpen || StorageGui.ActiveCore == null || MagicStoragePlugin.Instance == null) return;
            MagicStoragePlugin.Instance.StartCoroutine(DepositSplitAmountNextFrame());
        }

        private static IEnumerator DepositSplitAmountNextFrame()
        {
            // Yielding null resumes on the next frame, so the deposit runs after the current
            // frame's split handling has finished.
            yield return null;
            StorageGui.TryAutoDepositSplitCursor();
        }
    }

    // Ctrl + left-click quick deposit from the main inventory grid.
    [HarmonyPatch]
    internal static class MagicStorageCtrlDropPatch
    {
        /// <summary>
        /// Targets every DropItem overload on Player that returns bool.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "DropItem" && m.ReturnType == typeof(bool));
        }

        /// <summary>
        /// Arguments are found by type in __args rather than by position, so the prefix fits any of
        /// those overloads.
        /// </summary>
        private static bool Prefix(Player __instance, object[] __args, ref bool __result)
        {
            // Outside an open storage window, or without Ctrl held, the original drop runs
            // unchanged.
            if (!StorageGui.IsOpen || StorageGui.ActiveCore == null || __instance == null) return true;
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (!ctrl) return true;
            ItemDrop.ItemData item = __args != null ? __args.OfType<ItemDrop.ItemData>().FirstOrDefault() : null;
            Inventory sourceInventory = __args != null ? __args.OfType<Inventory>().FirstOrDefault() : null;
            Inventory playerInventory = __instance.GetInventory();
            // Only an unequipped item from the player's own inventory, compared by reference, is
            // deposited. Anything else falls back to the normal drop.
            if (item == null || sourceInventory == null || !ReferenceEquals(sourceInventory, playerInventory) || item.m_equipped)
                return true;
            bool ok = StorageNetwork.DepositItem(StorageGui.ActiveCore, item, sourceInventory);
            // The deposit result becomes DropItem's return value.
            __result = ok;
            if (ok)
                MagicStoragePlugin.Log.LogInfo("v1.2.0 quick deposit: moved '" + item.m_shared?.m_name + "' into Magic Storage.");
            else
                __instance.Message(MessageHud.MessageType.TopLeft, MSLoc.T("magic_storage_full"));
            // Skipping the original means the item is not dropped on the ground, even when the
            // deposit failed and only the full-storage message was shown.
            return false;
        }
    }

    internal static class MagicStorageTutorial
    {
        /// <summary>
        /// Renders the guide into the given rectangle. It uses GUI.skin and GUI.Label, so it must
        /// run during an OnGUI pass.
        /// </summary>
        internal static void Draw(Rect area)
        {
            // The styles are rebuilt on every call from the current skin's label style.
            GUIStyle heading = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, wordWrap = true };
            GUIStyle body = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true, richText = true };
            GUIStyle subheading = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, wordWrap = true };
            float y = area.y;
            float w = area.width;
            // Add draws one label at the running y, wrapped to the full width, then moves y down
            // by the label height plus the padding. For example, a 24-pixel heading with padding 8
            // puts the next label 32 pixels lower.
            Action<string,GUIStyle,float> Add = (text, style, pad) =>
            {
                float h = style.CalcHeight(new GUIContent(text), w);
                GUI.Label(new Rect(area.x, y, w, h), text, style);
                y += h + pad;
            };

            // A non-French language uses the localized table when MSTutorialAndHammerLoc.Try finds
            // an entry, drawing element 1 as the heading and element 4 as the only body text.
            // French is excluded here so the longer built-in French guide below is used.
            if ((MSLoc.Language ?? string.Empty).IndexOf("French", StringComparison.OrdinalIgnoreCase) < 0 && MSTutorialAndHammerLoc.Try(MSLoc.Language, out string[] tutorialTexts))
            {
                Add(tutorialTexts[1], heading, 8);
                Add(tutorialTexts[4], body, 8);
                return;
            }

            // A null language is treated as empty, so it reaches the English guide when no table
            // entry was found.
            if ((MSLoc.Language ?? string.Empty).IndexOf("French", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Built-in French guide, with the same sections in the same order as the English
                // block below.
                Add("Bien démarrer", heading, 6);
                Add("Magic Storage se débloque avec la progression normale de Valheim. Vous n'avez pas besoin d'un wiki ni d'une liste de spoilers. Découvrez les matériaux normalement, puis consultez la catégorie <b>Divers</b> de votre Marteau et les recettes de l'Établi lorsque vous apprenez de nouveaux ingrédients.", body, 10);
                Add("Votre premier objectif est un <b>Cœur de stockage</b> et au moins une <b>Unité de stockage</b>. Le Cœur utilise du Bois précieux, des Rubis et un trophée du début du jeu. Le trophée exact n'est volontairement pas nommé ici. Une Unité de stockage de base coûte 20 Bois et 20 Pierres.", body, 14);
                Add("Cœur de stockage", subheading, 4);
                Add("Placez le Cœur au centre du réseau. Appuyez sur <b>G</b> en le regardant pour ouvrir Magic Storage. La fenêtre affiche le total combiné de chaque objet connecté. Le bouton Portée affiche la zone du réseau du Cœur.", body, 12);
                Add("Unités de stockage", subheading, 4);
                Add("Placez les Unités de stockage dans la portée du Cœur pour augmenter la capacité. Elles pourront être améliorées plus tard avec les matériaux découverts. Le Cœur traite tout le réseau comme un seul stockage.", body, 12);
                Add("Déposer et retirer des objets", subheading, 4);
                Add("Utilisez <b>Tout déposer</b> pour ranger les objets éligibles. La barre rapide et les objets favoris sont protégés. <b>Alt + clic gauche</b> active ou désactive un favori. Maj-clic sur une pile ouvre la fenêtre de séparation pour déposer une quantité précise. Cliquez sur un objet stocké pour en retirer un ; Maj-clic retire une pile normale (ou le reste).", body, 12);
                Add("Fabrication", subheading, 4);
                Add("Ouvrez l'onglet <b>Fabrication</b>. Les recettes suivent la découverte normale de Valheim et les règles des stations proches. Magic Storage ne révèle pas les recettes à l'avance. La fabrication peut combiner les matériaux de votre inventaire et ceux du réseau connecté.", body, 12);
                Add("Amélioration de l'équipement", subheading, 4);
                Add("L'onglet <b>Amélioration</b> affiche l'équipement améliorable que vous transportez. Il utilise la vraie recette, la station requise et son niveau. Les matériaux peuvent venir de votre inventaire et de Magic Storage.", body, 12);
                Add("Télécommande de stockage sans fil", subheading, 4);
                Add("Plus tard, une <b>Télécommande de stockage sans fil</b> peut être fabriquée à l'Établi avec 10 Bois précieux, 2 Cœurs de Surtling, 5 Yeux de nain gris et 1 Bronze. Pour la lier ou la relier, regardez un Cœur de stockage et utilisez <b>Maj + Utiliser</b>. Sa portée peut augmenter naturellement avec votre progression ; ce guide ne nomme volontairement pas ces étapes.", body, 12);
                Add("Marteau Magic Storage", subheading, 4);
                Add("Le <b>Marteau Magic Storage</b> coûte 1 Marteau normal, 2 Cœurs de Surtling et 5 Bois précieux à l'Établi. Gardez une Télécommande liée dans votre inventaire. Les coûts de construction peuvent utiliser votre inventaire puis le réseau Magic Storage pour compléter ce qui manque. Le Marteau normal n'est jamais modifié.", body, 12);
                Add("Sans spoilers", subheading, 4);
                Add("Si quelque chose n'est pas encore disponible, continuez simplement à jouer à Valheim et à découvrir de nouveaux matériaux, stations et étapes de progression. Magic Storage respecte ces déblocages au lieu d'exposer le contenu futur. Ce guide reste accessible depuis le menu principal ou via <b>? Aide</b> dans Magic Storage.", body, 8);
            }
            else
            {
                // English guide, used for any non-French language that has no localized table
                // entry.
                Add("Getting Started", heading, 6);
                Add("Magic Storage is designed to unlock alongside normal Valheim progression. You do not need a wiki or a spoiler list. Discover materials normally, then check your Hammer's <b>Misc</b> category and your Workbench recipes when new ingredients are learned.", body, 10);
                Add("Your first goal is a <b>Storage Core</b> plus at least one <b>Storage Unit</b>. The Core uses Fine Wood, Rubies, and one early-game trophy. The exact trophy is intentionally not named here. A basic Storage Unit costs 20 Wood and 20 Stone.", body, 14);
                Add("Storage Core", subheading, 4);
                Add("Place the Core as the heart of the network. Press <b>G</b> while looking at it to open Magic Storage. The window shows every connected item's combined count. The Range button visualizes the Core's network area.", body, 12);
                Add("Storage Units", subheading, 4);
                Add("Place Storage Units within the Core's network range to add capacity. Units can be upgraded later as new materials become available. You do not need to move items between individual Units; the Core treats the network as one storage system.", body, 12);
                Add("Putting Items In & Taking Them Out", subheading, 4);
                Add("Use <b>Deposit All</b> to move eligible inventory items into storage. Your hotbar and favourited items are protected from Deposit All. <b>Alt + Left Click</b> an inventory item to toggle favourite. Shift-clicking an inventory stack opens the normal split dialog so you can deposit an exact amount. Click a stored item to withdraw it; Shift-click withdraws one normal game stack (or the remaining amount).", body, 12);
                Add("Crafting", subheading, 4);
                Add("Open the <b>Crafting</b> tab. Recipes follow normal Valheim discovery and nearby crafting-station rules. Magic Storage does not reveal recipes early. Crafting can combine materials in your inventory with materials in the connected storage network.", body, 12);
                Add("Upgrading Equipment", subheading, 4);
                Add("The <b>Upgrade</b> tab lists upgradeable equipment you currently carry. It uses the real recipe, required station and station level. Materials can come from both your inventory and Magic Storage.", body, 12);
                Add("Wireless Storage Remote", subheading, 4);
                Add("Later, a <b>Wireless Storage Remote</b> can be crafted at a Workbench from 10 Fine Wood, 2 Surtling Cores, 5 Greydwarf Eyes and 1 Bronze. Link or relink it while looking at a Storage Core using <b>Shift + Use</b>. With a linked Remote, you can access that network within its current range. Its range can improve naturally as you progress; this tutorial deliberately does not name those progression steps.", body, 12);
                Add("Magic Storage Hammer", subheading, 4);
                Add("The <b>Magic Storage Hammer</b> costs 1 normal Hammer, 2 Surtling Cores and 5 Fine Wood at a Workbench. Keep a linked Wireless Storage Remote in your inventory. While using the Magic Storage Hammer, building costs can be paid from your carried inventory plus the connected Magic Storage network. Your inventory is used first, then storage supplies only the shortfall. The normal Hammer is never changed.", body, 12);
                Add("No Spoilers", subheading, 4);
                Add("If something is not available yet, keep playing Valheim normally and discovering new materials, stations and progression. Magic Storage follows those unlocks instead of exposing future content. You can return to this guide at any time from the main menu or with <b>? Help</b> inside Magic Storage.", body, 8);
            }
        }
    }
}
