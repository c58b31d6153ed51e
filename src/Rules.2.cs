/*
 * Static rules behind cargo water damage and drying, tarp colour and wear, hull repair by planks,
 * and the size codes and pallet layouts for planks and poles. Each member is a function of its
 * arguments and the constants here; the only game data read is goods rows through Content.Good.
 * Condition runs from 0 to 100: AdvanceCondition either removes immersion and rain damage per game
 * hour or dries toward a ceiling, and the hint helpers turn condition into percent text. Plank and
 * pole shapes are packed into one number by PlankCode and PoleCode and unpacked by PlankDecode,
 * PoleDiameterSteps and PoleLengthOf, so each encoder and its decoder must change together. Pallet
 * loads go from a size description through LoadOf to slot offsets and sizes, which LoadBox and
 * RopeLoops turn into bounds and rope corner points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    public static class Rules
    {
  /// <summary>
  /// Condition points lost per game hour of damaging immersion; rain damage is scaled from this
  /// value.
  /// </summary>
  public const double ImmersionPerHour = 12.5;
  /// <summary>
  /// Rain level at which rain damage per hour on fully exposed cargo equals ImmersionPerHour.
  /// </summary>
  public const double RainAtImmersionRate = 8.0;
  /// <summary>
  /// Raw rain below this is treated as none by EffectiveRain.
  /// </summary>
  public const float RainThreshold = 0.1f;
  /// <summary>
  /// Cargo below this condition counts as ruined and is never dried again by AdvanceCondition.
  /// </summary>
  public const float RuinedCondition = 19.5f;
  /// <summary>
  /// Drying stops at this condition; Ceiling returns the lower LuxuryDryingCeiling for luxury
  /// goods.
  /// </summary>
  public const float DryingCeiling = 80f;
  public const float LuxuryDryingCeiling = 50f;
  public const double ClearDayDryingPerHour = 1.4457831325301205;
  /// <summary>
  /// Fraction of cargo height that the water depth must reach before immersion does damage.
  /// </summary>
  public const double ImmersionStart = 0.14;
  /// <summary>
  /// Lantern drying applies only within this fraction of the lantern's range.
  /// </summary>
  public const double HalfLight = 0.2;
  /// <summary>
  /// Bounds for the lantern cover option; the big lantern takes BigLanternCoverLess more off the
  /// result.
  /// </summary>
  public const int LanternCoverLeast = 20;
  public const int LanternCoverMost = 90;
  public const int LanternCoverDefault = 70;
  public const int BigLanternCoverLess = 20;
  public const int BigLanternPrefab = 133;
  public const float WaterHoldSeconds = 10f;
  public const int OpenedBarrelPrice = 25;
  public const float TarpFullHealth = 100f;
  public const float TarpWearPerDay = 10f;
  public const float TarpRainPerArea = 0.006281407f;
  public const float TarpRainShipCap = 0.2f;
  public const string TarpDefault = "Default gray";
  public const string TarpCustom = "Custom Color";
  public const string TarpWeathered = "Weathered grey";
  public const string TarpCode = "Colour code";
  public const float TarpTie = 0.01f;
  /// <summary>
  /// Eleven descending cut values; CrackCut interpolates between neighbours, and its lookup at
  /// index i + 1 with i capped at 9 relies on exactly eleven entries.
  /// </summary>
  private static readonly float[] CrackCuts = new float[] { 0.8471f, 0.5725f, 0.4824f, 0.3804f, 0.2941f, 0.2275f, 0.1647f, 0.1098f, 0.0745f, 0.0471f, 0.0353f };
  /// <summary>
  /// Indexed by the water damage choice; WaterDamageSpeed clamps the index to 0..3.
  /// </summary>
  public static readonly double[] WaterDamageSpeeds = new double[] { 0.25, 0.5, 0.75, 1.0 };
  /// <summary>
  /// Entry 0 is 0 so that DryingSpeed falls back to the water damage speed.
  /// </summary>
  public static readonly double[] DryingSpeeds = new double[] { 0.0, 1.0, 1.5, 2.0, 2.5, 3.0 };
  public static readonly Color WetOutlineColor = new Color(0.05f, 0.15f, 0.75f);
  public static readonly Color DryingOutlineColor = new Color(1f, 0.75f, 0.1f);
  public static readonly string[] SailColourNames = new string[] { "Grey", "Brick red", "Terracotta", "Umber", "Plum", "Dark red", "Ochre", "Sand", "Light blue", "Blue", "Navy", "Light grey", "Pale rose", "Sage", "Slate", "Dusty brown", "Charcoal", "White", "Grey teal", "Sky blue", "Turquoise", "Green", "Pink", "Lavender" };
  /// <summary>
  /// Default first, then one entry per sail colour numbered from 1, then Custom last, 26 entries in
  /// all; TarpSailColour depends on Default being index 0 and Custom being the last index.
  /// </summary>
  public static readonly string[] TarpColourChoices = new[] { TarpDefault }.Concat(SailColourNames.Select((string n, int i) => "Sail colour " + (i + 1) + ": " + n)).Concat(new[] { TarpCustom }).ToArray();
  public const double PlankRepairLeast = 0.5;
  public const double PlankRepairMost = 10.0;
  public const double PlankRepairStep = 0.5;
  public const int PlankLooks = 24;
  public const int PlankLengthCodes = 37;
  public const int PlankWidthCodes = 15;
  public const int PlankMinWidthSteps = -2;
  public const int PlankMaxWidthSteps = 12;
  public const int PlankGridSizes = 20;
  public const float PlankLength0 = 0.872f;
  public const float PlankWidth0 = 0.152f;
  public const float PlankThickness = 0.045f;
  public const float PlankMass0 = 5f;
  public const int PlankBundleCount = 8;
  public const float PlankBundleMass = 40f;
  public const float FloatPerLb = 1.25f;
  public const float SurfaceFloat = 2.15f;
  public const float PlankMinLength = 0.5f;
  public const float PlankMaxLength = 4f;
  public const float PlankLengthStep = 0.1f;
  public const float PlankWidthStep = 0.25f;
  public const float PlankGridStep = 0.05f;
  public const int PlankMaxThickSteps = 20;
  public const int PlankGridCodes = 21;
  /// <summary>
  /// Number of distinct values for the look, length, width and end fields together (26640);
  /// thickness and grid are multiplied by this in PlankCode.
  /// </summary>
  public const int PlankCodeSpan = 24 * PlankLengthCodes * PlankWidthCodes * 2;
  /// <summary>
  /// Largest value PlankCode can produce (thick 20, grid 20, every lower field at its maximum);
  /// PlankDecode rejects anything above it.
  /// </summary>
  public const int PlankTopCode = 11748239;
  public const float PoleMin = 0.2f;
  public const float PoleMax = 8f;
  public const float PoleStep = 0.1f;
  public const float PoleShopLength = 2f;
  public const float PoleLbPerMetre = 2.0f;
  public const float PolePush = 1.25f;
  public const float PoleFender = 1.908f;
  public const double PoleStrip = 340 / 100.0;
  public const int PoleValue = 60;
  public const int PoleBundleCount = 4;
  public const int PoleBundleValue = 240;
  public const int PoleMaxDiameterSteps = 45;
  public const float PoleDiameterStep = 0.2f;
  /// <summary>
  /// Multiplier for diameter steps in a pole code; it exceeds PoleMax, so the length part never
  /// reaches the next step.
  /// </summary>
  public const float PoleCodeSpan = 10f;
  public const int BundleHundredthsKicia = 5 * 2;
  public const int BundleHundredthsElsewhere = 12;
  public const int PalletHundredthsKicia = 10 * 2;
  public const int PalletHundredthsElsewhere = 24;
  public const int KiciaPort = 22;
  public const float PalletWidth = 29f / 20f;
  public const float PalletDepth = 32f / 25f;
  public const float PalletHeight = 1f / 4f;
  public const float PalletMass = 45f;
  public const float PalletLumber = 1f / 8f;
  public const int PalletValue = 750;
  public const float HalfDepth = PalletDepth / 2f;
  public const float HalfMass = 9f * 5f / 2f;
  public const float HalfMark = -645f;
  public const int HalfValue = 50 * 3 * 5 / 2;
  public const int HalfPlanks = 9 * 5 / 9;
  public const int VendorPallets = 4 * 2;
  public const int VendorPlankBundles = 3 * 4;
  public const int VendorPoleBundles = 36 / 4;
  public const int KiciaPoleBundles = 12 / 2;
  /// <summary>
  /// Load kinds parsed by LoadOf; None has no size and no slots.
  /// </summary>
  public enum PalletLoad { None, LargeCrate, StandardCrate, SmallCrate, LargePackage, MediumPackage, StandardPackage, SmallPackage }
  public const float PalletTopBoards = 4f / 100f;
  public const float PalletShade = 0.85f;
  public const float RopeHalf = 0.0125f;
  public const float RopeOpening = 0.295f;
  public const float RopeBand = 55f / 100f;
  public const float HalfRopeOpening = 0.025f;
  public const float PalletStep = 0.252f;
  public const float PlankBundleStep = 0.119f;
  public const float PlankBundleAcross = 0.34f;
  public const float PoleBundleStep = 0.2f;
  public const float PlankRowsZ = 1.77f;
  public const float PoleRowsZ = 2.51f;
        /// <summary>
        /// Returns lo when x is below lo and hi when above; if lo exceeds hi, the result is lo.
        /// </summary>
        public static double Clamp(double x, double lo, double hi) { return Math.Max(lo, Math.Min(hi, x)); }
        /// <summary>
        /// Banker's rounding, so 2.5 gives 2 and 3.5 gives 4; the checked cast throws
        /// OverflowException when the value is outside int range.
        /// </summary>
        public static int Round(double x) { return checked((int)Math.Round(x, MidpointRounding.ToEven)); }
        /// <summary>
        /// A saved hour of 0 or less never counts as stale; otherwise any gap of more than 0.01
        /// hour from the game clock does.
        /// </summary>
        public static bool StaleSave(double savedHour, double gameHour) { return savedHour > 0 && Math.Abs(savedHour - gameHour) > 0.01; }
        /// <summary>
        /// Maps a damage percent to a cut value by piecewise-linear interpolation over CrackCuts,
        /// where higher damage gives lower values.
        /// </summary>
        public static float CrackCut(int damagePercent)
        {
            // No damage gives 2, which is above every table entry.
            if (damagePercent <= 0) return 2f;
            float t = Math.Min(100, damagePercent) / TarpFullHealth;
            // The first segment starts at 1% (TarpTie) instead of 0: 1% gives CrackCuts[0] and 10%
            // gives CrackCuts[1].
            if (t <= 0.1f) return CrackCuts[0] + (CrackCuts[1] - CrackCuts[0]) * (t - TarpTie) / 0.09f;
            // Above 10%, each 10% band interpolates between neighbouring entries; for example, 35%
            // gives f = 3.5 and lands halfway between CrackCuts[3] and CrackCuts[4], and 100%
            // gives i = 9 with a full step, so CrackCuts[10].
            float f = t * 10f;
            int i = Math.Min(9, (int)f);
            return CrackCuts[i] + (CrackCuts[i + 1] - CrackCuts[i]) * (f - i);
        }
        /// <summary>
        /// Returns 0 for "crate", 51 for the two large crate meshes, and -1 for any other mesh
        /// name.
        /// </summary>
        public static int CrackGrain(string mesh)
        {
            if (mesh == "crate") return 0;
            if (mesh == "huge_crate" || mesh == "very_big_crate") return 17 * 3;
            return -1;
        }
        /// <summary>
        /// Sale factor for a given condition. Exempt goods always get 1. Alcohol gets 1 at any
        /// condition above 0 and 0.1 at 0. Other goods get 1 from 90 upward and 0.1 + health/100
        /// below that, so 50 gives 0.6 and 89 gives 0.99.
        /// </summary>
        public static double ConditionFactor(double health, bool alcohol, bool exempt = false)
        {
            health = Clamp(health, 0, 100);
            if (exempt || (alcohol ? health > 0 : health >= 90)) return 1.0;
            return alcohol ? 0.1 : 0.1 + health / 100.0;
        }
        public static bool Ruined(double health) { return health < RuinedCondition; }

        public static float Ceiling(int good)
        {
            // A good with no row uses the normal ceiling.
            GoodRow row = Content.Good(good);
            return row != null && row.Profile == PriceProfile.Luxury ? LuxuryDryingCeiling : DryingCeiling;
        }
        public static bool CargoGood(int good) { GoodRow row = Content.Good(good); return row != null && row.Cargo; }
        /// <summary>
        /// NaN, infinite or below-threshold rain all count as 0.
        /// </summary>
        public static float EffectiveRain(float raw) { return !float.IsNaN(raw) && !float.IsInfinity(raw) && raw >= RainThreshold ? raw : 0f; }
        /// <summary>
        /// With a cargo height of 1, depth must be at least 0.14; any non-positive height or depth
        /// never damages.
        /// </summary>
        public static bool DamagingImmersion(double depth, double cargoHeight) { return cargoHeight > 0 && depth > 0 && depth >= cargoHeight * ImmersionStart; }
        /// <summary>
        /// Exposure is clamped to 0..1 and negative rain counts as 0; for example, rain 4 at
        /// exposure 0.5 gives 12.5 * 4 / 8 * 0.5 = 3.125 points per hour.
        /// </summary>
        public static double RainDamagePerHour(double rain, double exposed) { return ImmersionPerHour * Math.Max(0, rain) / RainAtImmersionRate * Clamp(exposed, 0, 1); }
        public static double OpenDryingPerHour(double clouds, double hour)
        {
            // Day runs from hour 6 up to but not including hour 17, and more than 2 clouds counts
            // as overcast; the multipliers are 1 for a clear day, 0.75 for an overcast day or a
            // clear night, and 0.5 for an overcast night.
            bool day = hour >= 6 && hour < 17;
            bool overcast = clouds > 2;
            return ClearDayDryingPerHour * (day ? (overcast ? 0.75 : 1.0) : (overcast ? 0.5 : 0.75));
        }
        public static double DryingPerHour(double exposed, double clouds, double hour) { return Clamp(exposed, 0, 1) * OpenDryingPerHour(clouds, hour); }
        public static int LanternCover(int option, bool big)
        {
            // The option is clamped to 20..90 and the big lantern subtracts 20, so big lanterns
            // give 0..70.
            return Math.Min(LanternCoverMost, Math.Max(LanternCoverLeast, option)) - (big ? BigLanternCoverLess : 0);
        }
        public static double LanternDrying(int cover, double distance, double range)
        {
            // Inside the lit zone the drying factor is the uncovered share, so cover 70 gives 0.3;
            // outside the zone, or with no positive range, it gives 0.
            return range > 0 && distance <= HalfLight * range ? 1 - Clamp(cover, 0, 100) / 100.0 : 0;
        }
        public static double WaterDamageSpeed(int choice) { return WaterDamageSpeeds[Math.Max(0, Math.Min(WaterDamageSpeeds.Length - 1, choice))]; }
        // Drying has its own choice; 0 keeps the same speed as water damage.
        public static double DryingSpeed(int choice, double waterDamageSpeed)
        {
            double speed = DryingSpeeds[Math.Max(0, Math.Min(DryingSpeeds.Length - 1, choice))];
            return speed > 0 ? speed : waterDamageSpeed;
        }
        /// <summary>
        /// Moves condition over a span of game hours; damage takes precedence over drying, and the
        /// order of the checks below decides which case applies.
        /// </summary>
        public static float AdvanceCondition(float health, double gameHours, bool noDry, bool waterContact,
            bool damagingWater, double rain, bool coverKnown, double exposed, double clouds, double hour,
            float ceiling = DryingCeiling, double damageSpeed = 1.0, double dryingSpeed = 1.0, double lantern = 0)
        {
            // Negative spans and negative speeds count as zero.
            gameHours = Math.Max(0, gameHours);
            double damage = Math.Max(0, damageSpeed);
            double wet = (damagingWater ? ImmersionPerHour : 0) + (coverKnown ? RainDamagePerHour(rain, exposed) : 0);
            // For example, health 100 with 2 hours of damaging immersion at speed 0.5 gives 100 -
            // 2 * 12.5 * 0.5 = 87.5, floored at 0.
            if (wet * damage > 0) return (float)Math.Max(0, health - gameHours * wet * damage);
            // Wet cargo with a damage speed of 0 keeps its condition and does not dry during the
            // same span.
            if (damagingWater || (coverKnown && RainDamagePerHour(rain, exposed) > 0)) return health;
            // Drying also needs no water contact, no rain of any level (even unexposed), known
            // cover, unruined cargo and a condition below the ceiling.
            if (waterContact || rain > 0 || noDry || !coverKnown || Ruined(health) || health >= ceiling) return health;
            // A nearby lantern acts as exposure when it is larger than the open-air exposure; the
            // result never passes the ceiling.
            return (float)Math.Min(ceiling, health + gameHours * DryingPerHour(Math.Max(exposed, lantern), clouds, hour) * Math.Max(0, dryingSpeed));
        }
        /// <summary>
        /// Unlike AdvanceCondition, rain only counts here when the cargo is exposed.
        /// </summary>
        public static bool WettingNow(bool damagingWater, double rain, bool coverKnown, double exposed) { return damagingWater || (coverKnown && rain > 0 && exposed > 0); }
        /// <summary>
        /// Cargo is opened when it holds fewer units than a positive full amount.
        /// </summary>
        public static bool Opened(float units, float full) { return full > 0 && units < full; }
        public static bool OutOfTrade(bool opened, float health) { return opened && health <= 0; }
        /// <summary>
        /// Builds extra hint rows (water damage, cover, cargo damage, loan flag in that order)
        /// preceded by enough newlines to place them below the existing text; any negative value
        /// omits its row, and with no rows the result is empty.
        /// </summary>
        public static string HintSuffix(string description, string lookText, int percent, bool loan, int cover = -1, int damage = -1)
        {
            List<string> rows = new List<string>(3);
            if (percent >= 0) rows.Add("Water Damage: " + percent.ToString(CultureInfo.InvariantCulture) + "%");
            if (cover >= 0) rows.Add("Cover: " + cover.ToString(CultureInfo.InvariantCulture) + "%");
            if (damage >= 0) rows.Add("Cargo Damage: " + damage.ToString(CultureInfo.InvariantCulture) + "%");
            if (loan) rows.Add("Respondentia");
            if (rows.Count == 0) return "";
            int lines = TextLines(lookText), desc = TextLines(description);
            // For example, a one-line description and look text with two rows gives one newline;
            // the look-text rule below only applies from two lines upward.
            int pad = Math.Max(1, lines - desc + 1) + Math.Max(0, rows.Count - 2);
            // With 3 look-text lines, a 1-line description and one row, the base pad is 3 and this
            // formula gives 3 + 0 + 4 - 1 + 1 = 7, so 7 newlines are used.
            if (lines >= 2) pad = Math.Max(pad, 3 + (rows.Count - 1) + ((lines - 2) * BundleHundredthsKicia + 2) / 3 - Math.Max(1, desc) + 1);
            return new string('\n', pad) + string.Join("\n", rows);
        }
        /// <summary>
        /// Counts lines as newlines plus one; null or empty text counts as 0 lines.
        /// </summary>
        static int TextLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int n = 1;
            foreach (char c in text) if (c == '\n') n++;
            return n;
        }
        /// <summary>
        /// NaN, infinite or negative parts count as 0, and the sum is capped at full health.
        /// </summary>
        public static float RepairedHealth(float tarp, float pack) { return (float)Math.Min(TarpFullHealth, Math.Max(0, Finite(tarp)) + Math.Max(0, Finite(pack))); }
        /// <summary>
        /// While wearing, PlankRepairMost is taken off for each clock unit since the start; a clock
        /// that runs backwards takes nothing off, and the result stays within 0..100.
        /// </summary>
        public static float TarpHealth(float startHealth, double startClock, double now, bool wearing)
        { return (float)Clamp(wearing ? Finite(startHealth) - PlankRepairMost * Math.Max(0, now - startClock) : Finite(startHealth), 0, 100); }
        /// <summary>
        /// Replaces NaN and infinity with 0 so they cannot spread through later sums.
        /// </summary>
        static float Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x) ? x : 0f; }
        /// <summary>
        /// Rain shed by one tarp grows with its top area and the visible sky share, which is
        /// clamped to 0..1.
        /// </summary>
        public static float TarpRain(float topArea, float sky) { return TarpRainPerArea * Math.Max(0, Finite(topArea)) * Math.Max(0, Math.Min(1, Finite(sky))); }
        /// <summary>
        /// Sums the non-negative shares of every tarp and caps the ship total at 0.2.
        /// </summary>
        public static float ShipTarpRain(IEnumerable<float> cuts) { return (float)Math.Min(TarpRainShipCap, cuts.Sum(c => Math.Max(0, Finite(c)))); }
        /// <summary>
        /// Normalises a config value: Weathered grey maps to the default and Colour code maps to
        /// Custom; any other listed entry except Default is kept, and anything unknown or null
        /// becomes Default.
        /// </summary>
        public static string TarpChoice(string value) { return value == TarpWeathered ? TarpDefault : value == TarpCode ? TarpCustom : Array.IndexOf(TarpColourChoices, value) > 0 ? value : TarpDefault; }
        /// <summary>
        /// Default gives -1, Custom gives -2, and a sail colour gives its 0-based index; for
        /// example, "Sail colour 3: Terracotta" sits at index 3 and returns 2.
        /// </summary>
        public static int TarpSailColour(string choice) { int i = Array.IndexOf(TarpColourChoices, TarpChoice(choice)); return i <= 0 ? -1 : (i == TarpColourChoices.Length - 1 ? -2 : i - 1); }
        /// <summary>
        /// Null becomes "#"; otherwise the text is trimmed and gains a leading '#' if it lacks one.
        /// </summary>
        public static string TarpCodeText(string code) { string t = (code ?? "").Trim(); return t.StartsWith("#", StringComparison.Ordinal) ? t : "#" + t; }
        /// <summary>
        /// Produces the colour token: empty for Default, the upper-cased code such as "#AB12" from
        /// "ab12" for Custom, and the 1-based sail number as text otherwise.
        /// </summary>
        public static string TarpColourOf(string choice, string code) { int i = TarpSailColour(choice); return i == -1 ? "" : (i == -2 ? TarpCodeText(code).ToUpperInvariant() : (i + 1).ToString(CultureInfo.InvariantCulture)); }
        /// <summary>
        /// Cycles tarp colours. If the current colour differs from the configured token, the
        /// configured token is returned first; only when they match does the choice move on.
        /// </summary>
        public static string NextTarpColour(string colour, string choice, string code, out string nextChoice)
        {
            nextChoice = TarpChoice(choice);
            string token = TarpColourOf(nextChoice, code);
            if (colour != token) return token;
            // Steps to the next list entry and wraps from Custom back to Default; for example, "3"
            // with sail colour 3 selected moves to sail colour 4 and returns "4".
            nextChoice = TarpColourChoices[(Array.IndexOf(TarpColourChoices, nextChoice) + 1) % TarpColourChoices.Length];
            return TarpColourOf(nextChoice, code);
        }
        /// <summary>
        /// Side lengths are rounded to tenths and sorted before hashing, so the same sides in any
        /// order give the same seed; no sides give 17.
        /// </summary>
        public static int TearSeed(float[] sides)
        { int h = 17; foreach (int v in sides.Select(x => (int)Math.Round(x * 10)).OrderBy(x => x)) h = h * 31 + v; return h; }
        /// <summary>
        /// Chooses an index among the candidates whose distance is within TarpTie of the largest
        /// distance; within that group, tin entries win, then the lower order value, and full ties
        /// keep the earliest index. Null or empty input gives -1.
        /// </summary>
        public static int TarpClaim(IList<(float distance, bool tin, float order)> c)
        {
            if (c == null || c.Count == 0) return -1;
            float near = c.Max(x => x.distance); int best = -1;
            for (int i = 0; i < c.Count; i++)
                if (!(c[i].distance < near - TarpTie) && (best < 0 || (c[i].tin && !c[best].tin) || (c[i].tin == c[best].tin && c[i].order < c[best].order))) best = i;
            return best;
        }
        /// <summary>
        /// Shown water damage is the missing condition, so health 87.4 shows 13.
        /// </summary>
        public static int WaterHintPercent(float health) { return Mathf.RoundToInt(TarpFullHealth - Mathf.Clamp(health, 0, TarpFullHealth)); }
        public static bool FragileGood(int good) { GoodRow row = Content.Good(good); return row != null && row.Fragile; }
        /// <summary>
        /// Added hull damage weighs 250 times the impact; for example, impact 10 with 0.1 hull
        /// added gives 35, and the total is capped at 100.
        /// </summary>
        public static float FragileDamage(float impact, float hullAdded) { return (float)Math.Min(TarpFullHealth, Math.Max(0, impact) + Math.Max(0, hullAdded) * 250); }
        public static int DamagePercent(float impact) { return Mathf.RoundToInt(Mathf.Clamp(impact, 0, TarpFullHealth)); }
        /// <summary>
        /// Share left intact; for example, impact 30 gives 0.7.
        /// </summary>
        public static float IntactFactor(float impact) { return (TarpFullHealth - Mathf.Clamp(impact, 0, TarpFullHealth)) / TarpFullHealth; }

        // How many lumber uses it takes to restore 1% of hull condition.
        public static int PlanksPerPercent(int boatPrice, double capacity, double lumberValue)
        {
            // With a positive price and lumber value, price 10000, capacity 100 and lumber value
            // 128 give 10000 * 3.5 * 0.01 * 100 * 0.1 / 1 = 350; without them, the capacity / 120
            // fallback is used.
            double raw = boatPrice > 0 && lumberValue > 0 ? (double)boatPrice * 3.5 * 0.01 * capacity * 0.1 / (lumberValue / 128.0) : capacity / 120.0;
            // NaN and anything below 1.5 give 1; otherwise the value is rounded half away from
            // zero and capped at one million.
            return double.IsNaN(raw) || raw < 1.5 ? 1 : (int)Math.Min(1000000, Math.Round(raw, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Snaps to 0.5 steps within 0.5..10, so 2.3 becomes 2.5 and 0.2 becomes 0.5; NaN gives
        /// 0.5.
        /// </summary>
        public static double PlankRepairPercent(double percent)
        { return double.IsNaN(percent) ? PlankRepairLeast : Math.Max(PlankRepairLeast, Math.Min(PlankRepairMost, Math.Round(percent / PlankRepairStep, MidpointRounding.AwayFromZero) * PlankRepairStep)); }
        /// <summary>
        /// Drops a trailing ".0", so 3 shows as "3" and 2.5 as "2.5".
        /// </summary>
        public static string PercentText(double percent) { return percent.ToString("0.#", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Reuses the first two lines of HullHint and replaces its planks line with the per-plank
        /// repair percent.
        /// </summary>
        public static string HullHintFixed(double progress, double damage, double percent)
        {
            string[] old = HullHint(progress, damage, 1).Split('\n');
            return old[0] + "\n" + old[1] + "\nHull repaired per plank: " + PercentText(PlankRepairPercent(percent)) + "%";
        }

        /// <summary>
        /// Caulking is enough when oakum, with 0.01 slack, covers at most 1% of the damage times
        /// capacity; for example, capacity 100 and damage 0.05 need oakum of at least 0.99.
        /// </summary>
        public static bool Caulked(double oakum, double damage, double capacity)
        { return capacity > 0 && damage > 0 && oakum + 0.01 >= Math.Min(0.01, damage) * capacity; }

        public static string HullHint(double progress, double damage, int planks)
        {
            // 100% is shown only once progress reaches 1, and any partial progress is capped at
            // 99; the 1e-4 nudge keeps values such as 0.29 from flooring to 28 because of binary
            // rounding.
            int percent = progress >= 1.0 ? 100 : progress > 0 ? Math.Min(99, (int)Math.Floor(progress * 100.0 + 1e-4)) : 0;
            // Damage is a fraction and is shown as a percent with two decimals.
            return percent + "%"
                + "\nShip hull damage: " + (damage * 100.0).ToString("0.00", CultureInfo.InvariantCulture) + "%"
                + "\nPlanks required to fix 1%: " + planks;
        }

        public static int PlankLook(bool lumber, int i, int k, int j)
        { return lumber ? 8 + 4 * i + j : 4 * i + 2 * k + j; }
        public static bool PlankTable(bool sold, bool nailed, bool placement, bool wallItemHeld)
        { return sold && nailed && placement && !wallItemHeld; }

        /// <summary>
        /// Plank dimensions as codes: length is a 0..36 code, width is signed steps, grid and thick
        /// are 0.05 m multiples where 0 means default, and end is a flag.
        /// </summary>
        public struct PlankShape { public int look, length, width, grid, thick; public bool end; }
        /// <summary>
        /// Packs a shape into one number in mixed radix: look (24) + 24 * (length (37) + 37 *
        /// (width (15) + 15 * end)) + 26640 * (thick + 21 * grid). The top value, 11748239, is
        /// below 2^24, so every code is held exactly as a float.
        /// </summary>
        public static float PlankCode(PlankShape s)
        {
            int g = Clamp(s.grid, 0, PlankGridSizes);
            // A grid width overrides stepped width, which is stored as 0. Negative steps wrap
            // modulo 15, so -1 is stored as 14 and -2 as 13; for example, look 3, length 5 and
            // width -1 give 3 + 24 * (5 + 37 * 14) = 12555.
            int w = g > 0 ? 0 : (Clamp(s.width, PlankMinWidthSteps, PlankMaxWidthSteps) + PlankWidthCodes) % PlankWidthCodes;
            return Clamp(s.look, 0, PlankLooks - 1) + PlankLooks * (Clamp(s.length, 0, PlankLengthCodes - 1) + PlankLengthCodes * (w + PlankWidthCodes * (s.end ? 1 : 0)))
                + PlankCodeSpan * (Clamp(s.thick, 0, PlankMaxThickSteps) + PlankGridCodes * g);
        }
        /// <summary>
        /// Reverses PlankCode; NaN, infinite, negative or too-large values give the default shape.
        /// </summary>
        public static PlankShape PlankDecode(double health)
        {
            if (double.IsNaN(health) || double.IsInfinity(health) || health < 0 || health > PlankTopCode) return default(PlankShape);
            int v = (int)Math.Round(health);
            int look = v % PlankLooks; v /= PlankLooks;
            int len = v % PlankLengthCodes; v /= PlankLengthCodes;
            int width = v % PlankWidthCodes; v /= PlankWidthCodes;
            // After the three divisions, v holds end + 2 * (thick + 21 * grid), so halving
            // separates end from the thickness and grid pair.
            int half = v / 2; int grid = half / PlankGridCodes;
            // Stored widths above 12 map back to negatives (13 to -2), and a grid shape always
            // reads back with width 0.
            return new PlankShape { look = look, length = len, width = grid > 0 ? 0 : (width <= PlankMaxWidthSteps ? width : width - PlankWidthCodes), grid = grid, end = v % 2 == 1, thick = half % PlankGridCodes };
        }
        static int Clamp(int x, int lo, int hi) { return x < lo ? lo : (x > hi ? hi : x); }
        // 0 and out-of-range codes give the default length; 1 to 36 run from 0.5m to 4m in 0.1m steps.
        public static float PlankLength(int code) { return code > 0 && code < PlankLengthCodes ? (float)Math.Round(PlankMinLength + (code - 1) * PlankLengthStep, 1) : PlankLength0; }
        /// <summary>
        /// Moves a length code by step, clamped to 1..36. From the default length, any step lands
        /// on the nearest tenth beside 0.872 m: code 5 (0.9 m) going up and code 4 (0.8 m) going
        /// down, whatever the step's size.
        /// </summary>
        public static int PlankLengthStepped(int code, int step)
        {
            if (step == 0) return code;
            if (code <= 0 || code >= PlankLengthCodes)
            {
                double l = step > 0 ? Math.Ceiling(PlankLength0 * 10 + 1e-6) / 10.0 : Math.Floor(PlankLength0 * 10 - 1e-6) / 10.0;
                return (int)Math.Round((l - PlankMinLength) / PlankLengthStep) + 1;
            }
            return Clamp(code + step, 1, PlankLengthCodes - 1);
        }
        /// <summary>
        /// Each step adds a quarter of the base width, so -2 gives 0.076 m and 12 gives 0.608 m.
        /// </summary>
        public static float PlankWidth(int steps) { return PlankWidth0 * (1 + PlankWidthStep * Clamp(steps, PlankMinWidthSteps, PlankMaxWidthSteps)); }
        /// <summary>
        /// Sizes are clamped to 1..20, giving 0.05 m to 1 m.
        /// </summary>
        public static float PlankGrid(int size) { return PlankGridStep * Clamp(size, 1, PlankGridSizes); }
        public static float PlankWidth(PlankShape s) { return s.grid > 0 ? PlankGrid(s.grid) : PlankWidth(s.width); }
        /// <summary>
        /// Thickness code 0 means the default 0.045 m; any other code uses the 0.05 m grid.
        /// </summary>
        public static float PlankThick(int thick) { return thick > 0 ? PlankGrid(thick) : PlankThickness; }
        public static float PlankThickScale(int thick) { return PlankThick(thick) / PlankThickness; }
        /// <summary>
        /// Switches a plank to grid width, one grid step above or below its current width, whatever
        /// the step's size; the 1e-4 margins move a width that is already on the grid by a full
        /// step. For example, the default 0.152 m goes to 0.2 m up or 0.15 m down, and 0.2 m goes
        /// to 0.25 m or 0.15 m.
        /// </summary>
        public static PlankShape PlankWider(PlankShape s, int step)
        {
            if (step == 0) return s;
            double q = (double)PlankWidth(s) / PlankGridStep;
            int r = step > 0 ? (int)Math.Floor(q + 1e-4) + 1 : (int)Math.Ceiling(q - 1e-4) - 1;
            s.grid = Clamp(r, 1, PlankGridSizes); s.width = 0;
            return s;
        }
        /// <summary>
        /// Scales the 5 lb default plank by length, width and thickness ratios, so the default
        /// shape weighs exactly 5 lb.
        /// </summary>
        public static float PlankMass(PlankShape s) { return PlankMass0 * PlankLength(s.length) * PlankWidth(s) / (PlankLength0 * PlankWidth0) * PlankThickScale(s.thick); }
        /// <summary>
        /// Look is ignored, so any look with default dimensions counts as plain.
        /// </summary>
        public static bool PlankPlain(PlankShape s) { return s.length == 0 && s.width == 0 && s.grid == 0 && s.thick == 0 && !s.end; }
        /// <summary>
        /// Below 99.95 lb one decimal is shown (12.34 gives ", 12.3 lb"); from there on whole
        /// pounds are shown (150.6 gives ", 151 lb"), so "100.0" never appears.
        /// </summary>
        public static string WeightText(float lb) { return ", " + (lb < 99.95f ? lb.ToString("F1", CultureInfo.InvariantCulture) : Math.Round(lb).ToString("F0", CultureInfo.InvariantCulture)) + " lb"; }

        /// <summary>
        /// A round shape scales the length of the (side, up) vector by halfSide; a box adds each
        /// half extent times the absolute component.
        /// </summary>
        public static float RestLift(float side, float up, float halfSide, float halfUp, bool round)
        { return round ? halfSide * (float)Math.Sqrt(side * side + up * up) : halfSide * Math.Abs(side) + halfUp * Math.Abs(up); }

        public static double PoleGrain(double d) { return Mirrored(d, PoleStrip); }
        /// <summary>
        /// Folds d into a triangle wave of period 2 * strip; the double modulo keeps negatives in
        /// range. With strip 3.4, d = 5 gives 1.8 and d = -1 gives 1.0.
        /// </summary>
        public static double Mirrored(double d, double strip) { double p = 2 * strip; double r = ((d % p) + p) % p; return r > strip ? p - r : r; }

        /// <summary>
        /// Smoothstep on t clamped to 0..1: 0.5 gives 0.5 and 0.25 gives 0.15625.
        /// </summary>
        public static double Eased(double t) { t = Clamp(t, 0, 1); return t * t * (3 - 2 * t); }

        /// <summary>
        /// Four 2 m poles at 2 lb per metre, so 16 lb.
        /// </summary>
        public static float PoleBundleMass { get { return PoleMass(PoleShopLength) * PoleBundleCount; } }
        /// <summary>
        /// Length in tenths of a metre, clamped to 0.2..8 m; NaN or infinity gives the 2 m default
        /// (20).
        /// </summary>
        public static int PoleTenths(double metres) { return double.IsNaN(metres) || double.IsInfinity(metres) ? (int)Math.Round(2 / PoleStep) : (int)Math.Round(Clamp(metres, PoleMin, PoleMax) * 10); }
        public static float PoleLength(double metres) { return PoleTenths(metres) / 10f; }
        public static float PoleMass(double metres) { return PoleLength(metres) * PoleLbPerMetre; }
        /// <summary>
        /// Reads diameter steps from the tens of a pole code; values below 10, NaN or infinity give
        /// 0 steps. For example, 23.4 gives 2.
        /// </summary>
        public static int PoleDiameterSteps(double health) { return !double.IsNaN(health) && !double.IsInfinity(health) && health >= PlankRepairMost ? Clamp((int)Math.Floor(health / PlankRepairMost), 0, PoleMaxDiameterSteps) : 0; }
        /// <summary>
        /// Removes the step part before reading the length, so 23.4 gives 3.4 m.
        /// </summary>
        public static float PoleLengthOf(double health) { return PoleLength(health - PoleCodeSpan * PoleDiameterSteps(health)); }
        /// <summary>
        /// Inverse of the two readers above: 3.4 m with 2 steps gives 23.4.
        /// </summary>
        public static float PoleCode(double metres, int steps) { return PoleLength(metres) + PoleCodeSpan * Clamp(steps, 0, PoleMaxDiameterSteps); }
        public static float PoleDiameterScale(int steps) { return 1f + PoleDiameterStep * Clamp(steps, 0, PoleMaxDiameterSteps); }
        /// <summary>
        /// Mass grows with the square of the diameter scale, so 2 steps (scale 1.4) multiply it by
        /// 1.96.
        /// </summary>
        public static float PoleMass(double metres, int steps) { float s = PoleDiameterScale(steps); return PoleMass(metres) * s * s; }

        /// <summary>
        /// The port equal to KiciaPort uses its own rates (10 per bundle, 20 per pallet); every
        /// other port uses 12 and 24.
        /// </summary>
        public static int WoodHundredths(bool pallet, int port) { return pallet ? (port == KiciaPort ? PalletHundredthsKicia : PalletHundredthsElsewhere) : (port == KiciaPort ? BundleHundredthsKicia : BundleHundredthsElsewhere); }
        /// <summary>
        /// Rounds the share up, so 37 lumber at 12 hundredths gives 5; the long cast keeps the
        /// product from overflowing int.
        /// </summary>
        public static int WoodShare(int lumber, int hundredths) { return (int)Math.Ceiling(lumber * (long)hundredths / 100.0); }
        /// <summary>
        /// Exact float comparison, so only the HalfMark constant itself matches.
        /// </summary>
        public static bool IsHalfMark(float health) { return health == HalfMark; }

        /// <summary>
        /// Key hints for a held rod: poles and repair ends list size keys unless the size is fixed,
        /// then the brace key; a plank outside those modes gets only the placement key.
        /// </summary>
        public static List<(string keys, string text)> RodHintLines(bool pole, bool endMode, bool sizeFixed, string brace, string length = "Q/E", string width = "O/L", string thick = "I/K")
        {
            List<(string keys, string text)> lines = new List<(string, string)>();
            if (pole || endMode)
            {
                if (!sizeFixed) lines.AddRange(RodSizeLines(pole, length, width, thick));
                lines.Add((brace, pole ? "brace" : "repair mode"));
            }
            else lines.Add((brace, "placement mode"));
            return lines;
        }

        public static List<(string keys, string text)> RodSizeLines(bool pole, string length = "Q/E", string width = "O/L", string thick = "I/K")
        {
            // Poles label the second axis as diameter and have no thickness line.
            List<(string keys, string text)> lines = new List<(string, string)> { (length, "length"), (width, pole ? "diameter" : "width") };
            if (!pole) lines.Add((thick, "thickness"));
            return lines;
        }

        /// <summary>
        /// Puts the size texts first (keys dropped) and reports how many there are through
        /// sizeLines, then appends the game's control lines.
        /// </summary>
        public static List<string> PointedControlLines(string game, List<(string keys, string text)> sizes, out int sizeLines)
        {
            string[] lines = (game ?? "").Split('\n');
            List<string> result = sizes.Select(s => s.text).ToList();
            sizeLines = result.Count;
            // A leading empty line is dropped only when at least one more line follows; null game
            // text still adds one empty line.
            int start = lines.Length >= 2 && lines[0].Length == 0 ? 1 : 0;
            for (int i = start; i < lines.Length; i++) result.Add(lines[i]);
            return result;
        }

        /// <summary>
        /// Needs at least one slot with every slot both loaded and nailed.
        /// </summary>
        public static bool Roped(int slots, int loaded, int nailed) { return slots > 0 && loaded == slots && nailed == slots; }

        /// <summary>
        /// Bounding box of every item of the load resting on the pallet top at PalletHeight; a load
        /// with no slots returns an inverted box (positive infinity min, negative infinity max).
        /// </summary>
        public static (Vector3 min, Vector3 max) LoadBox(PalletLoad load, bool half = false)
        {
            Vector3 size = LoadSize(load, half), min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            foreach (Vector3 slot in LoadSlots(load, half))
            {
                Vector3 center = slot + new Vector3(0, PalletHeight + size.y / 2, 0);
                min = Vector3.Min(min, center - size / 2); max = Vector3.Max(max, center + size / 2);
            }
            return (min, max);
        }

        /// <summary>
        /// Rope paths as four-corner loops: cross loops over the load at fixed depths (two for a
        /// full pallet, one for a half), then one horizontal band around it; a load with no slots
        /// gives no loops.
        /// </summary>
        public static List<Vector3[]> RopeLoops(PalletLoad load, bool half = false)
        {
            List<Vector3[]> loops = new List<Vector3[]>();
            if (LoadSlots(load, half).Length == 0) return loops;
            var box = LoadBox(load, half); Vector3 min = box.min, max = box.max; float halfLine = RopeHalf;
            // Each rope is offset by half its thickness to sit on surfaces; cross loops reach at
            // least the pallet's half width and start just under the top boards.
            float sideX = Math.Max(Math.Max(-min.x, max.x), PalletWidth / 2) + halfLine, topY = max.y + halfLine, lowY = PalletHeight - PalletTopBoards - halfLine;
            foreach (float z in (half ? new[] { HalfRopeOpening } : new[] { -RopeOpening, RopeOpening }))
                loops.Add(new[] { new Vector3(-sideX, lowY, z), new Vector3(-sideX, topY, z), new Vector3(sideX, topY, z), new Vector3(sideX, lowY, z) });
            // The band sits 55% of the way up the load above the pallet top.
            float topBand = PalletHeight + (max.y - PalletHeight) * RopeBand;
            float shortX = Math.Max(-min.x, max.x) + halfLine, shortZ = Math.Max(-min.z, max.z) + halfLine;
            loops.Add(new[] { new Vector3(-shortX, topBand, -shortZ), new Vector3(-shortX, topBand, shortZ), new Vector3(shortX, topBand, shortZ), new Vector3(shortX, topBand, -shortZ) });
            return loops;
        }

        public static PalletLoad LoadOf(string sizeDescription)
        {
            // Matching ignores case and surrounding spaces; null or unknown text gives None.
            switch ((sizeDescription ?? "").Trim().ToLowerInvariant())
            {
                case "large crate": return PalletLoad.LargeCrate;
                case "standard crate": return PalletLoad.StandardCrate;
                case "small crate": return PalletLoad.SmallCrate;
                case "large package": return PalletLoad.LargePackage;
                case "medium package": return PalletLoad.MediumPackage;
                case "standard package": return PalletLoad.StandardPackage;
                case "small package": return PalletLoad.SmallPackage;
                default: return PalletLoad.None;
            }
        }

        public static Vector3 LoadSize(PalletLoad load, bool half = false)
        {
            // On a half pallet these two loads stand turned, with their x and z sizes swapped;
            // other loads keep their full size.
            if (half && load == PalletLoad.StandardCrate) return new Vector3(1.27f, 1.029f, 0.71f);
            if (half && load == PalletLoad.MediumPackage) return new Vector3(1.216f, 1.016f, 0.698f);
            switch (load)
            {
                case PalletLoad.LargeCrate: return new Vector3(1.27f, 1.093f, 1.229f);
                case PalletLoad.StandardCrate: return new Vector3(0.71f, 1.029f, 1.27f);
                case PalletLoad.SmallCrate: return new Vector3(0.462f, 1.056f, 0.626f);
                case PalletLoad.LargePackage: return new Vector3(1.436f, 0.968f, 1.46f);
                case PalletLoad.MediumPackage: return new Vector3(0.698f, 1.016f, 1.216f);
                case PalletLoad.StandardPackage: return new Vector3(1.866f, 1.066f, 0.606f);
                case PalletLoad.SmallPackage: return new Vector3(1.466f, 1.066f, 0.406f);
                default: return Vector3.zero;
            }
        }

        /// <summary>
        /// Matches a box size to wanted extents by trying all six axis orders and keeping the
        /// lowest total absolute error, with the first order listed winning ties. Returns which
        /// wanted axis (0 = x, 1 = y, 2 = z) the size's z and y axes map to; for example, size (1,
        /// 2, 3) against (3, 2, 1) gives (0, 1).
        /// </summary>
        public static (int depth, int height) LoadAxes(Vector3 size, Vector3 want)
        {
            int[] best = null; float bestError = float.MaxValue;
            foreach (int[] order in new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 1 }, new[] { 1, 0, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 }, new[] { 2, 1, 0 } })
            {
                float e = Math.Abs(size[order[0]] - want.x) + Math.Abs(size[order[1]] - want.y) + Math.Abs(size[order[2]] - want.z);
                if (e < bestError) { bestError = e; best = order; }
            }
            return (Array.IndexOf(best, 2), Array.IndexOf(best, 1));
        }

        /// <summary>
        /// Slot offsets on a half pallet; large loads have no slots there.
        /// </summary>
        public static Vector3[] LoadSlots(PalletLoad load, bool half)
        {
            if (!half) return LoadSlots(load);
            switch (load)
            {
                case PalletLoad.StandardCrate:
                case PalletLoad.MediumPackage:
                case PalletLoad.StandardPackage:
                case PalletLoad.SmallPackage: return new[] { Vector3.zero };
                case PalletLoad.SmallCrate: return new[] { new Vector3(-0.478f, 0, 0), Vector3.zero, new Vector3(0.478f, 0, 0) };
                default: return new Vector3[0];
            }
        }

        public static Vector3[] LoadSlots(PalletLoad load)
        {
            switch (load)
            {
                case PalletLoad.LargeCrate:
                case PalletLoad.LargePackage: return new[] { Vector3.zero };
                case PalletLoad.StandardCrate: return new[] { new Vector3(-0.36f, 0, 0), new Vector3(0.36f, 0, 0) };
                // Three columns by two rows, six slots.
                case PalletLoad.SmallCrate: return new[] { -0.478f, 0f, 0.478f }.SelectMany(x => new[] { new Vector3(x, 0, -0.32f), new Vector3(x, 0, 0.32f) }).ToArray();
                case PalletLoad.MediumPackage: return new[] { new Vector3(-0.352f, 0, 0), new Vector3(0.352f, 0, 0) };
                case PalletLoad.StandardPackage: return new[] { new Vector3(0, 0, -0.31f), new Vector3(0, 0, 0.31f) };
                case PalletLoad.SmallPackage: return new[] { new Vector3(0, 0, -0.42f), Vector3.zero, new Vector3(0, 0, 0.42f) };
                default: return new Vector3[0];
            }
        }

        /// <summary>
        /// Matches KiciaPoleBundles (6) when shared and VendorPoleBundles (9) otherwise.
        /// </summary>
        public static int PoleBundlesAt(bool shared) { return shared ? 6 : 9; }
        public static int PoleColumnsAt(bool shared) { return shared ? 3 : 3; }
    }
}
