// The stand-in host program's driver: builds the world, loads the mod the way BepInEx does, runs
// Unity-style frames and turns player input, given as command lines, into game calls. The Host
// console program and the tests both drive the game through this class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using TMPro;
using UnityEngine;

namespace StandIns
{
    public sealed partial class GameDriver : IDisposable
    {
        const float FrameTime = 1f / 60f;
        readonly string m_workDir;
        Event m_pendingEvent;
        Vector2 m_mouse = new Vector2(960, 540);
        GameObject m_settings, m_menu;
        BaseUnityPlugin m_plugin;

        public GameDriver(string workDir, TextWriter output = null)
        {
            m_workDir = Path.GetFullPath(workDir);
            Directory.CreateDirectory(m_workDir);
            HostOutput.Writer = output;
            HostOutput.Transcript.Clear();
        }

        /// <summary>Everything printed since the driver started.</summary>
        public string Transcript => HostOutput.Transcript.ToString();
        public string ConfigPath => m_plugin.Config.ConfigFilePath;

        /// <summary>Builds the world, loads every [BepInPlugin] class of the assembly and lets Jotunn announce the prefabs.</summary>
        public void Start(Assembly modAssembly)
        {
            ResetStatics();
            Paths.BepInExRootPath = Path.Combine(m_workDir, "BepInEx");
            PlayerPrefs.Reset(Path.Combine(m_workDir, "PlayerPrefs.txt"));
            World.Build();
            // Each plugin gets its own GameObject named after it and is added at once, in type
            // order, and m_plugin keeps only the last one; BepInEx's Chainloader instead sorts
            // plugins by their dependencies and puts them all on one manager object.
            foreach (var type in modAssembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                var go = new GameObject(meta.Name);
                m_plugin = (BaseUnityPlugin)go.AddComponent(type);
                Chainloader.PluginInfos[meta.GUID] = m_plugin.Info;
            }
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Frame();
        }

        static void ResetStatics()
        {
            foreach (var go in Scene.Objects.ToList()) if (!go.m_destroyed && go.transform.parent == null) UnityEngine.Object.DestroyImmediate(go);
            Scene.Objects.Clear();
            Scene.Coroutines.Clear();
            Time.Reset();
            Input.Reset();
            GUI.s_focus = GUI.s_hot = -1;
            GUI.s_typed = null;
            GUI.Draws.Clear();
            Chainloader.PluginInfos.Clear();
            PrefabManager.Reset();
            GUIManager.BlockInput(false);
            Console.s_visible = false;
            Player.m_localPlayer = null;
        }

        public void Dispose()
        {
            ResetStatics();
            HostOutput.Writer = System.Console.Out;
        }

        /// <summary>One frame: time, zones, Start, Update, coroutines, LateUpdate, the game's own UI work, then OnGUI.</summary>
        public void Frame()
        {
            Time.Advance(FrameTime);
            UpdateZones();
            Scene.StartPending();
            Scene.Broadcast("Update");
            Scene.StepCoroutines();
            Scene.Broadcast("LateUpdate");
            var player = Player.m_localPlayer;
            if (player != null)
            {
                Hud.instance.UpdateCrosshair(player, 0f);
                Hud.instance.GetComponentInChildren<HotkeyBar>().UpdateIcons(player);
                if (InventoryGui.IsVisible()) InventoryGui.instance.m_playerGrid.UpdateGui(player, InventoryGui.instance.DragItem);
            }
            // Unity sends a Layout event before every other event, Repaint included; this frame
            // sends one Layout, then the pending mouse event if there is one, then Repaint.
            OnGuiPass(new Event { type = EventType.Layout });
            if (m_pendingEvent != null) OnGuiPass(m_pendingEvent);
            m_pendingEvent = null;
            GUI.Draws.Clear();
            OnGuiPass(new Event { type = EventType.Repaint });
            Input.EndFrame();
        }

        void OnGuiPass(Event e)
        {
            e.mousePosition = m_mouse;
            e.shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            e.control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            e.alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            foreach (var b in Scene.Live().Where(b => b.m_started && Scene.Find(b.GetType(), "OnGUI") != null).ToList())
            {
                if (e.type != EventType.Used) e.mousePosition = m_mouse;
                GUI.Begin(b.GetInstanceID(), e);
                Scene.Call(b, "OnGUI");
                try { GUI.RunWindows(m_mouse); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            Event.current = null;
        }

        void UpdateZones()
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null) return;
            // Views outside the loaded zones are only deactivated and become active again when the
            // player comes near, whereas Valheim's ZNetScene destroys such objects.
            var playerZone = ZoneSystem.GetZone(player.transform.position);
            foreach (var view in ZNetScene.instance.m_instances.ToList())
            {
                if (view == null) continue;
                bool loaded = ZoneSystem.instance.IsLoaded(ZoneSystem.GetZone(view.transform.position), playerZone);
                if (view.gameObject.activeSelf != loaded) view.gameObject.SetActive(loaded);
            }
        }

        void SetMouse(Vector2 guiPoint)
        {
            m_mouse = guiPoint;
            Input.mousePosition = new Vector3(guiPoint.x, UnityEngine.Screen.height - guiPoint.y, 0);
        }

        void MouseFrame(EventType type)
        {
            if (type == EventType.MouseDown) Input.MouseDown(0);
            if (type == EventType.MouseUp) Input.MouseUp(0);
            m_pendingEvent = new Event { type = type, button = 0 };
            Frame();
        }

        static void Out(string text) => HostOutput.Line(text);
        static string L(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;
        static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        static string V(Vector3 v) => $"({F(v.x)}, {F(v.y)}, {F(v.z)})";
        static float P(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        static int I(string s) => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);

        /// <summary>Runs every command line of the script (# starts a comment).</summary>
        public void RunScript(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null) Run(line);
        }

        /// <summary>Runs one or more command lines; each command runs at least one frame.</summary>
        public void Run(string lines)
        {
            foreach (var raw in lines.Split('\n'))
            {
                string line = raw.Trim();
                int hash = line.IndexOf('#');
                if (hash >= 0 && !line.StartsWith("click") && !line.StartsWith("hover") && !line.StartsWith("drag") && !line.StartsWith("type") && !line.StartsWith("press"))
                    line = line.Substring(0, hash).Trim();
                if (line.Length == 0) continue;
                Out("> " + line);
                try { Execute(line); }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    Out("[Host] bad command: " + e.Message);
                }
            }
        }
    }
}
