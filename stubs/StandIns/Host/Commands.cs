// Part of the stand-in host's driver: the player's and the game's actions, one command a line
// (see DESIGN.md section 3), each turned into the game calls the real game would make.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using TMPro;
using UnityEngine;

namespace StandIns
{
    public sealed partial class GameDriver
    {
        static readonly HashSet<string> BlockedActions = new HashSet<string> { "interact", "use", "equip", "place", "dismantle", "craft" };

        void Execute(string line)
        {
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string cmd = a[0].ToLowerInvariant();
            var player = Player.m_localPlayer;
            if (BlockedActions.Contains(cmd) && GUIManager.IsInputBlocked) { Out("[Host] input is blocked: " + cmd + " ignored"); Frame(); return; }
            if (player == null && (BlockedActions.Contains(cmd) || cmd is "give" or "goto" or "look" or "pick" or "altclick" or "ctrlclick" or "split" or "inv" or "damage" or "buildmenu" or "tooltip"))
            { Out("[Host] no player in the world (main menu)"); Frame(); return; }
            switch (cmd)
            {
                case "spawn": Spawn(a[1], new Vector3(P(a[2]), P(a[3]), P(a[4])), a.Length > 5 ? I(a[5]) : 1); break;
                case "put": Put(new Vector3(P(a[1]), P(a[2]), P(a[3])), a[4], I(a[5]), a.Length > 7 ? new Vector2i(I(a[6]), I(a[7])) : (Vector2i?)null); break;
                case "give": Give(a[1], I(a[2]), a.Length > 4 ? new Vector2i(I(a[3]), I(a[4])) : (Vector2i?)null); break;
                case "damage": { var item = Find(a[1]); if (item != null) item.m_durability = P(a[2]); Frame(); break; }
                case "goto": player.transform.position = new Vector3(P(a[1]), P(a[2]), P(a[3])); Frame(); break;
                case "look":
                    player.m_lookDir = (new Vector3(P(a[1]), P(a[2]), P(a[3])) - player.GetEyePoint()).normalized;
                    Frame();
                    Out("[Hover] " + Hud.instance.m_hoverName.text.Replace("\n", " | "));
                    break;
                case "key": Key(a); break;
                case "interact": Interact(a.Length > 1 && a[1] == "hold"); break;
                case "equip": { var item = Find(a[1]); if (item != null) Out($"[Equip] {L(item.m_shared.m_name)}: {player.EquipItem(item)}"); Frame(); break; }
                case "use": Use(a); break;
                case "buildmenu": BuildMenu(); Frame(); break;
                case "place": Place(a[1], new Vector3(P(a[2]), P(a[3]), P(a[4]))); break;
                case "dismantle": Dismantle(new Vector3(P(a[1]), P(a[2]), P(a[3]))); break;
                case "craft": Craft(a[1]); break;
                case "pick": Select(a[1], InventoryGrid.Modifier.Select); break;
                case "altclick": Select(a[1], InventoryGrid.Modifier.Select, KeyCode.LeftAlt); break;
                case "ctrlclick": Select(a[1], InventoryGrid.Modifier.Move, KeyCode.LeftControl); break;
                case "split": Split(a[1], I(a[2])); break;
                case "tooltip": { var item = Find(a[1]); if (item != null) Out("[Tooltip] " + L(item.m_shared.m_name) + "\n" + L(item.GetTooltip())); Frame(); break; }
                case "click": Click(a); break;
                case "hover": { var d = FindDraw(string.Join(" ", a.Skip(1))); if (d != null) SetMouse(d.Rect.center); Frame(); break; }
                case "drag": Drag(a); break;
                case "type": TypeText(line.Length > 4 ? line.Substring(5) : ""); break;
                case "press": Press(line.Substring(6).Trim()); break;
                case "settings":
                    if (m_settings == null) m_settings = World.BuildSettings();
                    m_settings.SetActive(true);
                    Frame();
                    break;
                case "menu":
                    InventoryGui.instance.Hide();
                    player.gameObject.SetActive(false);
                    Player.m_localPlayer = null;
                    Hud.instance.m_hoverName.text = "";
                    if (m_menu == null) m_menu = new GameObject("FejdStartup", typeof(FejdStartup));
                    Frame();
                    break;
                case "play":
                    if (m_menu != null) UnityEngine.Object.Destroy(m_menu);
                    m_menu = null;
                    var p = UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None).FirstOrDefault()
                        ?? Resources.FindObjectsOfTypeAll<Player>().First();
                    p.gameObject.SetActive(true);
                    Player.m_localPlayer = p;
                    Frame();
                    break;
                case "reload": ZNetScene.instance.Reload(); Frame(); break;
                case "plugin": Chainloader.Register(a[1], string.Join(" ", a.Skip(2))); Frame(); break;
                case "lang": Localization.instance.SetLanguage(a[1]); Frame(); break;
                case "chat": Chat.instance.m_focus = a[1] == "on"; Frame(); break;
                case "console": Console.s_visible = a[1] == "on"; Frame(); break;
                case "set": SetConfig(a[1], a[2], string.Join(" ", a.Skip(3))); Frame(); break;
                case "config": Out(File.ReadAllText(ConfigPath).TrimEnd()); break;
                case "frames": for (int i = 0, n = I(a[1]); i < n; i++) Frame(); break;
                case "wait": for (float t = Time.time + P(a[1]); Time.time < t - 1e-4f;) Frame(); break;
                case "screen": Screen(); break;
                case "inv": Inv(); break;
                case "chest": Chest(new Vector3(P(a[1]), P(a[2]), P(a[3]))); break;
                case "skills":
                    foreach (var kv in player?.m_skills.m_levels ?? new Dictionary<Skills.SkillType, float>()) Out($"[Skill] {kv.Key} {F(kv.Value)}");
                    break;
                default: Out("[Host] unknown command: " + cmd); break;
            }
        }

        static ItemDrop.ItemData NewItem(string prefabName, int stack)
        {
            var item = ItemDrop.FromPrefab(ObjectDB.instance.GetItemPrefab(prefabName) ?? throw new ArgumentException("unknown item " + prefabName));
            item.m_stack = stack;
            item.m_durability = item.GetMaxDurability();
            return item;
        }

        static ItemDrop.ItemData Find(string prefabName)
        {
            var item = Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName);
            if (item == null) Out("[Host] no " + prefabName + " in the inventory");
            return item;
        }

        static T At<T>(Vector3 pos) where T : Component
            => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => Vector3.Distance(c.transform.position, pos) < 0.5f).FirstOrDefault();

        void Spawn(string prefabName, Vector3 pos, int level)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName) ?? throw new ArgumentException("unknown prefab " + prefabName);
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var station = go.GetComponent<CraftingStation>();
            if (station != null) station.m_level = level;
            Out($"[Host] spawned {prefabName} at {V(pos)}" + (station != null ? $" level {level}" : ""));
            Frame();
        }

        void Put(Vector3 pos, string prefabName, int amount, Vector2i? slot)
        {
            var container = At<Container>(pos);
            if (container == null) { Out("[Host] no container at " + V(pos)); Frame(); return; }
            var inv = container.GetInventory();
            bool ok = slot.HasValue ? inv.AddItem(NewItem(prefabName, amount), slot.Value) : inv.AddItem(NewItem(prefabName, amount));
            container.Save();
            Out($"[Host] put {amount}x {prefabName} into {L(container.m_name)} at {V(pos)}: {(ok ? "stored" : "no room")}");
            Frame();
        }

        void Give(string prefabName, int amount, Vector2i? slot)
        {
            var player = Player.m_localPlayer;
            var item = NewItem(prefabName, amount);
            bool ok = slot.HasValue ? player.GetInventory().AddItem(item, slot.Value) : player.GetInventory().AddItem(item);
            if (ok) player.AddKnownItem(item);
            Out($"[Host] picked up {amount}x {prefabName}" + (ok ? "" : ": inventory full"));
            Frame();
        }

        void Key(string[] a)
        {
            var key = (KeyCode)Enum.Parse(typeof(KeyCode), a[1], true);
            var mods = PressModifiers(a);
            Input.Press(key);
            m_pendingEvent = new Event { type = EventType.KeyDown, keyCode = key };
            Frame();
            Input.Release(key);
            foreach (var m in mods) Input.Release(m);
        }

        /// <summary>Holds the modifiers the command names (shift, ctrl, alt) and returns them for release.</summary>
        static List<KeyCode> PressModifiers(string[] a)
        {
            var mods = new List<KeyCode>();
            if (a.Contains("shift")) mods.Add(KeyCode.LeftShift);
            if (a.Contains("ctrl")) mods.Add(KeyCode.LeftControl);
            if (a.Contains("alt")) mods.Add(KeyCode.LeftAlt);
            foreach (var m in mods) Input.Press(m);
            return mods;
        }

        static void PrintCursor()
        {
            var gui = InventoryGui.instance;
            Out("[Cursor] " + (gui.DragItem == null ? "empty" : $"{L(gui.DragItem.m_shared.m_name)} x{gui.DragAmount}"));
        }

        void Interact(bool hold)
        {
            var player = Player.m_localPlayer;
            var hover = player.GetHoverObject();
            var target = hover?.GetComponentInParent<Interactable>();
            if (target == null) { Out("[Interact] nothing in reach"); Frame(); return; }
            bool result = target.Interact(player, hold, false);
            Out($"[Interact] {((Component)target).gameObject.name}: {result}");
            var opened = InventoryGui.instance.m_currentContainer;
            if (InventoryGui.IsVisible() && opened != null)
                Out($"[Inventory] opened {L(opened.m_name)} ({opened.GetInventory().GetWidth()}x{opened.GetInventory().GetHeight()})");
            Frame();
        }

        void Use(string[] a)
        {
            var item = Find(a[1]);
            if (item == null) { Frame(); return; }
            var mods = PressModifiers(a);
            Player.m_localPlayer.UseItem(Player.m_localPlayer.GetInventory(), item, true);
            Frame();
            foreach (var m in mods) Input.Release(m);
        }

        static string Costs(Piece piece) => string.Join(", ", piece.m_resources.Where(r => r.m_resItem != null).Select(r => $"{r.m_resItem.name} {r.m_amount}"));

        void BuildMenu()
        {
            var player = Player.m_localPlayer;
            if (player.m_buildPieces == null) { Out("[Build] no build tool equipped"); return; }
            foreach (var go in player.m_buildPieces.m_pieces)
            {
                var piece = go.GetComponent<Piece>();
                bool can = player.HaveRequirements(piece, Player.RequirementMode.CanBuild);
                Out($"[Build] {go.name} \"{L(piece.m_name)}\" ({piece.m_category}): {Costs(piece)} -> {(can ? "buildable" : "missing materials")}");
            }
        }

        void Place(string pieceName, Vector3 pos)
        {
            var player = Player.m_localPlayer;
            var table = player.m_buildPieces;
            if (table == null || !table.SetSelected(pieceName)) { Out($"[Build] {pieceName} is not in the equipped tool's build menu"); Frame(); return; }
            var piece = table.GetSelectedPiece();
            if (!player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) { Out($"[Build] missing materials for {pieceName}"); Frame(); return; }
            // Unlike the game's own placement, nothing checks the spot, the ground or a ward. Once
            // requirements pass, resources are consumed and the piece is instantiated at the exact
            // position with no rotation.
            player.ConsumeResources(piece.m_resources, 0, -1);
            UnityEngine.Object.Instantiate(piece.gameObject, pos, Quaternion.identity);
            Out($"[Build] placed {pieceName} at {V(pos)}");
            Frame();
        }

        void Dismantle(Vector3 pos)
        {
            var piece = At<Piece>(pos);
            if (piece == null) { Out("[Dismantle] no piece at " + V(pos)); Frame(); return; }
            var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
            // Unlike removal with the game's hammer, nothing checks whether the piece may be
            // removed or whether a ward covers it; every piece found here drops its resources and
            // is destroyed.
            piece.DropResources();
            var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => !before.Contains(d)).ToList();
            Out($"[Dismantle] {L(piece.m_name)} dropped: " + string.Join(", ", drops.Select(d => $"{d.m_itemData.m_dropPrefab?.name} {d.m_itemData.m_stack}")));
            UnityEngine.Object.Destroy(piece.gameObject);
            Frame();
        }

        void Craft(string itemName)
        {
            var player = Player.m_localPlayer;
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == itemName);
            if (recipe == null) { Out("[Craft] no recipe for " + itemName); Frame(); return; }
            CraftingStation station = null;
            if (recipe.m_craftingStation != null)
            {
                station = UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)
                    .FirstOrDefault(s => s.m_name == recipe.m_craftingStation.m_name && Vector3.Distance(s.transform.position, player.transform.position) <= 20f);
                // Any station with the recipe's station name within 20 m of the player is used,
                // and its level is not compared with the recipe's required level here.
                if (station == null) { Out($"[Craft] no {L(recipe.m_craftingStation.m_name)} within 20 m"); Frame(); return; }
            }
            player.SetCraftingStation(station);
            InventoryGui.instance.m_selectedRecipe = recipe;
            InventoryGui.instance.DoCrafting(player);
            Frame();
        }

        void Select(string prefabName, InventoryGrid.Modifier mod, KeyCode held = KeyCode.None)
        {
            var item = Find(prefabName);
            if (item == null) { Frame(); return; }
            if (held != KeyCode.None) Input.Press(held);
            var gui = InventoryGui.instance;
            gui.OnSelectedItem(gui.m_playerGrid, item, item.m_gridPos, mod);
            Frame();
            if (held != KeyCode.None) Input.Release(held);
            PrintCursor();
        }

        void Split(string prefabName, int amount)
        {
            var item = Find(prefabName);
            if (item == null) { Frame(); return; }
            var gui = InventoryGui.instance;
            Input.Press(KeyCode.LeftShift);
            gui.OnSelectedItem(gui.m_playerGrid, item, item.m_gridPos, InventoryGrid.Modifier.Split);
            Input.Release(KeyCode.LeftShift);
            gui.m_splitAmount = amount;
            gui.OnSplitOk();
            Frame();
            Frame();
            PrintCursor();
        }

        /// <summary>The control showing the text in the last frame: exact match first, then contains; buttons first.</summary>
        GuiDraw FindDraw(string query)
        {
            int nth = 1;
            int at = query.LastIndexOf(" @", StringComparison.Ordinal);
            if (at >= 0 && int.TryParse(query.Substring(at + 2), out int n)) { nth = n; query = query.Substring(0, at); }
            var draws = GUI.Draws.Where(d => d.Kind != "Window").ToList();
            var matches = draws.Where(d => d.Text == query).OrderBy(d => d.Kind == "Button" ? 0 : 1)
                .Concat(draws.Where(d => d.Text != query && d.Text.Contains(query)).OrderBy(d => d.Kind == "Button" ? 0 : 1)).ToList();
            if (matches.Count < nth) { Out($"[Host] no control shows \"{query}\""); return null; }
            return matches[nth - 1];
        }

        void Click(string[] a)
        {
            var args = a.Skip(1).ToList();
            bool shift = args.Count > 0 && args[^1] == "shift";
            if (shift) args.RemoveAt(args.Count - 1);
            Vector2 point;
            if (args.Count == 2 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                point = new Vector2(x, y);
            else
            {
                var d = FindDraw(string.Join(" ", args));
                if (d == null) { Frame(); return; }
                point = d.Rect.center;
            }
            SetMouse(point);
            if (shift) Input.Press(KeyCode.LeftShift);
            MouseFrame(EventType.MouseDown);
            MouseFrame(EventType.MouseUp);
            if (shift) Input.Release(KeyCode.LeftShift);
        }

        void Drag(string[] a)
        {
            bool shift = a[^1] == "shift";
            int end = shift ? a.Length - 1 : a.Length;
            var d = FindDraw(string.Join(" ", a.Skip(1).Take(end - 3)));
            if (d == null) { Frame(); return; }
            var target = new Vector2(P(a[end - 2]), P(a[end - 1]));
            SetMouse(d.Rect.center);
            if (shift) Input.Press(KeyCode.LeftShift);
            MouseFrame(EventType.MouseDown);
            SetMouse(target);
            MouseFrame(EventType.MouseDrag);
            MouseFrame(EventType.MouseUp);
            if (shift) Input.Release(KeyCode.LeftShift);
        }

        void TypeText(string text)
        {
            if (!GUI.Draws.Any(d => d.Id == GUI.s_focus && d.Kind.StartsWith("TextField")))
            {
                var field = GUI.Draws.FirstOrDefault(d => d.Kind.StartsWith("TextField"));
                if (field == null) { Out("[Host] no text field to type into"); Frame(); return; }
                GUI.s_focus = field.Id;
            }
            GUI.s_typed = text;
            m_pendingEvent = new Event { type = EventType.KeyDown, keyCode = KeyCode.None };
            Frame();
        }

        void Press(string text)
        {
            var button = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
                .FirstOrDefault(b => b.GetComponentsInChildren<TMP_Text>().FirstOrDefault()?.text == text);
            if (button == null) { Out($"[Host] no button shows \"{text}\""); Frame(); return; }
            button.onClick.Invoke();
            Frame();
        }

        void SetConfig(string section, string key, string value)
        {
            var lines = File.ReadAllLines(ConfigPath).ToList();
            string current = "";
            for (int i = 0; i < lines.Count; i++)
            {
                var t = lines[i].Trim();
                if (t.StartsWith("[") && t.EndsWith("]")) current = t.Substring(1, t.Length - 2);
                else if (current == section && t.StartsWith(key + " =")) lines[i] = key + " = " + value;
            }
            File.WriteAllLines(ConfigPath, lines);
            m_plugin.Config.Reload();
            Out($"[Config] {section}.{key} = {value}");
        }

        void Screen()
        {
            Out($"[Screen] hud hover: \"{Hud.instance.m_hoverName.text.Replace("\n", " | ")}\"");
            if (InventoryGui.IsVisible())
                Out("[Screen] inventory shown" + (InventoryGui.instance.m_currentContainer != null ? " with " + L(InventoryGui.instance.m_currentContainer.m_name) : ""));
            foreach (var d in GUI.Draws)
                Out($"[Screen] {d.Kind} [{F(d.Rect.x)},{F(d.Rect.y)},{F(d.Rect.width)},{F(d.Rect.height)}] \"{d.Text.Replace("\n", " | ")}\"" + (d.Disabled ? " (disabled)" : ""));
            if (m_settings != null && m_settings.activeInHierarchy)
                foreach (var t in m_settings.GetComponentsInChildren<TMP_Text>())
                    Out($"[Screen] ui {t.transform.parent.parent.name}/{t.transform.parent.name}: \"{t.text}\"");
        }

        static bool FrameShown(GameObject slot, string name) => slot != null && slot.transform.Find(name)?.gameObject.activeSelf == true;

        void Inv()
        {
            var inv = Player.m_localPlayer.GetInventory();
            var grid = InventoryGui.instance.m_playerGrid;
            var hotbar = Hud.instance.GetComponentInChildren<HotkeyBar>();
            Out($"[Inv] {inv.GetWidth()}x{inv.GetHeight()}");
            foreach (var i in inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            {
                var element = grid.m_elements.FirstOrDefault(e => e.Position == i.m_gridPos);
                var hot = i.m_gridPos.y == 0 && i.m_gridPos.x < hotbar.m_elements.Count ? hotbar.m_elements[i.m_gridPos.x].m_go : null;
                Out($"[Inv] ({i.m_gridPos.x},{i.m_gridPos.y}) {i.m_dropPrefab?.name} \"{L(i.m_shared.m_name)}\" x{i.m_stack} q{i.m_quality}"
                    + (i.m_shared.m_useDurability ? $" durability {F(i.m_durability)}/{F(i.GetMaxDurability())}" : "")
                    + (i.m_equipped ? " equipped" : "")
                    + (i.m_customData.TryGetValue("MagicStorageValheim.Favorite", out var fav) && fav == "1" ? " favourite" : "")
                    + (FrameShown(element?.gameObject, "MagicStorage_FavouriteFrame") ? " [grid frame]" : "")
                    + (FrameShown(hot, "MagicStorage_HotbarFavouriteFrame") ? " [hotbar frame]" : ""));
            }
        }

        void Chest(Vector3 pos)
        {
            var container = At<Container>(pos);
            if (container == null) { Out("[Chest] nothing at " + V(pos)); return; }
            var inv = container.GetInventory();
            Out($"[Chest] {container.gameObject.name} \"{L(container.m_name)}\" grid {inv.GetWidth()}x{inv.GetHeight()}");
            foreach (var i in inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                Out($"[Chest] ({i.m_gridPos.x},{i.m_gridPos.y}) {i.m_dropPrefab?.name} x{i.m_stack} q{i.m_quality}"
                    + (i.m_shared.m_useDurability ? $" durability {F(i.m_durability)}/{F(i.GetMaxDurability())}" : ""));
            var mat = container.GetComponent<Renderer>()?.sharedMaterials.FirstOrDefault();
            if (mat != null) Out($"[Chest] tint {mat.color} emission {mat.GetColor("_EmissionColor")}");
            foreach (Transform child in container.transform)
            {
                if (!child.gameObject.activeSelf) continue;
                var line = child.GetComponent<LineRenderer>();
                Out($"[Chest] child {child.gameObject.name}" + (line != null ? $" line {(line.enabled ? "enabled" : "disabled")}, {line.positionCount} points, radius {F(new Vector3(line.GetPosition(0).x, 0, line.GetPosition(0).z).magnitude)}" : ""));
            }
        }
    }
}
