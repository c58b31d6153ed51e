/*
 * Binds every option of the mod to BepInEx config entries and exposes them through read-only
 * properties that fall back to fixed defaults while entries are still null, before Bind has run.
 * Three options use custom Configuration Manager drawers that write entry values directly from
 * button and slider input. After binding, change events push new values to each active
 * CargoCondition, to Lanterns and to TarpCloth, so the game reacts without a reload.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CalneNia
{
    internal static class Settings
    {
        internal static ConfigEntry<bool> WaterDamage;
        internal static ConfigEntry<bool> WaterDamageHint;
        internal static ConfigEntry<bool> CoverHint;
        internal static ConfigEntry<bool> TarpWear;
        internal static ConfigEntry<bool> CargoDamageHint;
        internal static ConfigEntry<bool> FragileCargo;
        internal static ConfigEntry<string> TarpColour;
        internal static ConfigEntry<string> TarpColourCode;
        internal static ConfigEntry<KeyboardShortcut> BraceKey;
        internal static ConfigEntry<KeyboardShortcut> PoleLongerKey;
        internal static ConfigEntry<KeyboardShortcut> PoleShorterKey;
        internal static ConfigEntry<KeyboardShortcut> PoleThickerKey;
        internal static ConfigEntry<KeyboardShortcut> PoleThinnerKey;
        internal static ConfigEntry<KeyboardShortcut> PlankLongerKey;
        internal static ConfigEntry<KeyboardShortcut> PlankShorterKey;
        internal static ConfigEntry<KeyboardShortcut> PlankWiderKey;
        internal static ConfigEntry<KeyboardShortcut> PlankNarrowerKey;
        internal static ConfigEntry<KeyboardShortcut> PlankThickerKey;
        internal static ConfigEntry<KeyboardShortcut> PlankThinnerKey;
        internal static ConfigEntry<bool> ShowRodWeight;
        internal static ConfigEntry<int> HammerTime;
        internal enum PlankCount { FeeEquivalent, FixedHalfPercent }
        internal static ConfigEntry<PlankCount> PlanksNeeded;
        internal static ConfigEntry<float> PlankRepairPercent;
        /// <summary>
        /// These fallbacks apply only before Bind; the hammering fallback of 20 matches the bound
        /// default.
        /// </summary>
        internal static bool RodWeightShown => ShowRodWeight?.Value ?? false;
        internal static float HammerSeconds => HammerTime?.Value ?? 20f;
        /// <summary>
        /// True only for FixedHalfPercent; a null entry counts as fee equivalent.
        /// </summary>
        internal static bool FixedPlanks => PlanksNeeded != null && PlanksNeeded.Value == PlankCount.FixedHalfPercent;
        internal static double FixedRepairPercent
        {
            get
            {
                // Before Bind the raw value is null and 0.5 is used, which is the entry's own
                // default; either way the value goes through Rules.PlankRepairPercent.
                float? value = PlankRepairPercent?.Value;
                return Rules.PlankRepairPercent(value.HasValue ? value.GetValueOrDefault() : 0.5f);
            }
        }
        internal enum WaterSpeed { Quarter, Half, ThreeQuarters, Normal }
        internal enum DryingSpeedChoice { AsWaterDamage, Normal, OneAndHalf, Double, TwoAndHalf, Triple }
        internal static ConfigEntry<WaterSpeed> WaterDamageSpeedOption;
        internal static ConfigEntry<DryingSpeedChoice> DryingSpeedOption;
        /// <summary>
        /// A WaterSpeedNames index equals the WaterSpeed value, so a toolbar index casts straight
        /// to the enum. DryingSpeedNames has no entry for AsWaterDamage, so its index is the enum
        /// value minus one.
        /// </summary>
        private static readonly string[] WaterSpeedNames = { "0.25x", "0.5x", "0.75x", "1x" };
        private static readonly string[] DryingSpeedNames = { "1x", "1.5x", "2x", "2.5x", "3x" };

        /// <summary>
        /// Draws Planks needed as two toggle buttons plus a slider for the per-plank percentage,
        /// which is why the percent entry is hidden from the list. Slider input wins within one
        /// frame: moving it stores the new percent and also switches to Fixed.
        /// </summary>
        private static void PlankCountButtons(ConfigEntryBase entry)
        {
            bool fixedPlanks = FixedPlanks;
            float percent = (float)FixedRepairPercent;

            GUILayout.BeginVertical();
            // The fee button shows as on whenever Fixed is off, so the two buttons act as a pair.
            bool fee = GUILayout.Toggle(!fixedPlanks, "Fixing fee equivalent",
                GUI.skin.button, GUILayout.ExpandWidth(true));
            GUILayout.BeginHorizontal();
            // The label shows the current percent through Rules.PercentText, so it follows the
            // slider.
            bool chosen = GUILayout.Toggle(fixedPlanks, "Fixed " + Rules.PercentText(percent) + "% per plank",
                GUI.skin.button, GUILayout.Width(160f));
            // The slider range of 0.5 to 10 matches the percent entry's AcceptableValueRange. The
            // result passes through Rules.PlankRepairPercent just as percent did, so both sides of
            // the comparison below follow the same rule.
            float newPercent = (float)Rules.PlankRepairPercent(GUILayout.HorizontalSlider(
                percent, 0.5f, 10f, GUILayout.ExpandWidth(true)));
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            // Buttons write only when they change the mode; clicking the button that is already on
            // leaves both entries untouched.
            if (newPercent != percent)
            {
                PlankRepairPercent.Value = newPercent;
                PlanksNeeded.Value = PlankCount.FixedHalfPercent;
            }
            else if (chosen && !fixedPlanks)
            {
                PlanksNeeded.Value = PlankCount.FixedHalfPercent;
            }
            else if (fee && fixedPlanks)
            {
                PlanksNeeded.Value = PlankCount.FeeEquivalent;
            }
        }

        /// <summary>
        /// Index 3 is Normal, used before Bind.
        /// </summary>
        internal static double WaterDamageSpeed
            => Rules.WaterDamageSpeed(WaterDamageSpeedOption != null ? (int)WaterDamageSpeedOption.Value : 3);
        /// <summary>
        /// Index 0 is AsWaterDamage, used before Bind; the current water damage speed is always
        /// passed as the second argument.
        /// </summary>
        internal static double DryingSpeed
            => Rules.DryingSpeed(DryingSpeedOption != null ? (int)DryingSpeedOption.Value : 0, WaterDamageSpeed);

        private static void WaterSpeedButtons(ConfigEntryBase entry)
        {
            int current = (int)WaterDamageSpeedOption.Value;
            // Toolbar returns the clicked index, or the current one when nothing is clicked, so a
            // write happens only on a real change.
            int picked = GUILayout.Toolbar(current, WaterSpeedNames, GUILayout.ExpandWidth(true));
            if (picked != current)
            {
                WaterDamageSpeedOption.Value = (WaterSpeed)picked;
            }
        }

        private static void DryingSpeedButtons(ConfigEntryBase entry)
        {
            int current = (int)DryingSpeedOption.Value;
            GUILayout.BeginVertical();
            bool match = GUILayout.Toggle(current == 0, "As water damage speed",
                GUI.skin.button, GUILayout.ExpandWidth(true));
            // AsWaterDamage selects no toolbar button (index -1); otherwise button i stands for
            // enum value i + 1. Example: clicking 2x gives index 2, which is stored as Double.
            int picked = GUILayout.Toolbar(current == 0 ? -1 : current - 1, DryingSpeedNames,
                GUILayout.ExpandWidth(true));
            GUILayout.EndVertical();
            // The match button is checked first, so it wins if both are clicked in one frame;
            // clicking it while it is already selected changes nothing.
            if (match && current != 0)
            {
                DryingSpeedOption.Value = DryingSpeedChoice.AsWaterDamage;
            }
            else if (picked >= 0 && picked != current - 1)
            {
                DryingSpeedOption.Value = (DryingSpeedChoice)(picked + 1);
            }
        }

        /// <summary>
        /// Each fallback matches its bound default and applies only until Bind has run.
        /// </summary>
        internal static bool WaterEnabled => WaterDamage?.Value ?? false;
        internal static bool FragileEnabled => FragileCargo?.Value ?? false;
        internal static bool WaterHintEnabled => WaterDamageHint?.Value ?? true;
        internal static bool CoverHintEnabled => CoverHint?.Value ?? false;
        internal static bool CargoDamageHintEnabled => CargoDamageHint?.Value ?? true;
        internal static bool TarpWearing => TarpWear?.Value ?? false;
        internal static ConfigEntry<int> LanternCoverOption;
        internal static bool WetOutlineEnabled => WetOutlineOption?.Value ?? true;
        internal static ConfigEntry<bool> WetOutlineOption;
        internal static ConfigEntry<bool> DryingOutlineOption;
        internal static bool DryingOutlineEnabled => DryingOutlineOption?.Value ?? true;
        internal static int LanternCover => LanternCoverOption?.Value ?? 70;

        internal static void Bind(ConfigFile config)
        {
            WaterDamage = config.Bind("Cargo", "Enable water damage", false,
                "Cargo gets wet and loses value. Off: damage pauses, cargo at full value.");
            WaterDamageHint = config.Bind("Cargo", "Show water damage percentage", true,
                "Show cargo's water condition (100% to 0%) in its hint.");
            WaterDamageSpeedOption = config.Bind("Cargo", "Water damage speed", WaterSpeed.Normal,
                new ConfigDescription("How fast cargo takes water damage.", null,
                    new ConfigurationManagerAttributes { CustomDrawer = WaterSpeedButtons }));
            DryingSpeedOption = config.Bind("Cargo", "Drying speed", DryingSpeedChoice.AsWaterDamage,
                new ConfigDescription("How fast wet cargo dries.", null,
                    new ConfigurationManagerAttributes { CustomDrawer = DryingSpeedButtons }));

            // BepInEx clamps values outside 20 to 90 through AcceptableValueRange.
            LanternCoverOption = config.Bind("Cargo", "Lantern drying as % covered", 70,
                new ConfigDescription("Near a lit lantern, cargo dries as if this % covered. Big lantern: 20% less.",
                    new AcceptableValueRange<int>(20, 90)));
            LanternCoverOption.SettingChanged += (s, e) => Lanterns.Changed();
            // Binds a single-key shortcut with a display name and an Order that sets its position
            // within its section.
            ConfigEntry<KeyboardShortcut> Key(string section, string key, KeyCode code, string shown, int order, string tip) =>
                config.Bind(section, key, new KeyboardShortcut(code),
                    new ConfigDescription(tip, null, new ConfigurationManagerAttributes { DispName = shown, Order = order }));
            CoverHint = config.Bind("Cargo", "Show cover percentage", false,
                "Show how much of the cargo's top is covered, in its hint.");
            WetOutlineOption = config.Bind("Cargo", "Deep blue outline on wet cargo", true,
                "Outline cargo deep blue while it is getting wet.");
            DryingOutlineOption = config.Bind("Cargo", "Yellow outline for drying cargo", true,
                "Outline cargo yellow while it is drying.");
            FragileCargo = config.Bind("Cargo", "Enable fragile cargo", false,
                "Hull impacts damage fragile cargo. Off: damage pauses.");
            CargoDamageHint = config.Bind("Cargo", "Show cargo damage percentage", true,
                "Show fragile cargo's damage (0% to 100%) in its hint.");
            // Pole and plank shortcuts share the keys Q, E, O and L and repeat key names; each
            // section is stored separately.
            BraceKey = Key("Wood pole", "Brace key", KeyCode.H, "Brace key", 6,
                "Brace a held pole; with the pick-up key it pushes boats, docks or the sea bed.");
            PoleLongerKey = Key("Wood pole", "Longer key", KeyCode.Q, "Increase length", 5,
                "Lengthen a held or attached (not nailed) pole by 0.1 m. With the mouse wheel: lean it.");
            PoleShorterKey = Key("Wood pole", "Shorter key", KeyCode.E, "Decrease length", 4,
                "Shorten a held or attached (not nailed) pole by 0.1 m.");
            PoleThickerKey = Key("Wood pole", "Thicker key", KeyCode.O, "Increase thickness", 3,
                "Thicken a held or attached (not nailed) pole.");
            PoleThinnerKey = Key("Wood pole", "Thinner key", KeyCode.L, "Decrease thickness", 2,
                "Thin a held or attached (not nailed) pole.");
            PlankLongerKey = Key("Wood plank", "Longer key", KeyCode.Q, "Increase length", 6,
                "Lengthen a plank being placed or attached (not nailed) by 0.1 m.");
            PlankShorterKey = Key("Wood plank", "Shorter key", KeyCode.E, "Decrease length", 5,
                "Shorten a plank being placed or attached (not nailed) by 0.1 m.");
            PlankWiderKey = Key("Wood plank", "Wider key", KeyCode.O, "Increase width", 4,
                "Widen a plank being placed or attached (not nailed) by 0.05 m.");
            PlankNarrowerKey = Key("Wood plank", "Narrower key", KeyCode.L, "Decrease width", 3,
                "Narrow a plank being placed or attached (not nailed) by 0.05 m.");
            PlankThickerKey = Key("Wood plank", "Thicker key", KeyCode.I, "Increase thickness", 2,
                "Thicken a plank being placed or attached (not nailed) by 0.05 m.");
            PlankThinnerKey = Key("Wood plank", "Thinner key", KeyCode.K, "Decrease thickness", 1,
                "Thin a plank being placed or attached (not nailed) by 0.05 m.");

            ShowRodWeight = config.Bind("Wood pole", "Show pole and plank weight", false,
                "Show a held pole's or plank's weight.");
            HammerTime = config.Bind("Wood plank", "Hammering time", 20,
                new ConfigDescription("Seconds to hammer in one plank. Halved on a caulked hull.", new AcceptableValueRange<int>(0, 20)));
            PlanksNeeded = config.Bind("Wood plank", "Planks needed", PlankCount.FeeEquivalent,
                new ConfigDescription("Planks per 1% of hull: as the shipyard's fee, or a fixed % per plank.", null,
                    new ConfigurationManagerAttributes { CustomDrawer = PlankCountButtons }));
            // Hidden from the list (Browsable false); the slider in the Planks needed drawer sets
            // it instead.
            PlankRepairPercent = config.Bind("Wood plank", "Hull repaired per plank", 0.5f,
                new ConfigDescription("Hull % one plank repairs on Fixed.",
                    new AcceptableValueRange<float>(0.5f, 10f), new ConfigurationManagerAttributes { Browsable = false }));

            TarpWear = config.Bind("Canvas", "Tarp wearing", false,
                "Tied tarps lose 10 health a day and tear at 0. Off: wear pauses.");
            // Turning water damage on or off refreshes the settings of every active
            // CargoCondition. The hint options only refresh hints, and fragile cargo refreshes
            // both hints and appearance.
            WaterDamage.SettingChanged += (s, e) =>
            {
                foreach (CargoCondition c in CargoCondition.Active)
                {
                    c.RefreshSettings();
                }
            };
            WaterDamageHint.SettingChanged += (s, e) =>
            {
                foreach (CargoCondition c in CargoCondition.Active)
                {
                    c.RefreshHint();
                }
            };
            CoverHint.SettingChanged += (s, e) =>
            {
                foreach (CargoCondition c in CargoCondition.Active)
                {
                    c.RefreshHint();
                }
            };
            CargoDamageHint.SettingChanged += (s, e) =>
            {
                foreach (CargoCondition c in CargoCondition.Active)
                {
                    c.RefreshHint();
                }
            };
            FragileCargo.SettingChanged += (s, e) =>
            {
                foreach (CargoCondition c in CargoCondition.Active)
                {
                    c.RefreshHint();
                    c.RefreshAppearance();
                }
            };
            // tarpWearWas holds the value seen before this change; TarpCloth.Rebase receives it,
            // and its result is stored for the next change.
            TarpWear.SettingChanged += (s, e) => { tarpWearWas = TarpCloth.Rebase(tarpWearWas); };
            // Seeded with the loaded value right after binding, so the first change event does not
            // see the field's initial false.
            tarpWearWas = TarpWear.Value;
            // The tarp colour entry is drawn by TarpColours.Draw; the custom colour code entry is
            // hidden and has no drawer of its own.
            TarpColour = config.Bind("Canvas", "Tarp colour", "Default gray",
                new ConfigDescription("Color new tarps are tied in. R on a tarp's knot gives it this color, then the next.",
                    null, new ConfigurationManagerAttributes
                    {
                        DispName = "Tarp color",
                        CustomDrawer = TarpColours.Draw
                    }));
            TarpColourCode = config.Bind("Canvas", "Tarp colour code", "#FFFFFF",
                new ConfigDescription("Custom Color as #RRGGBB.", null, new ConfigurationManagerAttributes
                {
                    DispName = "Tarp color code",
                    Browsable = false
                }));
            // Runs last, after both tarp colour entries exist.
            TarpColours.ReadOld();
        }
        private static bool tarpWearWas = false;
    }

    /// <summary>
    /// Configuration Manager reads these fields by name from objects passed as tags in a
    /// ConfigDescription; a null field keeps its own default.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public System.Action<BepInEx.Configuration.ConfigEntryBase> CustomDrawer;
        public bool? HideDefaultButton;
        public bool? Browsable;
        public string DispName;
        public int? Order;
    }
}
