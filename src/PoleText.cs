/*
 * Builds one copy of the LookUI hint TextMesh, stripped to its text and rendering components,
 * under a new root that survives scene loads. Each Update places that root below the view and
 * writes the held pole's length and angle into it. owner records which GoPointer last showed the
 * text.
 */
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    /// <summary>
    /// A held pole's length in the prompt's size and colour: a copied TextMesh under
    /// a transform of its own, not an edit of the game's prompt.
    /// </summary>
    internal static class PoleText
    {
        /// <summary>
        /// These are offsets in world units: the text sits 0.75 ahead of the camera and 0.37 (0.25
        /// plus 0.12) below it.
        /// </summary>
        internal const float Ahead = 0.75f;
        internal const float Down = 0.25f;
        internal const float Below = 0.12f;
        internal static TextMesh Text;
        private static Transform root;
        private static GoPointer owner;
        private static bool degreeSign;

        internal static void Update(GoPointer pointer)
        {
            ShipItem pole = pointer ? pointer.GetHeldItem() as ShipItem : null;
            Camera cam = Camera.main;
            if (!pole || !WoodPoles.IsPole(pole) || !pole.sold || !cam || !pointer.lookUI
                || !GameState.playing || GameState.inCursorMenu || GameState.sleeping)
            {
                // Only the pointer that showed the text, or any pointer when none has, may hide
                // it. This stops another pointer that holds nothing from hiding the text.
                if (pointer == owner || !owner)
                {
                    owner = null;
                    if (root) root.gameObject.SetActive(false);
                }
                return;
            }
            if (!root || !Text)
            {
                // When the hint has no TextMesh, nothing is shown this frame and Make is tried
                // again on the next call.
                if (!Make(pointer.lookUI)) return;
            }
            owner = pointer;
            // Down and below the hint.
            Transform head = cam.transform;
            root.position = head.position + head.forward * Ahead - Vector3.up * (Down + Below);
            // The root's forward axis is turned toward the camera on every call.
            root.LookAt(head);
            string line = "wood pole " + WoodPoles.Format(WoodPoles.Length(pole))
                + WoodPoles.AngleText(pole, degreeSign);
            // The text is assigned only when the string has changed.
            if (Text.text != line) Text.text = line;
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);
        }

        private static readonly AccessTools.FieldRef<LookUI, TextMesh> hintText =
            AccessTools.FieldRefAccess<LookUI, TextMesh>("hintText");

        private static bool Make(LookUI look)
        {
            TextMesh source = hintText(look);
            if (!source) return false;
            // Any earlier root is destroyed first so that only one copy exists.
            if (root) Object.Destroy(root.gameObject);
            root = new GameObject("CalneNia pole length").transform;
            Object.DontDestroyOnLoad(root.gameObject);
            GameObject copy = Object.Instantiate(source.gameObject, root, false);
            // Child objects and all components except the transform, text and mesh ones are
            // removed, so no copied scripts run on the copy.
            foreach (Transform child in copy.transform)
                Object.Destroy(child.gameObject);
            foreach (Component c in copy.GetComponents<Component>())
                if (!(c is Transform) && !(c is TextMesh) && !(c is MeshRenderer) && !(c is MeshFilter))
                    Object.Destroy(c);
            copy.transform.localPosition = Vector3.zero;
            // This is the hint's rotation relative to its LookUI. It keeps that offset under the
            // camera-facing root, and the lossy scale keeps the hint's world size.
            copy.transform.localRotation = Quaternion.Inverse(look.transform.rotation) * source.transform.rotation;
            copy.transform.localScale = source.transform.lossyScale;
            Text = copy.GetComponent<TextMesh>();
            // The degree sign is used in the angle text only when the copied font has that glyph.
            degreeSign = Text && Text.font && Text.font.HasCharacter('°');
            return Text;
        }
    }
}
