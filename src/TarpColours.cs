/*
 * Handles the colour choice and the knot prompts. TarpColours.Step moves a tarp one colour on
 * through Rules.NextTarpColour, re-fades the cloth with it, and writes the chosen name back to the
 * setting. Draw shows the setting as a drop-down list through ConfigList, with a hex field when
 * the custom choice is picked. TarpKnotHint's postfix picks the prompt text and icons according to
 * what the player is holding. TarpRainPartsPatch passes boat part refreshes on to TarpRain.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
using static CalneNia.Rules;

namespace CalneNia {
    internal static class TarpColours {
        // whether the colour list is open
        private static bool open;
        // Pointing at one: step it one colour on, and write the choice to the setting.
        internal static void Step(Tarp tarp) {
            if (!tarp || Settings.TarpColour == null || Settings.TarpColourCode == null) return;
            // NextTarpColour returns the tarp's new colour and, through next, the setting's name
            // for it. The colour may be a "#" code, which is then added to the log line.
            tarp.colour = NextTarpColour(tarp.colour, Settings.TarpColour.Value, Settings.TarpColourCode.Value,
                                         out string next);
            // Fading at the current health reapplies the look with the new colour.
            TarpCloth.Fade(tarp, tarp.Health);
            // write the name only when it changes
            if (Settings.TarpColour.Value != next) Settings.TarpColour.Value = next;
            Plugin.Log?.LogInfo("Canvas tarp recoloured: " + next
                                + (tarp.colour.StartsWith("#", StringComparison.Ordinal) ? " " + tarp.colour : "") + ".");
        }
        // A setting written in an older form, so it shows as chosen
        internal static void ReadOld() {
            // TarpChoice maps the stored value onto a listed choice; it is written back only if it
            // differs.
            string old = Settings.TarpColour.Value, now = TarpChoice(old);
            if (now != old) Settings.TarpColour.Value = now;
        }
        internal static void Draw(ConfigEntryBase entry) {
            // The normalised choice is passed as was, so the top button shows the listed name and
            // the hex field appears when that name is the custom one.
            ConfigList.Draw(Settings.TarpColour, TarpColourChoices, TarpChoice(Settings.TarpColour.Value), ref open, Settings.TarpColourCode, "Custom Color");
        }
    }

    internal static class ConfigList {
        internal static void Draw(ConfigEntry<string> entry, string[] choices, string was, ref bool open,
                                  ConfigEntry<string> code, string custom) { // a #RRGGBB field, present when the custom choice is picked
            GUILayout.BeginVertical();
            // The top button toggles the list; picking an entry closes it.
            if (GUILayout.Button(was, GUILayout.ExpandWidth(true))) open = !open;
            if (open) foreach (string b in choices)
                if (GUILayout.Button(b, GUILayout.ExpandWidth(true))) {
                    open = false;
                    if (b != was) entry.Value = b;
                }
            if (code != null && was == custom) {
                // The field takes at most seven characters, enough for a # and six hex digits.
                string typed = GUILayout.TextField(code.Value ?? "", 7, GUILayout.ExpandWidth(true));
                if (typed != code.Value) code.Value = typed;
            }
            GUILayout.EndVertical();
        }
    }

    // The controls prompt while a tarp's knot is looked at.
    internal static class TarpKnotHint {
        internal const string Change = "untie tarp\nchange color";
        internal const string Repair = "untie tarp\nrepair canvas"; // looked at while holding the pack
        internal const string NailedRepair = "\nrepair canvas"; // a nailed cover cannot be taken off, only mended
        /// <summary>
        /// Bound once to the LookUI methods that show the left and right button icons.
        /// </summary>
        private static readonly Action<LookUI> showL = AccessTools.MethodDelegate<Action<LookUI>>(AccessTools.Method(typeof(LookUI), "ShowLicon"));
        private static readonly Action<LookUI> showR = AccessTools.MethodDelegate<Action<LookUI>>(AccessTools.Method(typeof(LookUI), "ShowRicon"));
        internal static void Postfix(LookUI __instance, GoPointerButton button, TextMesh ___controlsText) {
            if (!(button is TarpKnot knot) || !global::Settings.controlsTextEnabled || !___controlsText) return;
            GoPointer pointer = knot.By;
            // while a hammer is held, the prompt is for nailing
            PickupableItem held = pointer ? pointer.GetHeldItem() : null;
            if (held is ShipItemHammer hammer) {
                // An unsold hammer leaves the prompt as it is.
                if (!hammer.sold) return;
                showR.Invoke(__instance);
                ___controlsText.text = knot.Nailed ? KnotNails.Unlock : KnotNails.Lock;
                return;
            }
            // free-handed, or holding the pack; a nailed cover can only be mended
            bool pack = pointer ? Tarps.HoldsPack(pointer) : Tarps.HoldingPack;
            // Holding anything other than the pack, the prompt is left as it is.
            if (held && !pack) return;
            if (knot.Nailed) {
                if (!pack) return;
                showR.Invoke(__instance);
                ___controlsText.text = NailedRepair;
                return;
            }
            showL.Invoke(__instance);
            showR.Invoke(__instance);
            // Both buttons apply: the left unties, and the right repairs with the pack or changes
            // the colour without it.
            ___controlsText.text = pack ? Repair : Change;
        }
    }

    [HarmonyPatch(typeof(BoatCustomParts), "RefreshParts")]
    internal static class TarpRainPartsPatch {
        // the boat's parts were refreshed; the rain handling is told
        static void Postfix(BoatCustomParts __instance) { TarpRain.PartsRefreshed(__instance.GetComponent<BoatDamage>()); }
    }
}
