// Stand-in for the Unity engine (UnityEngine.dll), written from the plug-in's calls only:
// immediate-mode GUI layout calls as plain values. Nothing is drawn.
//
// Host-facing presets, each used up by the first call that takes it (one user action):
//   GUILayout.Clicked        texts of controls clicked: Button returns true, Toggle flips its value.
//   GUILayout.ToolbarPick    a Toolbar returns it (when >= 0 and within the texts), else its selection.
//   GUILayout.SliderValue    a HorizontalSlider returns it clamped to its range, else its value.
//   GUILayout.Typed          a TextField returns it cut to the maximum length, else its text.
// GUILayout.Drawn lists the texts of the controls drawn (labels included), in order.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly object value;
        internal GUILayoutOption(string kind, object value) { this.kind = kind; this.value = value; }
    }

    public partial class GUIStyle
    {
        public string name { get; set; } = "";
        public static implicit operator GUIStyle(string str) => new GUIStyle { name = str };
    }

    public static partial class GUILayout
    {
        public static readonly HashSet<string> Clicked = new HashSet<string>();
        public static int ToolbarPick = -1;
        public static float? SliderValue;
        public static string Typed;
        public static readonly List<string> Drawn = new List<string>();
        static int depth;

        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);

        public static void BeginHorizontal(params GUILayoutOption[] options) => depth++;
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => depth++;
        public static void EndVertical() => End();
        static void End()
        {
            if (depth == 0) throw new System.ArgumentException("You are popping more GUIClips than you are pushing. Make sure they are balanced.");
            depth--;
        }

        public static void Label(string text, params GUILayoutOption[] options) => Drawn.Add(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Drawn.Add(text);
            return Clicked.Remove(text);
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Drawn.Add(text);
            return Clicked.Remove(text) ? !value : value;
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            Drawn.AddRange(texts);
            int pick = ToolbarPick;
            if (pick < 0 || pick >= texts.Length) return selected;
            ToolbarPick = -1;
            return pick;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            if (!SliderValue.HasValue) return value;
            float v = SliderValue.Value;
            SliderValue = null;
            return leftValue <= rightValue ? Mathf.Clamp(v, leftValue, rightValue) : Mathf.Clamp(v, rightValue, leftValue);
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            if (Typed == null) return text;
            string t = Typed;
            Typed = null;
            return maxLength >= 0 && t.Length > maxLength ? t.Substring(0, maxLength) : t;
        }

        internal static void Reset()
        {
            Clicked.Clear();
            ToolbarPick = -1;
            SliderValue = null;
            Typed = null;
            Drawn.Clear();
            depth = 0;
        }
    }
}
