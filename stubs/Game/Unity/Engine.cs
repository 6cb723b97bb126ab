// Stand-in for UnityEngine's clock, screen, keyboard and immediate-mode GUI. The engine stand-in
// (GameStandIn.Engine) moves time on and feeds keys; the GUI keeps what the last frame drew, so
// that `screen` can print it and `click` can press a button on the next frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode
    {
        None = 0, Escape = 27, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        E = 101, RightShift = 303, LeftShift = 304,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new(), Held = new();
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetKey(KeyCode k) => Held.Contains(k);
    }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }

    public static class GUI
    {
        internal sealed class Item { public Rect R; public string Text; public bool Button, Enabled; public float Alpha; }
        internal static List<Item> Frame = new(), Last = new();
        /// <summary>The label of the button to press on the next frame.</summary>
        internal static string Click;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        public static void Label(Rect r, string text)
        {
            Frame.Add(new Item { R = r, Text = text, Alpha = color.a });
        }

        public static bool Button(Rect r, string text)
        {
            Frame.Add(new Item { R = r, Text = text, Button = true, Enabled = enabled, Alpha = color.a });
            if (!enabled || Click == null || !string.Equals(Click, Words(text), System.StringComparison.OrdinalIgnoreCase)) return false;
            Click = null;
            return true;
        }

        /// <summary>The label as typed: words with single spaces.</summary>
        internal static string Words(string s) => string.Join(" ", (s ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
    }
}
