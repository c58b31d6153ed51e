/*
 * Declares every player option as a BepInEx config entry. Null-safe properties give fallback
 * values, so code that reads a setting before Bind runs still gets one. Bind creates the entries
 * in the Cargo, Wood pole, Wood plank, Wood pallet and Canvas sections and attaches custom button
 * drawers for the configuration manager. It also wires SettingChanged handlers that push changes
 * to active cargo, lanterns, wood weights and tarps. The drawers map toolbar and toggle clicks
 * onto enum values, and ConfigurationManagerAttributes carries drawer, visibility, name and order
 * hints.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace CalneNia
{
    internal static class Settings
    {
        internal static ConfigEntry<bool> WaterDamage, WaterDamageHint, CoverHint, TarpWear, CargoDamageHint, FragileCargo;
        internal static ConfigEntry<string> TarpColour, TarpColourCode;
        internal static ConfigEntry<string> PlankTexture, PlankColour, PlankColourCode, PoleTexture, PoleColour, PoleColourCode;
        internal static ConfigEntry<KeyboardShortcut> BraceKey, PuntKey, SnapKey;
        internal static ConfigEntry<KeyboardShortcut> PoleLongerKey, PoleShorterKey, PoleThickerKey, PoleThinnerKey;
        internal static ConfigEntry<KeyboardShortcut> PlankLongerKey, PlankShorterKey, PlankWiderKey, PlankNarrowerKey, PlankThickerKey, PlankThinnerKey;
        internal static ConfigEntry<bool> ShowRodWeight;
        internal static ConfigEntry<float> PlankWeight, PoleWeight;
        internal static ConfigEntry<bool> PalletNailToSnap, CargoNailToMove, JoinSideBySide;
        internal static ConfigEntry<int> HammerTime;
        internal static ConfigEntry<PlankCount> PlanksNeeded;
        internal static ConfigEntry<float> PlankRepairPercent;
        internal static ConfigEntry<WaterSpeed> WaterDamageSpeedOption;
        internal static ConfigEntry<DryingSpeedChoice> DryingSpeedOption;
        internal static ConfigEntry<int> LanternCoverOption;
        internal static ConfigEntry<bool> WetOutlineOption, DryingOutlineOption;
        /// <summary>
        /// Each fallback after ?? matches the default given in Bind, so results are the same before
        /// and after binding.
        /// </summary>
        internal static bool RodWeightShown { get { return ShowRodWeight?.Value ?? false; } }
        internal static float HammerSeconds { get { return HammerTime?.Value ?? 20; } }
        internal static bool FixedPlanks { get { return PlanksNeeded != null && PlanksNeeded.Value == PlankCount.FixedHalfPercent; } }
        /// <summary>
        /// The fallback 0.5 goes through Rules.PlankRepairPercent just as a stored value does.
        /// </summary>
        internal static double FixedRepairPercent { get { return Rules.PlankRepairPercent(PlankRepairPercent?.Value ?? 0.5); } }
        /// <summary>
        /// FixedHalfPercent selects fixed mode; the percent per plank comes from
        /// PlankRepairPercent, not from the enum name.
        /// </summary>
        internal enum PlankCount { FeeEquivalent, FixedHalfPercent }

        /// <summary>
        /// Draws the fee and fixed buttons as a pair of radio choices, with a slider from 0.5 to 10
        /// beside the fixed button.
        /// </summary>
        private static void PlankCountButtons(ConfigEntryBase entry)
        {
            bool fixedPlanks = FixedPlanks;
            float percent = (float)FixedRepairPercent;
            GUILayout.BeginVertical();
            bool fee = GUILayout.Toggle(!fixedPlanks, "Fixing fee equivalent", "Button", GUILayout.ExpandWidth(true));
            GUILayout.BeginHorizontal();
            bool fixedChoice = GUILayout.Toggle(fixedPlanks, "Fixed " + Rules.PercentText(percent) + "% per plank", "Button", GUILayout.Width(160f));
            // The slider value goes through Rules.PlankRepairPercent before the comparison below,
            // so only a change that survives that step counts.
            float newPercent = (float)Rules.PlankRepairPercent(GUILayout.HorizontalSlider(percent, 0.5f, 10f, GUILayout.ExpandWidth(true)));
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            // Moving the slider stores the percent and also switches to fixed mode. Otherwise only
            // a click on the unselected button changes mode. Clicking the selected button turns
            // its toggle off, and no branch acts on that, so one mode always stays selected.
            if (newPercent != percent) { PlankRepairPercent.Value = newPercent; PlanksNeeded.Value = PlankCount.FixedHalfPercent; }
            else if (fixedChoice && !fixedPlanks) PlanksNeeded.Value = PlankCount.FixedHalfPercent;
            else if (fee && fixedPlanks) PlanksNeeded.Value = PlankCount.FeeEquivalent;
        }
        /// <summary>
        /// The order must match WaterSpeedNames, because the enum's int is both the toolbar index
        /// and the value passed to Rules.WaterDamageSpeed.
        /// </summary>
        internal enum WaterSpeed { Quarter, Half, ThreeQuarters, Normal }
        /// <summary>
        /// AsWaterDamage is 0, and the rest sit one above their DryingSpeedNames index: Normal (1)
        /// is "1x" at index 0, Triple (5) is "3x" at index 4.
        /// </summary>
        internal enum DryingSpeedChoice { AsWaterDamage, Normal, OneAndHalf, Double, TwoAndHalf, Triple }
        private static readonly string[] WaterSpeedNames = { "0.25x", "0.5x", "0.75x", "1x" };
        private static readonly string[] DryingSpeedNames = { "1x", "1.5x", "2x", "2.5x", "3x" };
        /// <summary>
        /// The unbound fallback 3 is Normal, the bound default.
        /// </summary>
        internal static double WaterDamageSpeed { get { return Rules.WaterDamageSpeed(WaterDamageSpeedOption != null ? (int)WaterDamageSpeedOption.Value : 3); } }
        /// <summary>
        /// The current water speed is passed as well, for the AsWaterDamage choice; the fallback 0
        /// is that choice.
        /// </summary>
        internal static double DryingSpeed { get { return Rules.DryingSpeed(DryingSpeedOption != null ? (int)DryingSpeedOption.Value : 0, WaterDamageSpeed); } }
        internal static int LanternCover { get { return LanternCoverOption?.Value ?? Rules.LanternCoverDefault; } }

        /// <summary>
        /// The option is written only when the clicked index differs from the stored one, so
        /// redrawing the GUI does not reassign the value.
        /// </summary>
        private static void WaterSpeedButtons(ConfigEntryBase entry)
        {
            int index = (int)WaterDamageSpeedOption.Value;
            int pick = GUILayout.Toolbar(index, WaterSpeedNames, GUILayout.ExpandWidth(true));
            if (pick != index) WaterDamageSpeedOption.Value = (WaterSpeed)pick;
        }
        private static void DryingSpeedButtons(ConfigEntryBase entry)
        {
            int index = (int)DryingSpeedOption.Value;
            GUILayout.BeginVertical();
            bool asLoss = GUILayout.Toggle(index == 0, "As water damage speed", "Button", GUILayout.ExpandWidth(true));
            // Passing -1 highlights no speed button while AsWaterDamage is chosen. Otherwise the
            // highlight is index minus one: Double (3) highlights "2x" at index 2.
            int pick = GUILayout.Toolbar(index == 0 ? -1 : index - 1, DryingSpeedNames, GUILayout.ExpandWidth(true));
            GUILayout.EndVertical();
            // A click on the "As water damage" button stores 0. A toolbar pick maps back by adding
            // one: "2.5x" at index 3 becomes TwoAndHalf (4). Re-clicking the already chosen option
            // changes nothing.
            if (asLoss && index != 0) DryingSpeedOption.Value = DryingSpeedChoice.AsWaterDamage;
            else if (pick >= 0 && pick != index - 1) DryingSpeedOption.Value = (DryingSpeedChoice)(pick + 1);
        }
        internal static bool WaterEnabled { get { return WaterDamage?.Value ?? false; } }
        internal static bool FragileEnabled { get { return FragileCargo?.Value ?? false; } }
        internal static bool WaterHintEnabled { get { return WaterDamageHint?.Value ?? true; } }
        internal static bool CoverHintEnabled { get { return CoverHint?.Value ?? false; } }
        internal static bool CargoDamageHintEnabled { get { return CargoDamageHint?.Value ?? true; } }
        internal static bool TarpWearing { get { return TarpWear?.Value ?? false; } }
        internal static bool WetOutlineEnabled { get { return WetOutlineOption?.Value ?? true; } }
        internal static bool DryingOutlineEnabled { get { return DryingOutlineOption?.Value ?? true; } }

        /// <summary>
        /// Plugin.Awake calls this first, before anything that reads settings is patched in.
        /// </summary>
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
            // The value is kept between 20 and 90, and each change notifies Lanterns.
            LanternCoverOption = config.Bind("Cargo", "Lantern drying as % covered", Rules.LanternCoverDefault,
                new ConfigDescription("Near a lit lantern, cargo dries as if this % covered. Big lantern: 20% less.", new AcceptableValueRange<int>(Rules.LanternCoverLeast, Rules.LanternCoverMost)));
            LanternCoverOption.SettingChanged += (s, e) => Lanterns.Changed();
            // A local helper that binds one keyboard shortcut with a display name and a sort Order
            // for the configuration manager.
            ConfigEntry<KeyboardShortcut> Key(string section, string key, KeyCode code, string shown, int order, string tip)
            {
                return config.Bind(section, key, new KeyboardShortcut(code),
                    new ConfigDescription(tip, null, new ConfigurationManagerAttributes { DispName = shown, Order = order }));
            }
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
            // Pole and plank keys reuse the defaults Q, E, O and L; they are kept apart only by
            // their sections, "Wood pole" and "Wood plank".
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
            PuntKey = Key("Wood pole", "Punt mode key", KeyCode.P, "Punt mode key", 1,
                "Hold a pole upright to punt: Q forward, R back.");
            SnapKey = Key("Wood pole", "Snap key", KeyCode.RightShift, "Snap key", 1,
                "Hold to snap a plank or pole you place to a placed one beside it or end to end.");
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
            PoleTexture = config.Bind("Wood pole", "Pole texture", "Default",
                new ConfigDescription("", null, new ConfigurationManagerAttributes { CustomDrawer = PlankLooks.DrawPoleTexture }));
            PoleColour = config.Bind("Wood pole", "Pole color", "Default",
                new ConfigDescription("", null, new ConfigurationManagerAttributes { CustomDrawer = PlankLooks.DrawPoleColour }));
            // Hidden from the manager list; it holds a #RRGGBB text for the custom colour choice.
            PoleColourCode = config.Bind("Wood pole", "Pole color code", "#FFFFFF",
                new ConfigDescription("#RRGGBB for Custom Color.", null, new ConfigurationManagerAttributes { Browsable = false }));
            // The range 0 to 20 also caps the HammerSeconds fallback of 20.
            HammerTime = config.Bind("Wood plank", "Hammering time", 20,
                new ConfigDescription("Seconds to hammer in one plank. Halved on a caulked hull.", new AcceptableValueRange<int>(0, 20)));
            PlanksNeeded = config.Bind("Wood plank", "Planks needed", PlankCount.FeeEquivalent,
                new ConfigDescription("Planks per 1% of hull: as the shipyard's fee, or a fixed % per plank.", null,
                    new ConfigurationManagerAttributes { CustomDrawer = PlankCountButtons }));
            // Hidden because PlankCountButtons draws its own slider for it; the accepted range of
            // 0.5 to 10 matches that slider.
            PlankRepairPercent = config.Bind("Wood plank", "Hull repaired per plank", 0.5f,
                new ConfigDescription("Hull % one plank repairs on Fixed.", new AcceptableValueRange<float>(0.5f, 10f), new ConfigurationManagerAttributes { Browsable = false }));
            PlankTexture = config.Bind("Wood plank", "Plank texture", "Default",
                new ConfigDescription("", null, new ConfigurationManagerAttributes { CustomDrawer = PlankLooks.DrawTexture }));
            PlankColour = config.Bind("Wood plank", "Plank color", "Default",
                new ConfigDescription("", null, new ConfigurationManagerAttributes { CustomDrawer = PlankLooks.DrawColour }));
            PlankColourCode = config.Bind("Wood plank", "Plank color code", "#FFFFFF",
                new ConfigDescription("#RRGGBB for Custom Color.", null, new ConfigurationManagerAttributes { Browsable = false }));
            PlankWeight = config.Bind("Wood plank", "Plank weight", 5f,
                new ConfigDescription("Weight of a shop-size plank. Other sizes scale by volume.", new AcceptableValueRange<float>(Rules.WoodLeast, Rules.PlankWeightMost), new ConfigurationManagerAttributes { CustomDrawer = WoodWeights.DrawPlank }));
            PoleWeight = config.Bind("Wood pole", "Pole weight", 2f,
                new ConfigDescription("Weight per meter of pole. Thicker poles weigh more.", new AcceptableValueRange<float>(Rules.WoodLeast, Rules.PoleWeightMost), new ConfigurationManagerAttributes { CustomDrawer = WoodWeights.DrawPole }));
            JoinSideBySide = config.Bind("Wood plank", "Join side by side", true,
                "Pick up planks or poles nailed side by side together.");
            // Either weight changing calls WoodWeights.Changed.
            PlankWeight.SettingChanged += (s, e) => WoodWeights.Changed();
            PoleWeight.SettingChanged += (s, e) => WoodWeights.Changed();
            PalletNailToSnap = config.Bind("Wood pallet", "Pallet must be nailed to snap cargo", true,
                "Off: cargo also snaps onto a pallet that isn't nailed.");
            CargoNailToMove = config.Bind("Wood pallet", "Cargo must be nailed to move with pallet", true,
                "Off: a picked-up pallet carries all its snapped cargo.");
            TarpWear = config.Bind("Canvas", "Tarp wearing", false,
                "Tied tarps lose 10 health a day and tear at 0. Off: wear pauses.");
            // These handlers run over every CargoCondition in Active. A water damage toggle
            // refreshes settings, the hint toggles refresh hints, and the fragile toggle refreshes
            // both hint and appearance.
            WaterDamage.SettingChanged += (s, e) => { foreach (CargoCondition condition in CargoCondition.Active) condition.RefreshSettings(); };
            WaterDamageHint.SettingChanged += (s, e) => { foreach (CargoCondition condition in CargoCondition.Active) condition.RefreshHint(); };
            CoverHint.SettingChanged += (s, e) => { foreach (CargoCondition condition in CargoCondition.Active) condition.RefreshHint(); };
            CargoDamageHint.SettingChanged += (s, e) => { foreach (CargoCondition condition in CargoCondition.Active) condition.RefreshHint(); };
            FragileCargo.SettingChanged += (s, e) => { foreach (CargoCondition condition in CargoCondition.Active) { condition.RefreshHint(); condition.RefreshAppearance(); } };
            // TarpCloth.Rebase gets the previous wear flag and returns the one to keep. Assigning
            // it right after binding means the first change passes in the value loaded from the
            // file.
            TarpWear.SettingChanged += (s, e) => tarpWearWas = TarpCloth.Rebase(tarpWearWas);
            tarpWearWas = TarpWear.Value;
            // The stored key keeps the spelling "Tarp colour" while DispName shows "Tarp color".
            // Renaming the key would stop saved values from being found.
            TarpColour = config.Bind("Canvas", "Tarp colour", "Default gray",
                new ConfigDescription("Color new tarps are tied in. R on a tarp's knot gives it this color, then the next.", null, new ConfigurationManagerAttributes { DispName = "Tarp color", CustomDrawer = TarpColours.Draw }));
            TarpColourCode = config.Bind("Canvas", "Tarp colour code", "#FFFFFF",
                new ConfigDescription("Custom Color as #RRGGBB.", null, new ConfigurationManagerAttributes { DispName = "Tarp color code", Browsable = false }));
            // Runs last in Bind, after both tarp colour entries exist.
            TarpColours.ReadOld();
        }
        /// <summary>
        /// The TarpWear value last handed to TarpCloth.Rebase.
        /// </summary>
        private static bool tarpWearWas;
    }

    /// <summary>
    /// The configuration manager reads a class by this name from a ConfigDescription's tags. A
    /// field left null means that hint is not given.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public Action<ConfigEntryBase> CustomDrawer;
        public bool? HideDefaultButton;
        public bool? Browsable;
        public string DispName;
        public int? Order;
    }
}
