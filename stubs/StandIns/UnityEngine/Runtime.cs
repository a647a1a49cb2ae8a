// Stand-in for UnityEngine's runtime services: Time, Input, KeyCode, Screen, Cursor, PlayerPrefs
// and Debug. The host's frame loop advances time and feeds input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using StandIns;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Both just return time, which moves only when the host advances a frame; there is no
        /// timeScale, and Unity's realtimeSinceStartup keeps running within a frame.
        /// </summary>
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
        internal static void Advance(float dt) { time += dt; frameCount++; }
        internal static void Reset() { time = 0; frameCount = 0; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>();
        static readonly bool[] s_mouse = new bool[3], s_mouseUp = new bool[3];
        public static Vector3 mousePosition { get; internal set; }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButton(int button) => s_mouse[button];
        public static bool GetMouseButtonUp(int button) => s_mouseUp[button];

        internal static void Press(KeyCode key) { if (s_held.Add(key)) s_down.Add(key); }
        internal static void Release(KeyCode key) => s_held.Remove(key);
        internal static void MouseDown(int b) => s_mouse[b] = true;
        internal static void MouseUp(int b) { s_mouse[b] = false; s_mouseUp[b] = true; }
        internal static void EndFrame() { s_down.Clear(); Array.Clear(s_mouseUp); }
        internal static void Reset() { s_held.Clear(); EndFrame(); Array.Clear(s_mouse); mousePosition = Vector3.zero; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed values, unlike Unity, which reports the real screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; }
    }

    /// <summary>Key/value preferences kept in PlayerPrefs.txt under the host's working folder.</summary>
    public static class PlayerPrefs
    {
        internal static string FilePath;
        static Dictionary<string, string> s_values;

        static Dictionary<string, string> Values
        {
            get
            {
                if (s_values != null) return s_values;
                s_values = new Dictionary<string, string>();
                if (FilePath != null && File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0) s_values[line.Substring(0, i)] = line.Substring(i + 1);
                    }
                return s_values;
            }
        }

        internal static void Reset(string path) { FilePath = path; s_values = null; }
        public static int GetInt(string key, int defaultValue = 0)
            => Values.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);
        public static void Save()
        {
            if (FilePath == null) return;
            File.WriteAllLines(FilePath, Values.Select(kv => kv.Key + "=" + kv.Value));
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => HostOutput.Line("[Unity exception] " + e);
    }
}
