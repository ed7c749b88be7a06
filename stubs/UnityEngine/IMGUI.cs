// Stand-in for the engine's immediate-mode GUI: nothing is drawn. GUI.Window calls its function; a button (or a
// toolbar / selection-grid entry, or a toggle) returns true in the pass after the host clicked its label; a text
// field returns the value the host set for the label shown before it ("label", or "label#2" for the second
// field after that label) and takes the keyboard focus, which a click takes away again; every other control
// returns its input.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption { }

    public sealed class GUIStyle
    {
        public string name;
        public static GUIStyle none { get; } = new GUIStyle();
        public static implicit operator GUIStyle(string str) => new GUIStyle { name = str };
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static string s_pendingClick, s_activeClick;
        private static readonly Dictionary<string, string> s_pendingSet = new Dictionary<string, string>();
        private static Dictionary<string, string> s_activeSet = new Dictionary<string, string>();
        private static readonly HashSet<string> s_shown = new HashSet<string>();
        internal static string s_lastLabel = "";
        internal static int s_fieldIndex;

        /// <summary>Stand-in only: the labels that the last pass showed (buttons, labels, toolbar entries).</summary>
        public static IReadOnlyCollection<string> LastPassLabels { get; private set; } = new HashSet<string>();
        /// <summary>Stand-in only: whether the last pass used the click that the host made.</summary>
        public static bool LastClickUsed { get; private set; }
        public static bool LastSetUsed { get; private set; }

        /// <summary>Stand-in only: the host clicks a control by its label; it counts in the next pass.</summary>
        public static void Click(string label) => s_pendingClick = label;
        /// <summary>Stand-in only: the host types into the text field that follows a label.</summary>
        public static void Set(string label, string value) => s_pendingSet[label] = value;

        internal static void BeginPass()
        {
            s_activeClick = s_pendingClick;
            s_pendingClick = null;
            s_activeSet = new Dictionary<string, string>(s_pendingSet);
            s_pendingSet.Clear();
            s_shown.Clear();
            LastClickUsed = LastSetUsed = false;
        }

        internal static void EndPass()
        {
            LastPassLabels = new HashSet<string>(s_shown);
            if (s_activeClick == null) LastClickUsed = true;
            if (s_activeSet.Count == 0) LastSetUsed = true;
        }

        internal static void Shown(string label) { if (label != null) s_shown.Add(label); }

        internal static bool Clicked(string label)
        {
            if (label != null) s_shown.Add(label);
            if (s_activeClick == null || label != s_activeClick) return false;
            s_activeClick = null;
            LastClickUsed = true;
            GUIUtility.keyboardControl = 0;
            return true;
        }

        internal static bool TakeSet(string key, out string value)
        {
            if (!s_activeSet.TryGetValue(key, out value)) return false;
            s_activeSet.Remove(key);
            if (s_activeSet.Count == 0) LastSetUsed = true;
            return true;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            s_shown.Add(text);
            func(id);
            return clientRect;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, text);

        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Shown(text);
            GUI.s_lastLabel = text;
            GUI.s_fieldIndex = 0;
        }

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(text);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Clicked(text) ? !value : value;

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            for (int i = 0; i < texts.Length; i++) if (GUI.Clicked(texts[i])) selected = i;
            return selected;
        }

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
            => Toolbar(selected, texts, options);

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            GUI.s_fieldIndex++;
            string key = GUI.s_fieldIndex == 1 ? GUI.s_lastLabel : GUI.s_lastLabel + "#" + GUI.s_fieldIndex;
            if (!GUI.TakeSet(key, out var value)) return text;
            GUIUtility.keyboardControl = GUI.s_fieldIndex;
            return value;
        }

        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUIUtility
    {
        /// <summary>The id of the control with the keyboard focus, 0 when none has it.</summary>
        public static int keyboardControl { get; set; }
    }
}
