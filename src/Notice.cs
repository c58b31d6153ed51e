/*
 * Shows text in the game's notification box after breaking each line into rows that fit the box.
 * The usable width is measured once from the box's meshes, converted into the text mesh's units,
 * multiplied by Fill and kept in a static field. Rows are then filled word by word from the font's
 * glyph advances.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    internal static class Notice
    {
        internal static void Show(string text)
        {
            if (NotificationUi.instance)
            {
                NotificationUi.instance.ShowNotification(Wrap(text));
            }
        }

        internal const float Fill = 0.92f;
        private static float width;

        // Only a line over the box's width is broken.
        internal static string Wrap(string text)
        {
            NotificationUi ui = NotificationUi.instance;
            TextMesh mesh = ui ? Fields.Get<TextMesh>(ui, "text") : null;
            if (!mesh || !mesh.font || string.IsNullOrEmpty(text))
            {
                return text;
            }
            // Zero means either not yet measured or the box was not found, so measuring is retried
            // on each later call until it yields a positive width.
            if (width <= 0f)
            {
                width = BoxWidth(ui, mesh) * Fill;
            }
            return width <= 0f ? text : string.Join("\n",
                text.Split('\n').Select(line => WrapLine(mesh, line)).ToArray());
        }

        private static float Measure(TextMesh mesh, string line)
        {
            // Unrequested glyphs advance by 0.
            mesh.font.RequestCharactersInTexture(line, mesh.fontSize, mesh.fontStyle);
            float sum = 0f;
            foreach (char c in line)
            {
                // Characters the font cannot supply are skipped and add nothing to the row length.
                if (mesh.font.GetCharacterInfo(c, out CharacterInfo info, mesh.fontSize, mesh.fontStyle))
                {
                    sum += info.advance * 0.1f * mesh.characterSize;
                }
            }
            return sum;
        }

        private static string WrapLine(TextMesh mesh, string line)
        {
            System.Collections.Generic.List<string> rows = new System.Collections.Generic.List<string>();
            string row = "";
            // Greedy fill: a word joins the current row unless the row is non-empty and the joined
            // text would exceed the width. A word wider than the box still gets a row of its own,
            // and runs of spaces collapse to one.
            foreach (string word in line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string fit = row.Length == 0 ? word : row + " " + word;
                if (row.Length > 0 && Measure(mesh, fit) > width)
                {
                    rows.Add(row);
                    row = word;
                }
                else
                {
                    row = fit;
                }
            }
            if (row.Length > 0)
            {
                rows.Add(row);
            }
            return string.Join("\n", rows.ToArray());
        }

        private static float BoxWidth(NotificationUi ui, TextMesh mesh)
        {
            GameObject box = Fields.Get<GameObject>(ui, "UI");
            if (!box)
            {
                return 0f;
            }
            // Each mesh's x extent is multiplied by the scales between it and the box, then
            // divided by the text's own scale to get text-local units. Example: a 2-unit mesh
            // under scale 0.5 is 1 unit wide; with a text scale of 0.1 that is 10 text units.
            float widest = 0f;
            foreach (MeshFilter f in box.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.gameObject != mesh.gameObject && f.sharedMesh)
                {
                    widest = Mathf.Max(widest, f.sharedMesh.bounds.size.x * Scale(f.transform, box.transform));
                }
            }
            float textScale = Scale(mesh.transform, box.transform);
            return textScale > 0f ? widest / textScale : 0f;
        }

        private static float Scale(Transform t, Transform root)
        {
            float scale = 1f;
            for (; t && t != root; t = t.parent)
            {
                scale *= Mathf.Abs(t.localScale.x);
            }
            return scale;
        }
    }
}
