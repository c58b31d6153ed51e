/*
 * Pure calculation rules for cargo condition, tarps, custom planks and poles, snapping, floating
 * and lumber pallets, collected in one static class with no state of its own. Cargo health runs
 * through AdvanceCondition, which combines immersion, rain, cover, cloud, hour and lantern inputs
 * into damage or drying capped by a ceiling. Plank and pole sizes are packed into a single float
 * code by PlankCode and PoleCode and unpacked by PlankDecode, PoleDiameterSteps and PoleLengthOf.
 * Group membership is packed into three whole-number floats by GroupWrite and read back by
 * GroupRead. Snap, rest and float helpers answer geometric questions from positions, half sizes
 * and axes the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CalneNia
{
    /// <summary>
    /// Its methods write no fields, so each result depends only on the arguments, the constants and
    /// the readonly tables, and calls may come in any order.
    /// </summary>
    public static class Rules
    {
        /// <summary>
        /// Eleven descending breakpoints read by CrackCut: entry 0 belongs to 1% damage and entry
        /// n, for n from 1 to 10, to n×10% damage. Because the entries fall, CrackCut's result
        /// falls as damage rises.
        /// </summary>
        private static readonly float[] CrackCuts = new[] {
            0.847100f, 0.572500f, 0.482400f, 0.380400f, 0.294100f, 0.227500f,
            0.164700f, 0.109800f, 0.074500f, 0.047100f, 0.035300f,
        };

        /// <summary>
        /// The upper bound is applied first, so when lo exceeds hi the result is lo. A NaN x comes
        /// back as NaN, since Math.Min and Math.Max return NaN for a NaN argument.
        /// </summary>
        public static double Clamp(double x, double lo, double hi) => Math.Max(lo, Math.Min(hi, x));

        private static int Clamp(int x, int lo, int hi) => x < lo ? lo : x > hi ? hi : x;

        /// <summary>
        /// Uses banker's rounding, so 2.5 gives 2 and 3.5 gives 4. The checked cast throws
        /// OverflowException for NaN or for values outside the int range, rather than wrapping.
        /// </summary>
        public static int Round(double x) => checked((int)Math.Round(x, MidpointRounding.ToEven));

        /// <summary>
        /// A saved hour of zero or less counts as nothing saved. Otherwise the save is stale when
        /// the two hours differ by more than 0.01: saved 13.5 against game 13.505 is not stale,
        /// against 13.52 it is.
        /// </summary>
        public static bool StaleSave(double savedHour, double gameHour) =>
            savedHour > 0 && Math.Abs(savedHour - gameHour) > 0.01;

        /// <summary>
        /// Damage of zero or less returns 2, which lies above every table entry. Otherwise damage
        /// is capped at 100% and the result is interpolated linearly between neighbouring CrackCuts
        /// entries.
        /// </summary>
        public static float CrackCut(int damagePercent) {
            if (damagePercent <= 0) return 2f;
            float f = Mathf.Min(100, damagePercent) / 100f;
            // From 1% to 10% the result runs from entry 0 to entry 1, so 1% gives CrackCuts[0] and
            // 10% gives CrackCuts[1].
            if (f <= 0.1f) return CrackCuts[0] + (CrackCuts[1] - CrackCuts[0]) * (f - 0.01f) / 0.09f;
            float x = f * 10f;
            // Above 10%, each tenth is one cell. For 35%, x is 3.5 and cell is 3, giving the
            // midpoint of 0.3804 and 0.2941, which is 0.33725. At 100%, x is 10 but cell is capped
            // at 9, so the result is exactly CrackCuts[10] and the index never passes the end of
            // the table.
            int cell = Mathf.Min(9, (int)x);
            return CrackCuts[cell] + (CrackCuts[cell + 1] - CrackCuts[cell]) * (x - cell);
        }

        /// <summary>
        /// The match is exact and case-sensitive. Any other mesh, including null, returns -1.
        /// </summary>
        public static int CrackGrain(string mesh) {
            if (mesh == "crate") return 0;
            if (mesh == "huge_crate" || mesh == "very_big_crate") return 51;
            return -1;
        }

        /// <summary>
        /// Health is clamped to 0–100 before the test. Exempt goods always give 1. Alcohol gives 1
        /// at any health above 0 and 0.1 at exactly 0. Other goods give 1 from 90 up and 0.1 +
        /// health/100 below, so health 50 gives 0.6 and health 0 gives 0.1.
        /// </summary>
        public static double ConditionFactor(double health, bool alcohol, bool exempt = false)
        {
            health = Clamp(health, 0, 100);
            if (exempt || (alcohol ? health > 0 : health >= 90)) return 1;
            return alcohol ? 0.1 : 0.1 + health / 100;
        }

        /// <summary>
        /// Ruined is a strict comparison, so health of exactly 19.5 is not ruined. AdvanceCondition
        /// never dries ruined cargo.
        /// </summary>
        public const float RuinedCondition = 19.5f;

        public static bool Ruined(double health) => health < RuinedCondition;

        public const float DryingCeiling = 80f;
        public const float LuxuryDryingCeiling = 50f;

        /// <summary>
        /// Goods whose row has the Luxury price profile dry only up to 50. Every other good dries
        /// up to 80, and so does a good with no row or no profile, because GetValueOrDefault then
        /// yields the enum's zero value.
        /// </summary>
        public static float Ceiling(int good)
        {
            var row = Content.Good(good);
            return row != null && row.Profile.GetValueOrDefault() == PriceProfile.Luxury ? LuxuryDryingCeiling : DryingCeiling;
        }

        /// <summary>
        /// Comparing with true turns a missing row into false instead of a null bool.
        /// </summary>
        public static bool CargoGood(int good) => Content.Good(good)?.Cargo == true;

        public const float RainThreshold = 0.1f;
        /// <summary>
        /// NaN, infinity, negative values and anything below 0.1 all count as no rain. A raw value
        /// of 0.05 gives 0 and 0.1 stays 0.1, since the test is strictly below.
        /// </summary>
        public static float EffectiveRain(float raw) =>
            double.IsNaN(raw) || double.IsInfinity(raw) || raw < RainThreshold ? 0f : raw;

        /// <summary>
        /// A rain value equal to RainAtImmersionRate on fully exposed cargo costs as much per hour
        /// as immersion, which is 12.5 health. ClearDayDryingPerHour is the daytime clear-sky rate
        /// that OpenDryingPerHour scales down.
        /// </summary>
        public const double ImmersionPerHour = 12.5;
        public const double RainAtImmersionRate = 8;
        public const double ImmersionStart = 0.14;
        public const double ClearDayDryingPerHour = 1.4457831325301205;
        /// <summary>
        /// Exposure is clamped to 0–1, so fully covered cargo (exposure 0) does not dry here unless
        /// AdvanceCondition passes a larger lantern value.
        /// </summary>
        public static double DryingPerHour(double exposed, double clouds, double hour) =>
            Clamp(exposed, 0, 1) * OpenDryingPerHour(clouds, hour);

        /// <summary>
        /// Daytime is 6 ≤ hour &lt; 17. Clouds above 2 cut daytime drying to 75% and night drying
        /// to 50%; a clear night dries at 75%. A cloudy day and a clear night therefore both come
        /// to about 1.084 per hour, and a cloudy night to about 0.723.
        /// </summary>
        public static double OpenDryingPerHour(double clouds, double hour) =>
            ClearDayDryingPerHour *
            (hour >= 6 && hour < 17
                ? clouds > 2 ? 0.75 : 1
                : clouds > 2 ? 0.5 : 0.75);

        /// <summary>
        /// A lantern helps drying only within HalfLight, a fifth of its range.
        /// </summary>
        public const double HalfLight = 0.2;
        public const int LanternCoverLeast = 20, LanternCoverMost = 90, LanternCoverDefault = 70, BigLanternCoverLess = 20, BigLanternPrefab = 133;
        /// <summary>
        /// The option is clamped to 20–90 before the big-lantern reduction, so a big lantern can
        /// report as little as 0. For example, option 70 big gives 50, option 10 small gives 20,
        /// and option 95 big gives 70.
        /// </summary>
        public static int LanternCover(int option, bool big) =>
            Math.Min(LanternCoverMost, Math.Max(LanternCoverLeast, option)) - (big ? BigLanternCoverLess : 0);

        public const float WaterHoldSeconds = 10;

        public const int OpenedBarrelPrice = 25;
        /// <summary>
        /// TarpFullHealth also serves as the 0–100 cap for fragile damage, intact factors and the
        /// water hint percent further down. TarpRainShipCap caps the sum in ShipTarpRain.
        /// </summary>
        public const float TarpFullHealth = 100f, TarpWearPerDay = 10f, TarpRainPerArea = 0.006281407f, TarpRainShipCap = 0.2f;
        /// <summary>
        /// TarpWeathered and TarpCode are accepted only as inputs. TarpChoice maps them to
        /// TarpDefault and TarpCustom, so they never appear in TarpColourChoices.
        /// </summary>
        public const string TarpDefault = "Default gray", TarpCustom = "Custom Color", TarpWeathered = "Weathered grey", TarpCode = "Colour code";
        /// <summary>
        /// TarpClaim treats candidates within TarpTie of the best area as tied. The PlankRepair
        /// constants bound and step PlankRepairPercent.
        /// </summary>
        public const float TarpTie = 0.01f;
        public const double PlankRepairLeast = 0.5, PlankRepairMost = 10, PlankRepairStep = 0.5;

        /// <summary>
        /// Returns the share of drying that lantern light adds: 1 minus cover/100 inside the lit
        /// radius, and 0 outside it or when the range is not positive. With cover 70, range 10 and
        /// distance 1.5, the point lies inside the radius of 2, so the result is 0.3.
        /// </summary>
        public static double LanternDrying(int cover, double distance, double range) =>
            range > 0 && distance <= HalfLight * range ? 1 - Clamp(cover, 0, 100) / 100.0 : 0;
        /// <summary>
        /// Both tables are indexed by an option choice and clamped at the ends. A drying speed of 0
        /// in slot 0 means follow the water damage speed, as handled in DryingSpeed.
        /// </summary>
        public static readonly double[] WaterDamageSpeeds = { 0.25, 0.5, 0.75, 1 };
        public static readonly double[] DryingSpeeds = { 0, 1, 1.5, 2, 2.5, 3 };
        public static readonly Color WetOutlineColor = new Color(0.05f, 0.15f, 0.75f);
        public static readonly Color DryingOutlineColor = new Color(1f, 0.75f, 0.1f);
        /// <summary>
        /// The 1-based position of each name is the sail colour number that TarpColourOf reports
        /// and the plank colour index that PlankColourOf stores. TarpColourChoices and
        /// PlankColourChoices read this array while static fields are initialised in text order, so
        /// it has to stay declared above them.
        /// </summary>
        public static readonly string[] SailColourNames = {
            "Grey", "Brick red", "Terracotta", "Umber", "Plum", "Dark red", "Ochre", "Sand", "Light blue", "Blue", "Navy", "Light grey",
            "Pale rose", "Sage", "Slate", "Dusty brown", "Charcoal", "White", "Grey teal", "Sky blue", "Turquoise", "Green", "Pink", "Lavender",
        };
        /// <summary>
        /// Layout: index 0 is the default, indices 1–24 are "Sail colour n: Name" and the last
        /// index, 25, is custom. TarpSailColour relies on this layout to convert an index into a
        /// sail number or a custom flag.
        /// </summary>
        public static readonly string[] TarpColourChoices = new[] { TarpDefault }
            .Concat(SailColourNames.Select((n, i) => "Sail colour " + (i + 1) + ": " + n))
            .Concat(new[] { TarpCustom }).ToArray();
        /// <summary>
        /// This is the depth past which PointLift stops growing. Its cube is SurfaceFloat³ ×
        /// FloatPerLb, about 12.42, which is the largest depth factor any single float point can
        /// reach.
        /// </summary>
        public static readonly float LiftDepth = SurfaceFloat * (float)Math.Pow(FloatPerLb, 1.0 / 3);
        /// <summary>
        /// The 26 texture names share their index with the 26 rows of PlankBoards. PoleUv uses a
        /// texture index taken from here directly as the PlankBoards index, and PlankTextureLoad
        /// accepts indices 0–25.
        /// </summary>
        public static readonly string[] PlankTextureNames = {
            "Default", "Dhow hull", "Dhow inner hull", "Dhow frame", "Sanbuq hull", "Sanbuq inner hull", "Sanbuq frame",
            "Baghlah hull", "Baghlah deck", "Baghlah frame", "Cog hull", "Cog inner hull", "Cog frame",
            "Brig hull", "Brig inner hull", "Brig frame", "Kakam hull", "Kakam inner hull", "Kakam frame",
            "Junk hull", "Junk inner hull", "Junk frame", "Jong hull", "Jong cabin wall", "Jong deck", "Jong frame",
        };
        /// <summary>
        /// Same layout as the tarp list: index 0 is "Default", 1–24 are the sail colours and the
        /// last entry is "Custom Color". PlankColourOf uses the index itself as the stored colour
        /// number for sail colours.
        /// </summary>
        public static readonly string[] PlankColourChoices = new[] { PlankDefault }
            .Concat(SailColourNames.Select((n, i) => "Sail colour " + (i + 1) + ": " + n))
            .Concat(new[] { "Custom Color" }).ToArray();
        /// <summary>
        /// Row 0 is empty (null strings, zero coordinates), and PoleBoard rejects index 0 so it is
        /// never read for texture coordinates. Each other row holds a boat name, a part number
        /// matching the PlankPart constants, a texture name, a detail flag, a UV origin (u, v), the
        /// UV step for one default plank length (au, av) and the UV step for one default plank
        /// width (cu, cv), all of which PlankBoardUv reads.
        /// </summary>
        public static readonly PlankBoard[] PlankBoards = {
            default(PlankBoard),
            new PlankBoard("dhow small", 1, "dhow small paint", false, 0.4934082f, 0.1962891f, 0f, 0.03124639f, 0.009521484f, 0f),
            new PlankBoard("dhow small", 1, "dhow small paint", false, 0.2900391f, 0.1474609f, 0f, 0.03151711f, 0.008911133f, 0f),
            new PlankBoard("dhow small", 0, "dhow small paint", false, 0.1240234f, 0.3710938f, 0f, 0.03153408f, 0.005859375f, 0f),
            new PlankBoard("dhow medium", 1, "dhow medium paint", false, 0.1834717f, 0.5566406f, 0f, 0.01517879f, 0.00390625f, 0f),
            new PlankBoard("dhow medium", 1, "dhow medium paint", false, 0.4890137f, 0.4394531f, 0f, 0.01518684f, 0.004760742f, 0f),
            new PlankBoard("dhow medium", 0, "dhow medium paint", false, 0.1933594f, 0.9091797f, 0f, 0.01518631f, 0.002929688f, 0f),
            new PlankBoard("dhow large", 1, "dhow large_hull_exterior_paint_Albedo", true, 0.312147f, 0.2567776f, 0.02796964f, 0.02732384f, 0.007349407f, -0.00752311f),
            new PlankBoard("dhow large", 2, "dhow large_hull_paint_Albedo", true, 0.2727051f, 0.3417969f, 0f, 0.0285257f, 0.007568359f, 0f),
            new PlankBoard("dhow large", 0, "dhow large_trim_paint_Albedo", false, 0.6308594f, 0.1923828f, 0f, 0.02335704f, 0.004882812f, 0f),
            new PlankBoard("medi small", 1, "medi small paint Diffuse Color", true, 0.0814209f, 0.2011719f, 0f, 0.02478438f, 0.005859375f, 0f),
            new PlankBoard("medi small", 1, "medi small paint Diffuse Color", true, 0.4034424f, 0.2539062f, 0f, 0.02497545f, 0.006469727f, 0f),
            new PlankBoard("medi small", 0, "medi small paint Diffuse Color", true, 0.002929688f, 0.9082031f, 0f, 0.02471389f, 0.004882812f, 0f),
            new PlankBoard("medi medium", 1, "medi medium paint Diffuse Color", true, 0.7121582f, 0.796875f, 0f, 0.01535103f, 0.003540039f, 0f),
            new PlankBoard("medi medium", 1, "medi medium paint Diffuse Color", true, 0.6650391f, 0.3691406f, 0f, 0.01533322f, 0.004760742f, 0f),
            new PlankBoard("medi medium", 0, "medi medium paint Diffuse Color", true, 0.0078125f, 0.9023438f, 0f, 0.01536935f, 0.002929688f, 0f),
            new PlankBoard("junk small", 1, "junk small paint Diffuse Color", true, 0.5539551f, 0.1630859f, 0f, 0.02957153f, 0.008300781f, 0f),
            new PlankBoard("junk small", 1, "junk small paint Diffuse Color", true, 0.1914062f, 0.3562012f, 0.03042474f, 0f, 0f, -0.008789062f),
            new PlankBoard("junk small", 0, "junk small paint Diffuse Color", true, 0.00390625f, 0.1123047f, 0f, 0.03095127f, 0.005859375f, 0f),
            new PlankBoard("junk medium", 1, "junk medium paint Diffuse Color", true, 0.2492676f, 0.3105469f, 0f, 0.01501687f, 0.002685547f, 0f),
            new PlankBoard("junk medium", 1, "junk medium paint Diffuse Color", true, 0.4675293f, 0.2802734f, 0f, 0.01623611f, 0.004516602f, 0f),
            new PlankBoard("junk medium", 0, "junk medium paint Diffuse Color", true, 0.004882812f, 0.3935547f, 0f, 0.01663461f, 0.002929688f, 0f),
            new PlankBoard("junk large", 1, "junk large_Z hull_Albedo", true, 0.4216309f, 0.6611328f, 0f, 0.02751183f, 0.008789062f, 0f),
            new PlankBoard("junk large", 2, "junk large_Z planks_Albedo", false, 0.1611328f, 0.5524902f, 0.02175174f, 0f, 0f, -0.005615234f),
            new PlankBoard("junk large", 5, "junk large_Z floor_Albedo", true, 0.1464844f, 0.6186523f, 0.02541976f, 0f, 0f, -0.006103516f),
            new PlankBoard("junk large", 0, "junk large_Z trim_Albedo", false, 0.001953125f, 0.8837891f, 0f, 0.01944474f, 0.00390625f, 0f),
        };
        /// <summary>
        /// Out-of-range choices are clamped to the ends: -3 gives 0.25 and 7 gives 1.
        /// </summary>
        public static double WaterDamageSpeed(int choice) =>
            WaterDamageSpeeds[Math.Max(0, Math.Min(WaterDamageSpeeds.Length - 1, choice))];
        /// <summary>
        /// Choice 0 maps to a table speed of 0, and then drying runs at the water damage speed.
        /// Choice 0 with damage speed 0.5 gives 0.5, while choice 3 gives 2.
        /// </summary>
        public static double DryingSpeed(int choice, double waterDamageSpeed)
        {
            double s = DryingSpeeds[Math.Max(0, Math.Min(DryingSpeeds.Length - 1, choice))];
            return s <= 0 ? waterDamageSpeed : s;
        }

        /// <summary>
        /// Wetting always wins over drying. Immersion and rain lower health in proportion to
        /// elapsed hours, and only fully dry, uncovered-from-rain conditions raise it, up to the
        /// ceiling. The lantern value replaces exposure for drying only when it is larger, so
        /// covered cargo near a lantern can still dry while its rain damage keeps using the real
        /// exposure.
        /// </summary>
        public static float AdvanceCondition(float health, double gameHours, bool noDry, bool waterContact, bool damagingWater, double rain, bool coverKnown, double exposed, double clouds, double hour, float ceiling = DryingCeiling, double damageSpeed = 1, double dryingSpeed = 1, double lantern = 0)
        {
            // Negative elapsed time counts as zero, so a clock that runs backwards never changes
            // health.
            gameHours = Math.Max(0, gameHours);
            // Rain damage counts only when cover is known; immersion counts regardless of cover.
            double waterDamage = (damagingWater ? ImmersionPerHour : 0) +
                (coverKnown ? RainDamagePerHour(rain, exposed) : 0);
            double waterDamageSpeed = Math.Max(0, damageSpeed);
            // Example: immersed for 2 hours with rain 4, exposure 0.5 and damage speed 0.5. Rain
            // adds 12.5×4/8×0.5 = 3.125, for a total of 15.625 per hour, halved to 7.8125. The
            // item loses 15.625 health, so 80 becomes 64.375. Health never goes below 0.
            if (waterDamage * waterDamageSpeed > 0)
                return (float)Math.Max(0, health - gameHours * (waterDamage * waterDamageSpeed));
            // With damage speed 0 the item is still wet, so health holds instead of falling into
            // the drying branch below.
            if (damagingWater || coverKnown && RainDamagePerHour(rain, exposed) > 0)
                return health;
            // Drying needs no water contact, no rain at all (even rain that cover keeps off),
            // drying allowed, cover known, cargo not ruined and health below the ceiling. Health
            // already above the ceiling is left as it is and not pulled down.
            if (!(waterContact || rain > 0 || noDry || !coverKnown) && !Ruined(health) && health < ceiling)
                return (float)Math.Min(ceiling, health + gameHours *
                    DryingPerHour(Math.Max(exposed, lantern), clouds, hour) * Math.Max(0, dryingSpeed));
            return health;
        }
        /// <summary>
        /// Scales immersion damage by rain relative to RainAtImmersionRate and by clamped exposure.
        /// Rain 8 fully exposed gives 12.5 per hour; rain 2 at exposure 0.4 gives 1.25.
        /// </summary>
        public static double RainDamagePerHour(double rain, double exposed) =>
            ImmersionPerHour * Math.Max(0, rain) / RainAtImmersionRate * Clamp(exposed, 0, 1);

        /// <summary>
        /// Uses the same condition under which AdvanceCondition holds health still at zero damage
        /// speed, so it reports wetting whatever the damage speed is set to.
        /// </summary>
        public static bool WettingNow(bool damagingWater, double rain, bool coverKnown, double exposed) =>
            damagingWater || coverKnown && rain > 0 && exposed > 0;

        /// <summary>
        /// A full count of zero or less never counts as opened.
        /// </summary>
        public static bool Opened(float units, float full) => full > 0 && units < full;

        public static bool OutOfTrade(bool opened, float health) => opened && health <= 0;

        /// <summary>
        /// Builds up to four hint lines, one for each non-negative value plus a Respondentia line
        /// for loans, and prefixes enough newlines to push them below both the item's description
        /// and the game's look text. If no line is produced it returns an empty string. Numbers are
        /// formatted with the invariant culture so the digits never depend on the player's locale.
        /// </summary>
        public static string HintSuffix(string description, string lookText, int percent, bool loan, int cover = -1, int damage = -1)
        {
            var lines = new List<string>(3);
            if (percent >= 0) lines.Add("Water Damage: " + percent.ToString(CultureInfo.InvariantCulture) + "%");
            if (cover >= 0) lines.Add("Cover: " + cover.ToString(CultureInfo.InvariantCulture) + "%");
            if (damage >= 0) lines.Add("Cargo Damage: " + damage.ToString(CultureInfo.InvariantCulture) + "%");
            if (loan) lines.Add("Respondentia");
            if (lines.Count == 0) return "";
            int lookLines = TextLines(lookText);
            int ownLines = TextLines(description);
            // The base gap covers the extra look-text lines, and every hint line beyond two adds
            // one more newline.
            int gap = Math.Max(1, lookLines - ownLines + 1) + Math.Max(0, lines.Count - 2);
            // When the look text has two or more lines, a larger floor applies. Example: two hint
            // lines, a 3-line look text and a 1-line description give a base of 3, then 3 + 1 +
            // (12/3 = 4) − 1 + 1 = 8, so eight newlines come before the hint lines.
            if (lookLines >= 2)
                gap = Math.Max(gap, 3 + (lines.Count - 1) + ((lookLines - 2) * 10 + 2) / 3 - Math.Max(1, ownLines) + 1);
            return new string('\n', gap) + string.Join("\n", lines);
        }

        /// <summary>
        /// Counts newline characters plus one, so "a\n" counts 2 lines because the trailing newline
        /// opens an empty one. Null and empty both count 0.
        /// </summary>
        private static int TextLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int n = 1;
            foreach (char ch in text)
                if (ch == '\n') n++;
            return n;
        }

        /// <summary>
        /// Non-finite or negative inputs count as 0 and the sum is capped at 100, so a tarp at 70
        /// plus a pack at 45 gives 100.
        /// </summary>
        public static float RepairedHealth(float tarp, float pack) =>
            Math.Min(TarpFullHealth, Math.Max(0f, Finite(tarp)) + Math.Max(0f, Finite(pack)));

        /// <summary>
        /// While wearing, health drops by TarpWearPerDay for each unit of clock difference, and a
        /// clock moving backwards causes no wear. Example: start 90 with 2.5 units elapsed gives
        /// 65. A non-finite start health counts as 0, and the result is clamped to 0–100.
        /// </summary>
        public static float TarpHealth(float startHealth, double startClock, double now, bool wearing) =>
            (float)Clamp(wearing ? Finite(startHealth) - TarpWearPerDay * Math.Max(0, now - startClock) : Finite(startHealth), 0, 100);

        private static float Finite(float x) => float.IsNaN(x) || float.IsInfinity(x) ? 0f : x;

        /// <summary>
        /// Rain taken by one tarp grows with its top area and with sky exposure clamped to 0–1.
        /// Negative or non-finite inputs contribute nothing.
        /// </summary>
        public static float TarpRain(float topArea, float sky) =>
            TarpRainPerArea * Math.Max(0f, Finite(topArea)) * Math.Max(0f, Math.Min(1f, Finite(sky)));

        /// <summary>
        /// Sums the non-negative finite cuts of every tarp on a ship and caps the total at
        /// TarpRainShipCap. An empty sequence gives 0.
        /// </summary>
        public static float ShipTarpRain(IEnumerable<float> cuts) =>
            Math.Min(TarpRainShipCap, cuts.Sum(c => Math.Max(0f, Finite(c))));

        /// <summary>
        /// Maps the two alias strings to their current entries and turns anything unknown, null
        /// included, into the default. Since IndexOf returns -1 for a missing value and 0 for the
        /// default itself, both cases fall to TarpDefault.
        /// </summary>
        public static string TarpChoice(string value)
        {
            if (value == TarpWeathered) return TarpDefault;
            if (value == TarpCode) return TarpCustom;
            return Array.IndexOf(TarpColourChoices, value) <= 0 ? TarpDefault : value;
        }

        /// <summary>
        /// Returns -1 for the default, -2 for custom, and otherwise the 0-based sail colour, so
        /// "Sail colour 3: Terracotta" at index 3 gives 2.
        /// </summary>
        public static int TarpSailColour(string choice)
        {
            int i = Array.IndexOf(TarpColourChoices, TarpChoice(choice));
            if (i <= 0) return -1;
            return i == TarpColourChoices.Length - 1 ? -2 : i - 1;
        }

        /// <summary>
        /// Trims the code and adds a leading '#' when it is missing, so "ff8800" becomes "#ff8800"
        /// and null becomes "#". It does not check that the digits are valid hex.
        /// </summary>
        public static string TarpCodeText(string code)
        {
            string text = (code ?? "").Trim();
            return text.StartsWith("#", StringComparison.Ordinal) ? text : "#" + text;
        }

        /// <summary>
        /// Produces the stored colour text: empty for the default, the upper-cased code for custom
        /// (" a1b2c3" becomes "#A1B2C3") and the 1-based sail number as text otherwise.
        /// </summary>
        public static string TarpColourOf(string choice, string code)
        {
            int sail = TarpSailColour(choice);
            if (sail == -1) return "";
            if (sail == -2) return TarpCodeText(code).ToUpperInvariant();
            return (sail + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// If the current colour differs from the configured one, the configured colour is applied.
        /// If it already matches, the choice moves to the next list entry and wraps after custom
        /// back to the default. Example: configured "Sail colour 3" with current "" returns "3";
        /// with current "3" it returns "4" and sets nextChoice to "Sail colour 4: Umber".
        /// nextChoice is always a canonical list entry.
        /// </summary>
        public static string NextTarpColour(string colour, string choice, string code, out string nextChoice)
        {
            nextChoice = TarpChoice(choice);
            string wanted = TarpColourOf(nextChoice, code);
            if (colour != wanted) return wanted;
            nextChoice = TarpColourChoices[(Array.IndexOf(TarpColourChoices, nextChoice) + 1) % TarpColourChoices.Length];
            return TarpColourOf(nextChoice, code);
        }

        /// <summary>
        /// Sides are rounded to tenths and sorted before hashing, so the order in which they are
        /// passed does not change the seed. For sides {1.0, 0.5} the sorted values 5 and 10 give
        /// (17×31+5)×31+10 = 16502, and the same for {0.5, 1.0}.
        /// </summary>
        public static int TearSeed(float[] sides)
        {
            int seed = 17;
            foreach (int side in sides.Select(x => (int)Math.Round(x * 10f)).OrderBy(x => x))
                seed = seed * 31 + side;
            return seed;
        }

        /// <summary>
        /// Each tuple holds an area, a preferred flag and a tie-break value. Only entries within
        /// TarpTie of the largest area compete. Among them a preferred entry beats one that is not
        /// preferred, then the smaller third value wins, and remaining ties keep the earlier index.
        /// Example: (0.50, false, 2), (0.495, true, 5), (0.40, true, 0) gives index 1, because the
        /// first two tie and the second is preferred. Null or empty input gives -1.
        /// </summary>
        public static int TarpClaim(IList<(float, bool, float)> c)
        {
            if (c == null || c.Count == 0) return -1;
            float top = c.Max(x => x.Item1);
            int best = -1;
            for (int i = 0; i < c.Count; i++) {
                if (c[i].Item1 < top - TarpTie) continue;
                if (best < 0 || c[i].Item2 && !c[best].Item2 || c[i].Item2 == c[best].Item2 && c[i].Item3 < c[best].Item3)
                    best = i;
            }
            return best;
        }

        /// <summary>
        /// The percent shown is the health missing from 100, so health 62.4 shows 38.
        /// </summary>
        public static int WaterHintPercent(float health) =>
            Mathf.RoundToInt(TarpFullHealth - Mathf.Clamp(health, 0f, TarpFullHealth));

        public static bool FragileGood(int good) => Content.Good(good)?.Fragile ?? false;

        /// <summary>
        /// Every unit of added hull damage counts as 250 impact, and the total is capped at 100.
        /// Impact 10 plus hull 0.02 gives 15.
        /// </summary>
        public static float FragileDamage(float impact, float hullAdded) =>
            Math.Min(TarpFullHealth, Math.Max(0f, impact) + Math.Max(0f, hullAdded) * 250f);

        public static int DamagePercent(float impact) => Mathf.RoundToInt(Mathf.Clamp(impact, 0f, TarpFullHealth));

        /// <summary>
        /// Impact is clamped to 0–100, so impact 30 leaves 0.7 intact and impact 150 leaves 0.
        /// </summary>
        public static float IntactFactor(float impact) =>
            (TarpFullHealth - Mathf.Clamp(impact, 0f, TarpFullHealth)) / TarpFullHealth;

        /// <summary>
        /// With a known boat price and lumber value, the plank count grows with price and capacity
        /// and shrinks as lumber gets dearer. Price 2000, capacity 40 and lumber value 128 give
        /// 70×4/1 = 280. Without them the count is capacity/120, so capacity 300 gives 2.5, which
        /// rounds to 3. Anything below 1.5, or NaN, gives 1, and the count is capped at one
        /// million.
        /// </summary>
        public static int PlanksPerPercent(int boatPrice, double capacity, double lumberValue)
        {
            double planks = boatPrice > 0 && lumberValue > 0
                ? boatPrice * 3.5 * 0.01 * capacity * 0.1 / (lumberValue / 128)
                : capacity / 120;
            if (double.IsNaN(planks) || planks < 1.5) return 1;
            return (int)Math.Min(1e6, Math.Round(planks, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Snaps to half-percent steps, rounding halves up, then clamps to 0.5–10. So 1.26 gives
        /// 1.5, 0.75 gives 1, 0.2 gives 0.5 and 12 gives 10. NaN gives 0.5.
        /// </summary>
        public static double PlankRepairPercent(double percent) =>
            double.IsNaN(percent) ? PlankRepairLeast :
            Math.Max(PlankRepairLeast, Math.Min(PlankRepairMost, Math.Round(percent / PlankRepairStep, MidpointRounding.AwayFromZero) * PlankRepairStep));

        /// <summary>
        /// Shows at most one decimal and drops a trailing zero, so 2 gives "2" and 1.5 gives "1.5".
        /// </summary>
        public static string PercentText(double percent) => percent.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// Water counts as damaging once its depth reaches 14% of the cargo height, so cargo 1.0
        /// high needs a depth of at least 0.14. A zero height or zero depth never damages.
        /// </summary>
        public static bool DamagingImmersion(double depth, double cargoHeight) =>
            cargoHeight > 0 && depth > 0 && depth >= cargoHeight * ImmersionStart;

        public const float CrestDragUp = 3, CrestRighting = 8;

        /// <summary>
        /// FloatPerLb and SurfaceFloat are used only to fix LiftDepth.
        /// </summary>
        public const float FloatPerLb = 1.25f;

        public const float SurfaceFloat = 2.15f;
        /// <summary>
        /// GroupUp keeps a local up only while its y component is below GroupUpKept. BoxRests
        /// requires the lower box's most vertical axis to have y of at least RestUp.
        /// </summary>
        public const float GroupUpKept = 0.7071068f;
        public const int RodFloatPoints = 3;
        public const float CrestNormalStep = 0.1f, RestUp = 0.7071f;
        public const float LieFacing = 0.05f;

        /// <summary>
        /// Side contact in Rides and BoxSide allows a SideGap separation, long axes up to SideTurn
        /// degrees apart, and needs at least SideOverlap of overlap along the long axis.
        /// </summary>
        public const float SideGap = 0.03f, SideTurn = 10, SideOverlap = 0.05f;

        /// <summary>
        /// Group kinds stored in GroupRecord.kind. Zero means no group, and it is what GroupRead
        /// returns for any record it cannot read.
        /// </summary>
        public const int GroupNone = 0, GroupRider = 1, GroupBase = 2, GroupHeld = 3, GroupLoose = 4;
        /// <summary>
        /// GroupLinkTop (16383) is the largest leader number that fits under the rider mark.
        /// GroupWhole (2^24) keeps the first two group floats below the range where a float can no
        /// longer hold every integer exactly.
        /// </summary>
        public const int GroupLinkTop = (1 << 14) - 1, GroupWhole = 1 << 24;
        /// <summary>
        /// Each record kind is identified by an exact whole-number value in the third float. Rider
        /// values run from GroupRiderMark − 16383 up to GroupRiderMark and never meet the base,
        /// held or loose marks, and every mark is small enough to be exact in a float.
        /// </summary>
        public const float GroupRiderMark = -1048576, GroupBaseMark = -2097152,
            GroupHeldMark = -2097153, GroupLooseMark = -3145728;

        public const int PointerMask = -67713029;

        /// <summary>
        /// Port KiciaPort uses the lower rate: 20 versus 24 hundredths for a pallet and 10 versus
        /// 12 for a bundle.
        /// </summary>
        public static int WoodHundredths(bool pallet, int port) => pallet ? port == KiciaPort ? PalletHundredthsKicia : PalletHundredthsElsewhere : port == KiciaPort ? BundleHundredthsKicia : BundleHundredthsElsewhere;

        /// <summary>
        /// The multiplication is done in long so that large lumber counts cannot overflow, and the
        /// share is rounded up: 37 lumber at 12 hundredths is 4.44, which becomes 5.
        /// </summary>
        public static int WoodShare(int lumber, int hundredths) => (int)Math.Ceiling((long)lumber * hundredths / 100.0);

        public const float HalfMark = -645;

        /// <summary>
        /// Length codes 1–36 map to 0.5–4.0 m in steps of 0.1, and code 0 keeps the default length,
        /// which is why PlankLengthCodes is 37.
        /// </summary>
        public const float PlankMinLength = 0.5f, PlankMaxLength = 4, PlankLengthStep = 0.1f;

        /// <summary>
        /// Keeps HullHint's first two lines (progress and hull damage) and replaces the planks line
        /// with the snapped repair per plank. Progress 0.5, damage 0.0123 and percent 1.26 give
        /// "50%\nShip hull damage: 1.23%\nHull repaired per plank: 1.5%".
        /// </summary>
        public static string HullHintFixed(double progress, double damage, double percent) =>
            HullHint(progress, damage, 1).Split('\n')[0] + "\n" + HullHint(progress, damage, 1).Split('\n')[1] +
            "\nHull repaired per plank: " + PercentText(PlankRepairPercent(percent)) + "%";

        /// <summary>
        /// The oakum needed is capacity times damage, but never more than 1% of capacity, and 0.01
        /// of slack is allowed. Damage 0.05 with capacity 200 needs oakum of at least 1.99, while
        /// damage 0.004 needs 0.79. An undamaged hull is never reported as caulked.
        /// </summary>
        public static bool Caulked(double oakum, double damage, double capacity) =>
            capacity > 0 && damage > 0 && oakum + 0.01 >= Math.Min(0.01, damage) * capacity;

        public static string HullHint(double progress, double damage, int planks)
        {
            // 100% appears only when progress is complete, so a nearly finished repair shows 99.
            // The 0.0001 nudge offsets float error: 0.29×100 is 28.999999…, and the nudge makes it
            // 29 instead of 28. NaN or negative progress shows 0.
            int percent = progress >= 1 ? 100 : progress > 0 ? Math.Min(99, (int)Math.Floor(progress * 100 + 0.0001)) : 0;
            return percent + "%\nShip hull damage: " + (damage * 100).ToString("0.00", CultureInfo.InvariantCulture) +
                "%\nPlanks required to fix 1%: " + planks;
        }

        /// <summary>
        /// Maps the look flags to a look index. PlankCode clamps any look to 0–23, the range set by
        /// PlankLooks.
        /// </summary>
        public static int PlankLook(bool lumber, int i, int k, int j) =>
            lumber ? 8 + 4 * i + j : 4 * i + 2 * k + j;

        /// <summary>
        /// PlankLooks is the size of the innermost digit in every plank code.
        /// </summary>
        public const int PlankLooks = 4 + 4 + 4 * 2 * 2;

        /// <summary>
        /// Default plank dimensions in metres plus the default mass. Their length times width,
        /// 0.872 × 0.152 = 0.132544, is the divisor in PlankMass, so a default plank weighs exactly
        /// its base weight.
        /// </summary>
        public const float PlankLength0 = 0.872f, PlankWidth0 = 0.152f, PlankThickness = 0.045f, PlankMass0 = 5;
        public const int PlankLengthCodes = 37;
        /// <summary>
        /// Width steps −2 to 12 make 15 codes, and negative steps are stored as 13 and 14 by adding
        /// 15. The width is 0.152 × (1 + 0.25 × steps), so it runs from 0.076 m to 0.608 m.
        /// </summary>
        public const int PlankWidthCodes = 15;
        public const float PlankWidthStep = 0.25f;
        public const int PlankMinWidthSteps = -2, PlankMaxWidthSteps = 12;

        /// <summary>
        /// Grid sizes and thickness steps are multiples of 0.05 m. Grid 1–40 runs from 0.05 m to
        /// 2.0 m, and thickness step n gives 0.05n m, with 0 meaning the default 0.045 m.
        /// </summary>
        public const float PlankGridStep = 0.05f;
        public const int PlankMaxThickSteps = 40;
        public const int PlankGridSizes = 40, PlankOldGridSizes = 20;
        /// <summary>
        /// The first code layout holds grid and thickness values 0–20 (21 codes each). Thicknesses
        /// up to 40 need 41 codes, and grid sizes above 20 use the later layouts.
        /// </summary>
        public const int PlankGridCodes = 21, PlankThickCodes = 41;

        /// <summary>
        /// PlankCodeSpan (26640) covers one full block of look, length, width and end digits.
        /// PlankBaseSpan (1776) is the same block without the width digit, used by the grid layout.
        /// </summary>
        public const int PlankCodeSpan = 2 * PlankWidthCodes * PlankLengthCodes * PlankLooks;
        public const int PlankBaseSpan = 2 * PlankLengthCodes * PlankLooks;
        /// <summary>
        /// The first layout fills codes 0 to 11,748,239. The thick-only layout starts at
        /// 11,748,240, the grid layout at 12,281,040, and the top code is 15,193,679, which is
        /// still below 2^24, so every code is exact when stored as a float.
        /// </summary>
        public const int PlankOldTopCode = PlankGridCodes * PlankGridCodes * PlankCodeSpan - 1;

        public const int PlankThickStart = PlankOldTopCode + 1;
        public const int PlankGridStart = PlankThickStart + (PlankThickCodes - PlankGridCodes) * PlankCodeSpan,
            PlankTopCode = PlankGridStart + PlankGridSizes * PlankThickCodes * PlankBaseSpan - 1;

        public const int PlankBundleCount = 8;
        public const float PlankBundleMass = 40f;
        /// <summary>
        /// WoodLeast is the smallest weight any plank, pole or bundle can report.
        /// </summary>
        public const float WoodLeast = 0.01f;

        public const string PlankDefault = "Default";
        /// <summary>
        /// Custom plank colours are stored as −1 − rgb, so #000000 becomes −1 and #FFFFFF becomes
        /// −16,777,216, which is PlankCustomLeast. Any value below it is not a colour.
        /// </summary>
        public const int PlankCustomLeast = -16777216;
        public const int PlankPartTrim = 0, PlankPartHull = 1, PlankPartCabin = 2, PlankPartHullExtra = 5;
        public const string PaintCopy = " customcolor", FleetCloneMark = " (fleet clone)", CustomPaintMark = " (custom)";
        public const int PaleLift = 102, PaleMost = 242;

        /// <summary>
        /// Pole lengths run from 0.2 m to 8 m in tenths. The shop pole is 2 m at 2 lb per metre, so
        /// a four-pole bundle weighs 16 lb.
        /// </summary>
        public const float PoleMin = 0.2f, PoleMax = 8f, PoleStep = 0.1f, PoleShopLength = 2f, PoleLbPerMetre = 2f, PolePush = 1.25f, PoleFender = 1.908f;
        public const double PoleStrip = 3.4;
        public const float PoleU0 = 0.7645f, PoleUWidth = 0.012f, PoleV0 = 0.26f, PoleUvPerMetre = 0.0925f;
        public const int PoleValue = 60, PoleBundleCount = 4, PoleBundleValue = 240, PoleMaxDiameterSteps = 45;
        /// <summary>
        /// A pole's health value stores its length plus 10 per diameter step. Since no length
        /// reaches 10, the two parts never mix.
        /// </summary>
        public const float PoleDiameterStep = 0.2f, PoleCodeSpan = 10f;

        public const int BundleHundredthsKicia = 10, BundleHundredthsElsewhere = 12, PalletHundredthsKicia = 20, PalletHundredthsElsewhere = 24;

        public const float PalletWidth = 1.45f, PalletDepth = 1.28f, PalletHeight = 0.25f, PalletMass = 45f, PalletLumber = 0.125f;
        public const int PalletValue = 750;
        public const int HalfValue = 375, HalfPlanks = 5;
        public const float PalletTopBoards = 0.04f, PalletShade = 0.85f;
        public const float RopeHalf = 0.0125f, RopeOpening = 0.295f, RopeBand = 0.55f, HalfRopeOpening = 0.025f;
        public const int VendorPallets = 8, VendorPlankBundles = 12, VendorPoleBundles = 9, KiciaPoleBundles = 6;
        public const float PalletStep = 0.252f, PlankBundleStep = 0.119f, PlankBundleAcross = 0.34f, PoleBundleStep = 0.2f;
        public const float PlankRowsZ = 1.77f, PoleRowsZ = 2.51f;

        /// <summary>
        /// Turns a colour into a pale grey: its lightness, (max + min + 1)/2, is raised by PaleLift
        /// and capped at PaleMost. (200,100,50) gives 125 + 102 = 227, black gives 102, and white
        /// is capped at 242.
        /// </summary>
        public static byte PaleGrey(byte r, byte g, byte b) {
            int m =  Math.Max(r, Math.Max(g, b)), n = Math.Min(r, Math.Min(g, b));
            return (byte)Math.Min(PaleMost, (m + n + 1) / 2 + PaleLift);
        }

        public const float SnapGap = 0.5f;
        public const float SnapTurn = 45;
        public const float SnapLetGo = 1.5f;
        public const float SnapCornerShare = 0.1f;
        public const float SnapLineUpRank = 1000;
        public const int SnapNone = 0, SnapBeside = 1, SnapEnds = 2, SnapEndFace = 3, SnapSquare = 4, SnapPosts = 5, SnapFrameSquare = 6, SnapFrameBeside = 7, SnapFrameFace = 8, SnapStanding = 9;
        /// <summary>
        /// These four kinds line up a piece with its target, and SnapScore adds SnapLineUpRank to
        /// them so they always rank apart from the other kinds.
        /// </summary>
        public static bool SnapLineUp(int kind) => kind == SnapEndFace || kind == SnapFrameSquare || kind == SnapFrameBeside || kind == SnapFrameFace;
        /// <summary>
        /// A kept snap scores −1 instead of its move distance, plus the line-up rank where it
        /// applies.
        /// </summary>
        public static float SnapScore(int kind, bool kept, float move) =>
            (SnapLineUp(kind) ? SnapLineUpRank : 0) + (kept ? -1 : move);
        public const float SnapSideHold = 1e-2f;

        /// <summary>
        /// A piece is on a face only if it overlaps the face in both in-plane directions, each
        /// judged by Overlaps.
        /// </summary>
        public static bool OnFace(float s, float c, float tS, float tC, float gS, float gC) =>
            Overlaps(s, tS, gS) && Overlaps(c, tC, gC);

        /// <summary>
        /// Folds an angle into (−90, 90], so a piece turned end for end counts the same as an
        /// unturned one: 135 gives −45, −90 gives 90 and 270 gives 90.
        /// </summary>
        public static float HalfTurn(float degrees)
        {
            float a = degrees % 180f;
            if (a > 90f) a -= 180f;
            else if (a <= -90f) a += 180f;
            return a;
        }

        /// <summary>
        /// Folds an angle into (−45, 45], the offset from the nearest right angle: 100 gives 10 and
        /// 50 gives −40.
        /// </summary>
        public static float SquareRoll(float degrees)
        {
            float a = degrees % 90f;
            if (a > 45f) a -= 90f;
            else if (a <= -45f) a += 90f;
            return a;
        }

        /// <summary>
        /// Picks either centring (0) or the flush edge at ±|tHalf − gHalf|, whichever lies within
        /// near and is closer, and otherwise leaves x alone. The edge wins a tie. With halves 0.5
        /// and 0.3 (edge 0.2) and near 0.05: x = 0.18 gives 0.2, x = 0.03 gives 0, and x = 0.1
        /// stays 0.1.
        /// </summary>
        public static float FlushTo(float x, float tHalf, float gHalf, float near)
        {
            float at = x;
            float best = near;
            float offset = Math.Abs(tHalf - gHalf);
            if (Math.Abs(x) <= best) {
                at = 0f;
                best = Math.Abs(x);
            }
            // Equal halves have no separate edge, so only centring is possible.
            if (offset > 0.0001f) {
                float edge = x < 0f ? -offset : offset;
                if (Math.Abs(x - edge) <= best) at = edge;
            }
            return at;
        }

        /// <summary>
        /// The overlap needed is 0.05, or the smaller half when that is less, so a narrow piece
        /// only has to overlap by its own half-width. Halves 0.5 and 0.02 at d = 0.5 overlap by
        /// 0.02, which is enough.
        /// </summary>
        public static bool Overlaps(float d, float tHalf, float gHalf) =>
            tHalf + gHalf - Math.Abs(d) >= Math.Min(0.05f, Math.Min(tHalf, gHalf));

        public static bool FlushOn(float d, float tHalf, float gHalf, float near, out float at)
        {
            at = FlushTo(d, tHalf, gHalf, near);
            return Overlaps(at, tHalf, gHalf);
        }

        /// <summary>
        /// The side comes from the sign of aimed, with 0 counting as +1. Within ±0.01 of the centre
        /// line, a kept side stays so the choice does not flip back and forth: aimed −0.005 with
        /// kept 1 gives 1, while aimed −0.02 gives −1. Kept 0 means no earlier side.
        /// </summary>
        public static int EdgeSide(float aimed, int kept)
        {
            int side = aimed < 0f ? -1 : 1;
            if (kept == 0 || side == kept || !(Math.Abs(aimed) < SnapSideHold)) return side;
            return kept;
        }

        /// <summary>
        /// Unlike FlushTo, everything that is not flush collapses to the centre. It snaps to
        /// ±|tHalf − gHalf| only when x is within near of that edge and closer to it than to the
        /// centre. With edge 0.2 and near 0.05, x = 0.17 gives 0.2, x = −0.22 gives −0.2 and x =
        /// 0.1 gives 0.
        /// </summary>
        public static float CentreOrFlush(float x, float tHalf, float gHalf, float near)
        {
            float offset = Math.Abs(tHalf - gHalf);
            float gap = Math.Abs(Math.Abs(x) - offset);
            if (!(offset > 0.0001f) || !(gap <= near) || !(gap < Math.Abs(x))) return 0f;
            return x < 0f ? -offset : offset;
        }

        /// <summary>
        /// Folds an angle into (−22.5, 22.5], the offset from the nearest 45° step: 30 gives −15.
        /// </summary>
        public static float SnapRoll(float degrees)
        {
            float a = degrees % 45f;
            if (a > 22.5f) a -= 45f;
            else if (a <= -22.5f) a += 45f;
            return a;
        }

        /// <summary>
        /// A parallel hold keeps the roll within 67.5° of the plank axis, folded across a half
        /// turn. A square hold measures the same way from 90°. Beyond that limit, or with no hold,
        /// the roll falls back to the nearest right angle. At 60° parallel the roll is 60. At 80°
        /// parallel it becomes SquareRoll(80), which is −10. At 80° square it is HalfTurn(−10),
        /// also −10.
        /// </summary>
        public static float HeldRoll(float degrees, int hold)
        {
            if (hold == HoldParallel || hold == HoldSquare) {
                float a = HalfTurn(hold == HoldSquare ? degrees - 90f : degrees);
                if (Math.Abs(a) <= 67.5f) return a;
            }
            return SquareRoll(degrees);
        }

        /// <summary>
        /// Poles roll in 45° steps; planks follow their hold.
        /// </summary>
        public static float RodRoll(float degrees, bool pole, int hold) => pole ? SnapRoll(degrees) : HeldRoll(degrees, hold);
        public static bool HeldSquare(float degrees, int hold) => HoldOf(degrees, HeldRoll(degrees, hold)) == HoldSquare;
        public const int HoldNone = 0, HoldParallel = 1, HoldSquare = 2;

        /// <summary>
        /// A hold counts as square when the turn left after removing the roll is more than 45° from
        /// parallel, folded by half turns. At 80° with roll −10 the remainder is 90, so the hold is
        /// square; at 60° with roll 60 it is parallel.
        /// </summary>
        public static int HoldOf(float degrees, float roll) => Math.Abs(HalfTurn(degrees - roll)) > 45 ? HoldSquare : HoldParallel;

        /// <summary>
        /// The limit depends on the kept snap kind. End-face, posts, frame-square and standing
        /// kinds accept along ≥ cos 67.5° (about 0.383). Beside, ends, square, frame-beside and
        /// frame-face kinds need along &gt; sin 67.5° (about 0.924). With no kept kind the limit is
        /// cos 45° (about 0.707).
        /// </summary>
        public static bool SnapStandsUp(float along, int keptKind) =>
            keptKind == SnapEndFace || keptKind == SnapPosts || keptKind == SnapFrameSquare || keptKind == SnapStanding ? along >= Math.Cos(SnapTurn * Math.PI / 180 * 1.5) :
            keptKind == SnapBeside || keptKind == SnapEnds || keptKind == SnapSquare || keptKind == SnapFrameBeside || keptKind == SnapFrameFace ? along > Math.Sin(SnapTurn * Math.PI / 180 * 1.5) :
            along >= Math.Cos(SnapTurn * Math.PI / 180);

        /// <summary>
        /// Places a held piece against a target in the target's plane. dx and dz are the offset,
        /// phi the relative turn, and ox and oz a lever point on the held piece that turns with it;
        /// the t values are the target's half sizes and the h values the held piece's. A turn
        /// within turnLimit of parallel tries end-to-end or side-by-side placement. Otherwise, if
        /// square is allowed, a 90° placement is tried; squareFirst tries that before parallel. The
        /// result gives the snap kind, with turn, x and z as outputs.
        /// </summary>
        public static int SnapPlace(float phi, float dx, float dz, float ox, float oz, float tAlong, float tAcross, float hAlong, float hAcross, bool square, float gap, float turnLimit, out float turn, out float x, out float z, bool squareFirst = false)
        {
            turn = 0f;
            x = dx;
            z = dz;
            // Folding by half turns lets a piece turned end for end snap as parallel.
            float p = HalfTurn(phi);
            if (square && squareFirst && SquarePlace(p, dx, dz, ox, oz, tAlong, tAcross, hAlong, hAcross, gap, turnLimit, ref turn, ref x, ref z))
                return SnapSquare;
            if (Math.Abs(p) <= turnLimit) {
                // Turning the lever gives the point's position after the turn. Every output
                // subtracts rx and rz again so that x and z refer to the same reference point as
                // dx and dz.
                Turned(p, ox, oz, out float rx, out float rz);
                float ax = dx + rx;
                float az = dz + rz;
                float sx = ax < 0f ? -1 : 1;
                float sz = az < 0f ? -1 : 1;
                float reachAlong = tAlong + hAlong;
                float reachAcross = tAcross + hAcross;
                // Centring and flush snapping along the contact use a tenth of the full snap gap.
                float flush = gap * 0.1f;
                float endGap = Math.Abs(Math.Abs(ax) - reachAlong);
                float sideGap = Math.Abs(Math.Abs(az) - reachAcross);
                bool ends = endGap <= gap && Math.Abs(az) < reachAcross;
                bool beside = sideGap <= gap && Math.Abs(ax) < reachAlong;
                if (!ends && !beside) return SnapNone;
                turn = p;
                // When both contacts are in range, ends wins only if its end gap plus its sideways
                // offset is smaller than the side gap. Example: target halves 1 by 0.1, held
                // halves 0.5 by 0.1, gap 0.5, and the point at (1.45, 0.15). The end gap is 0.05
                // and the side gap is 0.05, but 0.05 + 0.15 is not below 0.05, so the result is
                // beside, with x kept at 1.45 and z set to 0.2.
                if (ends && (!beside || endGap + Math.Abs(az) < sideGap)) {
                    x = sx * reachAlong - rx;
                    z = CentreOrFlush(az, tAcross, hAcross, flush) - rz;
                    return SnapEnds;
                }
                x = FlushTo(ax, tAlong, hAlong, flush) - rx;
                z = sz * reachAcross - rz;
                return SnapBeside;
            }
            // With squareFirst the square attempt has already failed above, so it is not repeated.
            if (!square || squareFirst) return SnapNone;
            return SquarePlace(p, dx, dz, ox, oz, tAlong, tAcross, hAlong, hAcross, gap, turnLimit, ref turn, ref x, ref z) ? SnapSquare : SnapNone;
        }

        /// <summary>
        /// Requires the turn to be within turnLimit of ±90°, then snaps the remaining turn. Because
        /// the held piece lies across, its across half adds to the target's along half and its
        /// along half to the target's across half. Only side contact is accepted. The piece keeps
        /// its position along the target unless it is within a tenth of the gap of the inside line
        /// tAlong − hAcross. For example, with tAlong 1, hAcross 0.1 and gap 0.5, ax = 0.93 snaps
        /// to 0.9.
        /// </summary>
        private static bool SquarePlace(float p, float dx, float dz, float ox, float oz, float tAlong, float tAcross, float hAlong, float hAcross, float gap, float turnLimit, ref float turn, ref float x, ref float z)
        {
            if (Math.Abs(90f - Math.Abs(p)) > turnLimit) return false;
            float turned = p - (p < 0f ? -90 : 90);
            Turned(turned, ox, oz, out float rx, out float rz);
            float ax = dx + rx;
            float az = dz + rz;
            float sx = ax < 0f ? -1 : 1;
            float sz = az < 0f ? -1 : 1;
            float reachAlong = tAlong + hAcross;
            float reachAcross = tAcross + hAlong;
            if (Math.Abs(Math.Abs(az) - reachAcross) > gap || Math.Abs(ax) >= reachAlong) return false;
            turn = turned;
            x = ax - rx;
            z = sz * reachAcross - rz;
            float inside = tAlong - hAcross;
            if (inside > 0f && Math.Abs(Math.Abs(ax) - inside) <= gap * 0.1f)
                x = sx * inside - rx;
            return true;
        }

        /// <summary>
        /// Standard 2D rotation in the x–z plane: (1, 0) turned 90° becomes (0, 1). A zero lever
        /// returns zeros without trigonometry.
        /// </summary>
        private static void Turned(float degrees, float ox, float oz, out float rx, out float rz)
        {
            if (ox == 0f && oz == 0f) {
                rx = 0f;
                rz = 0f;
                return;
            }
            double radians = degrees * Math.PI / 180;
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);
            rx = ox * cos - oz * sin;
            rz = ox * sin + oz * cos;
        }

        /// <summary>
        /// Unknown or null names map to texture 0, the default.
        /// </summary>
        public static int PlankTextureOf(string choice)
        {
            int i = Array.IndexOf(PlankTextureNames, choice);
            return i >= 0 ? i : 0;
        }

        public static string PlankTextureChoice(string value) => PlankTextureNames[PlankTextureOf(value)];

        public static string PlankColourChoice(string value) =>
            Array.IndexOf(PlankColourChoices, value) <= 0 ? PlankDefault : value;

        /// <summary>
        /// Accepts exactly six hex digits after an optional '#', with surrounding spaces trimmed.
        /// "#FF8800" gives 16,746,496, while "fff", "#GG0000" or null give −1. AllowHexSpecifier
        /// rejects signs, so a valid code is never negative.
        /// </summary>
        public static int PlankCodeRgb(string code)
        {
            string text = (code ?? "").Trim();
            if (text.StartsWith("#", StringComparison.Ordinal)) text = text.Substring(1);
            if (text.Length != 6 || !int.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int rgb))
                return -1;
            return rgb;
        }

        /// <summary>
        /// The default gives 0 and sail colours give their list index 1–24. Custom gives −1 − rgb,
        /// so #000000 becomes −1. A custom choice with an unreadable code falls back to 0, the same
        /// value as the default.
        /// </summary>
        public static int PlankColourOf(string choice, string code)
        {
            int i = Array.IndexOf(PlankColourChoices, PlankColourChoice(choice));
            if (i <= 0) return 0;
            if (i < PlankColourChoices.Length - 1) return i;
            int rgb = PlankCodeRgb(code);
            return rgb >= 0 ? -1 - rgb : 0;
        }

        /// <summary>
        /// Reverses the custom encoding: −16,746,497 gives 16,746,496. Zero, sail colour indices
        /// and values below PlankCustomLeast give −1.
        /// </summary>
        public static int PlankColourRgb(int colour) =>
            colour >= 0 || colour < PlankCustomLeast ? -1 : -1 - colour;

        /// <summary>
        /// Works like NextTarpColour. A colour different from the configured one is set to it; a
        /// matching colour advances to the next list entry and wraps from custom to the default.
        /// </summary>
        public static int NextPlankColour(int colour, string choice, string code, out string nextChoice)
        {
            nextChoice = PlankColourChoice(choice);
            int wanted = PlankColourOf(nextChoice, code);
            if (colour != wanted) return wanted;
            nextChoice = PlankColourChoices[(Array.IndexOf(PlankColourChoices, nextChoice) + 1) % PlankColourChoices.Length];
            return PlankColourOf(nextChoice, code);
        }

        /// <summary>
        /// The first use applies the configured texture and resets the colour to the configured
        /// one. Once the texture already matches, each call cycles only the colour. The returned
        /// texture is always the configured one.
        /// </summary>
        public static int StepPlankLook(int texture, ref int colour, string textureChoice, string colourChoice, string code, out string nextChoice)
        {
            int wanted = PlankTextureOf(textureChoice);
            if (texture != wanted) {
                nextChoice = PlankColourChoice(colourChoice);
                colour = PlankColourOf(nextChoice, code);
                return wanted;
            }
            colour = NextPlankColour(colour, colourChoice, code, out nextChoice);
            return wanted;
        }

        /// <summary>
        /// Only values from 0.5 to 25.5 round to a texture index, so 3.4 gives 3 and 25.6 or NaN
        /// give 0. Rounding is to even, so 0.5 itself gives 0.
        /// </summary>
        public static int PlankTextureLoad(float value) =>
            float.IsNaN(value) || value < 0.5f || value > PlankTextureNames.Length - 0.5f ? 0 : (int)Math.Round(value);

        /// <summary>
        /// After rounding, accepts values from PlankCustomLeast up to 24, the last sail colour, and
        /// returns 0 for anything outside that range or non-finite.
        /// </summary>
        public static int PlankColourLoad(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return 0;
            double rounded = Math.Round(value);
            if (!(rounded >= PlankCustomLeast) || !(rounded <= SailColourNames.Length)) return 0;
            return (int)rounded;
        }

        /// <summary>
        /// Distances are measured in default plank lengths and widths, so moving one full plank
        /// length shifts the UV by (au, av) and one full width by (cu, cv) from the board's origin.
        /// </summary>
        public static Vector2 PlankBoardUv(PlankBoard b, float along, float across) =>
            new Vector2(b.u + along / PlankLength0 * b.au + across / PlankWidth0 * b.cu,
                b.v + along / PlankLength0 * b.av + across / PlankWidth0 * b.cv);

        /// <summary>
        /// Matches a texture by its own name or by that name followed by CustomPaintMark. The
        /// length check stops a longer name that merely starts with the texture from matching.
        /// </summary>
        public static bool BoardTexture(string name, string texture) =>
            name != null && texture != null && (name == texture ||
                name.Length == texture.Length + CustomPaintMark.Length &&
                name.StartsWith(texture, StringComparison.Ordinal) &&
                name.EndsWith(CustomPaintMark, StringComparison.Ordinal));

        public static double PoleGrain(double d) => Mirrored(d, PoleStrip);

        /// <summary>
        /// A triangle wave with period 2 × strip, so the texture runs forward and then back instead
        /// of jumping. With strip 3.4, d = 5 gives 6.8 − 5 = 1.8. The double modulo also handles
        /// negatives: d = −1 gives 5.8, which folds to 1.0.
        /// </summary>
        public static double Mirrored(double d, double strip)
        {
            double period = 2 * strip;
            double at = (d % period + period) % period;
            return at <= strip ? at : period - at;
        }

        /// <summary>
        /// Texture indices 1–25 borrow a ship board's UVs, while 0 and out-of-range values use the
        /// plain pole strip.
        /// </summary>
        public static bool PoleBoard(int texture) => texture > 0 && texture < PlankBoards.Length;

        public static double PoleRingStep(int texture) => PoleBoard(texture) ? PlankLength0 : PoleStrip;

        /// <summary>
        /// Ring positions start at 0, step along the pole, and always end exactly at the length.
        /// Steps within 0.001 of the end are skipped so that no near-duplicate ring forms. A 2 m
        /// board-textured pole gives 0, 0.872, 1.744 and 2. A 0.5 m pole gives 0 and 0.5, and a
        /// zero length gives 0 twice.
        /// </summary>
        public static List<float> PoleRings(double length, int texture)
        {
            double step = PoleRingStep(texture);
            var rings = new List<float> { 0f };
            for (double at = step; at < length - 0.001; at += step)
                rings.Add((float)at);
            rings.Add((float)length);
            return rings;
        }

        public static float PoleAlong(int texture, double d) => (float)Mirrored(d, PoleRingStep(texture));

        /// <summary>
        /// Board textures cap the position along the pole at one plank length, so the mirrored
        /// position from PoleAlong stays on the board. The plain strip advances PoleUvPerMetre per
        /// metre from PoleV0.
        /// </summary>
        public static Vector2 PoleUv(int texture, float along, float round) =>
            PoleBoard(texture)
                ? PlankBoardUv(PlankBoards[texture], Math.Min(along, PlankLength0), round * PlankWidth0)
                : new Vector2(PoleU0 + round * PoleUWidth, PoleV0 + along * PoleUvPerMetre);

        /// <summary>
        /// Smoothstep over a clamped t: 0.25 gives 0.15625 and 0.5 gives 0.5, with zero slope at
        /// both ends.
        /// </summary>
        public static double Eased(double t)
        {
            t = Clamp(t, 0, 1);
            return t * t * (3 - 2 * t);
        }

        public static float PoleBundleMass => PoleMass(PoleShopLength) * PoleBundleCount;

        /// <summary>
        /// Clamps to 0.2–8 m and counts tenths, so 1.234 m gives 12 and 8.5 m gives 80. A
        /// non-finite length gives the shop length of 20 tenths.
        /// </summary>
        public static int PoleTenths(double metres) =>
            double.IsNaN(metres) || double.IsInfinity(metres)
                ? (int)Math.Round(PoleShopLength * 10.0)
                : (int)Math.Round(Clamp(metres, PoleMin, PoleMax) * 10);

        public static float PoleLength(double metres) => PoleTenths(metres) / 10f;

        public static float PoleMass(double metres) => PoleLength(metres) * PoleLbPerMetre;

        /// <summary>
        /// The diameter is stored in tens of the health value and clamped to 0–45. Any health below
        /// 10, or non-finite, gives no extra diameter.
        /// </summary>
        public static int PoleDiameterSteps(double health) =>
            double.IsNaN(health) || double.IsInfinity(health) || health < PoleCodeSpan
                ? 0
                : Clamp((int)Math.Floor(health / PoleCodeSpan), 0, PoleMaxDiameterSteps);

        /// <summary>
        /// Removes the diameter part and reads the rest as a length. Health 32.4 gives 3 steps and
        /// 2.4 m. The float error in 32.4 − 30 is absorbed by rounding to tenths.
        /// </summary>
        public static float PoleLengthOf(double health) => PoleLength(health - PoleCodeSpan * PoleDiameterSteps(health));

        /// <summary>
        /// Inverse of PoleDiameterSteps and PoleLengthOf: 2.4 m with 3 steps gives 32.4.
        /// </summary>
        public static float PoleCode(double metres, int steps) =>
            PoleLength(metres) + PoleCodeSpan * Clamp(steps, 0, PoleMaxDiameterSteps);

        /// <summary>
        /// Each step widens the pole by 20%, so step 3 gives 1.6 and step 45 gives 10.
        /// </summary>
        public static float PoleDiameterScale(int steps) => 1f + PoleDiameterStep * Clamp(steps, 0, PoleMaxDiameterSteps);

        /// <summary>
        /// Mass grows with the square of the diameter scale: a 2 m pole at 3 steps weighs 4 × 2.56
        /// = 10.24 lb.
        /// </summary>
        public static float PoleMass(double metres, int steps)
        {
            float scale = PoleDiameterScale(steps);
            return PoleMass(metres) * scale * scale;
        }

        public static float PoleMass(double metres, int steps, float lbPerMetre)
        {
            float scale = PoleDiameterScale(steps);
            return WoodWeight(PoleLength(metres) * lbPerMetre * scale * scale);
        }

        public static float PoleBundleWeight(float lbPerMetre) =>
            WoodWeight(PoleMass(PoleShopLength, 0, lbPerMetre) * PoleBundleCount);

        /// <summary>
        /// During a stroke the lean eases from 0 to ±20° over one second. After the stroke it eases
        /// from the lean it had back to 0 over 0.3 seconds. Stroke −1 at 0.5 s gives −10; no
        /// stroke, with an end lean of 12 at 0.15 s, gives 6.
        /// </summary>
        public static float PuntLeanNow(int stroke, float sinceStroke, float endLean, float sinceEnd)
        {
            if (stroke == 0) return endLean * (1 - (float)Eased(sinceEnd / PuntSettle));
            return Math.Sign(stroke) * PuntLean * (float)Eased(sinceStroke / PuntStroke);
        }

        /// <summary>
        /// A push needs an active stroke still within its one-second window, the pole touching the
        /// bottom and the player aboard.
        /// </summary>
        public static bool PuntPushes(int stroke, float sinceStroke, bool bottom, bool aboard) =>
            stroke != 0 && sinceStroke <= PuntStroke && bottom && aboard;
        public const float PuntLean = 20, PuntStroke = 1, PuntSettle = 0.3f;

        /// <summary>
        /// Within the ±0.05 dead band the previous side is kept. Otherwise the side is +1 when the
        /// across offset and the facing have the same sign, and −1 when they differ.
        /// </summary>
        public static float PuntSide(float across, float facing, float was) =>
            Math.Abs(across) < PuntSideDeadBand ? was : (across > 0) == (facing >= 0) ? 1 : -1;
        /// <summary>
        /// A negative bottom distance means the free tip length is used. Otherwise the bottom
        /// distance is divided by the upright factor, floored at 0.5, and capped at free. Bottom
        /// 1.2 with upright 0.8 gives 1.5; with upright 0.2 it gives 2.4, capped at a free length
        /// of 2.
        /// </summary>
        public static float PuntTip(float bottom, float free, float upright) =>
            bottom < 0 ? free : Math.Min(free, bottom / Math.Max(0.5f, upright));
        public const float PuntSideDeadBand = 0.05f;

        /// <summary>
        /// Poles have no thickness line, and their width line is labelled diameter.
        /// </summary>
        public static List<(string Key, string Action)> RodSizeLines(bool pole, string length = "Q/E", string width = "O/L", string thick = "I/K")
        {
            var lines = new List<(string Key, string Action)> {
                (length, "length"), (width, pole ? "diameter" : "width")};
            if (!pole) lines.Add((thick, "thickness"));
            return lines;
        }

        /// <summary>
        /// Pole or end mode lists the size keys unless the size is fixed, then the brace key
        /// (labelled brace for poles and repair mode for planks), the punt key for poles and the
        /// snap key when one is given. Any other mode shows only the placement-mode line.
        /// </summary>
        public static List<(string Key, string Action)> RodHintLines(bool pole, bool endMode, bool sizeFixed, string brace, string length = "Q/E", string width = "O/L", string thick = "I/K", string punt = "P", string snap = null) {
            var lines = new List<(string, string)>();
            if (pole || endMode) {
                if (!sizeFixed) lines.AddRange(RodSizeLines(pole, length, width, thick));
                lines.Add((brace, pole ? "brace" : "repair mode"));
                if (pole) lines.Add((punt, "punt mode"));
                if (snap != null) lines.Add((snap, "snap"));
            } else lines.Add((brace, "placement mode"));
            return lines;
        }

        public static List<(string Key, string Action)> PuntHintLines(string forward = "Q", string back = "R", string punt = "P") =>
            new List<(string Key, string Action)> {
                (forward, "punt forward"), (back, "punt back"), (punt, "leave punt mode")};

        /// <summary>
        /// Puts the size actions first, without their keys, then appends the game's own lines. A
        /// leading empty game line is dropped when there are at least two lines. sizeLines tells
        /// the caller how many leading lines are size actions. Example: three size actions and game
        /// text "\nHold: pick up" give length, width, thickness, "Hold: pick up", with sizeLines 3.
        /// A null game text still adds one empty line.
        /// </summary>
        public static List<string> PointedControlLines(string game, List<(string Key, string Action)> sizes, out int sizeLines)
        {
            string[] gameLines = (game ?? "").Split('\n');
            var lines = sizes.Select(s => s.Action).ToList();
            sizeLines = lines.Count;
            int first = gameLines.Length < 2 || gameLines[0].Length != 0 ? 0 : 1;
            for (int i = first; i < gameLines.Length; i++)
                lines.Add(gameLines[i]);
            return lines;
        }

        /// <summary>
        /// NaN and anything below 0.01 lb become 0.01 lb, so no wood reports zero or negative
        /// weight.
        /// </summary>
        public static float WoodWeight(float lb) => float.IsNaN(lb) || lb < WoodLeast ? WoodLeast : lb;
        /// <summary>
        /// A non-finite value becomes the fallback. The value is then clamped to 0–most, rounded to
        /// the nearest step with halves going up, and floored at 0.01. For example, 3.5 with step 1
        /// gives 4, and 0.2 with step 0.5 rounds to 0 and returns 0.01.
        /// </summary>
        public static float WeightStep(float value, float step, float most, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) value = fallback;
            float r = (float)Math.Round(Math.Min(Math.Max(value, 0), most) / step, MidpointRounding.AwayFromZero) * step;
            return r < WoodLeast ? WoodLeast : r;
        }
        public const float PlankWeightMost = 10, PlankWeightStep = 1, PoleWeightMost = 2, PoleWeightStep = 0.5f;

        /// <summary>
        /// Weights below 0.095 show two decimals and larger ones at most one: 0.01 gives "0.01 lb",
        /// 2.5 per metre gives "2.5 lb/m" and 3 gives "3 lb".
        /// </summary>
        public static string WeightLabel(float lb, bool perMetre) =>
            (lb < 0.095f ? lb.ToString("F2", CultureInfo.InvariantCulture) : lb.ToString("0.#", CultureInfo.InvariantCulture)) +
            (perMetre ? " lb/m" : " lb");

        public static float PlankBundleWeight(float plankLb) => WoodWeight(PlankBundleCount * plankLb);

        /// <summary>
        /// A nailed load always holds. When nails are not needed, it also holds whenever it is set
        /// down.
        /// </summary>
        public static bool PalletHolds(bool nailed, bool down, bool nailNeeded) => nailed || !nailNeeded && down;

        public static bool RidesPallet(bool nailed, bool nailNeeded) => nailed || !nailNeeded;

        /// <summary>
        /// A pallet lets go of a load only when the load is attached, not held, not in a slot and
        /// not riding, which means not nailed while nails are needed.
        /// </summary>
        public static bool PalletLetsGo(bool attached, bool held, bool inSlot, bool nailed, bool nailNeeded) =>
            attached && !held && !inSlot && !RidesPallet(nailed, nailNeeded);

        public static bool FloatRightingOff(bool plank, bool placement) => plank && !placement;

        /// <summary>
        /// Three formats. Below 0.095 lb it shows two decimals. Below 99.95 lb it shows exactly one
        /// decimal, so 12 gives ", 12.0 lb". From 99.95 up it shows a whole number, so a value such
        /// as 99.96 reads ", 100 lb" and never "100.0".
        /// </summary>
        public static string WeightText(float lb) => ", " + (lb < 0.095f ? lb.ToString("F2", CultureInfo.InvariantCulture) :
            lb < 99.95f ? lb.ToString("F1", CultureInfo.InvariantCulture) : Math.Round(lb).ToString("F0", CultureInfo.InvariantCulture)) + " lb";

        public const float KnotNailSeconds = 2, KnotSwingSpeed = 550;

        /// <summary>
        /// Picks the axis with the largest absolute component; ties prefer y, then x.
        /// </summary>
        public static int UpAxis(Vector3 up)
        {
            float x = Math.Abs(up.x), y = Math.Abs(up.y), z = Math.Abs(up.z);
            if (y >= x && y >= z) return 1;
            return x >= z ? 0 : 2;
        }

        /// <summary>
        /// Of the two axes other than up, returns the longer one, with ties going to the later
        /// axis. With y up, z is chosen when size.z ≥ size.x.
        /// </summary>
        public static int FloatAxis(Vector3 size, int upAxis)
        {
            int a = upAxis == 0 ? 1 : 0;
            int b = upAxis == 2 ? 1 : 2;
            return size[b] >= size[a] ? b : a;
        }

        /// <summary>
        /// A piece standing taller than it is long floats on one point at its centre. Otherwise it
        /// gets three points: both ends of the long horizontal axis and the centre. With a null
        /// array only the count is returned. Otherwise the array needs room for three points from
        /// the given start. Example: size (0.15, 0.045, 2) with up along y gives centre ± (0, 0,
        /// 1).
        /// </summary>
        public static int FloatPointsOf(Vector3 centre, Vector3 size, Vector3 up, Vector3[] into, int from)
        {
            int axis = FloatAxis(size, UpAxis(up));
            if (size[axis] < size[UpAxis(up)]) {
                if (into != null) into[from] = centre;
                return 1;
            }
            if (into != null) {
                var r = Vector3.zero;
                r[axis] = size[axis] * 0.5f;
                into[from] = centre + r;
                into[from + 1] = centre;
                into[from + 2] = centre - r;
            }
            return RodFloatPoints;
        }

        /// <summary>
        /// Splits the lift on one point by the piece's share of the group mass: a 5 lb piece in a
        /// 20 lb group with 3 points gets 5/60, about 0.083. An empty group or no points gives 0.
        /// </summary>
        public static float PointShare(float pieceMass, float groupMass, int points) =>
            groupMass > 0 && points > 0 ? pieceMass / (groupMass * points) : 0;
        public static float HeaveDrag(float bodyUp, float waterUp) => (waterUp - bodyUp) * CrestDragUp;
        /// <summary>
        /// Lift grows with the cube of depth up to LiftDepth and then stays flat. A point that is
        /// not under water gets nothing. With share 0.5 and coefficient 1, depth 1 gives 0.5, while
        /// depth 3 is capped and gives about 0.5 × 12.42 = 6.21.
        /// </summary>
        public static float PointLift(float coeff, float depth, float share)
        {
            if (depth <= 0f) return 0f;
            float d = Math.Min(depth, LiftDepth);
            return share * coeff * d * d * d;
        }
        public static float PointDrag(float pointUp, float waterUp, float share) => share * HeaveDrag(pointUp, waterUp);

        /// <summary>
        /// Removes the part of the lever along up, assuming up has unit length.
        /// </summary>
        public static Vector3 Across(Vector3 lever, Vector3 up) => lever - up * Vector3.Dot(lever, up);

        /// <summary>
        /// Caps the damping coefficient at inertia/step, so one step's damping torque can slow a
        /// spin at most to zero and never reverse it. A non-positive step leaves drag uncapped.
        /// </summary>
        public static float AxisTurnDrag(float drag, float inertia, float step) =>
            step > 0 ? Math.Min(drag, inertia / step) : drag;

        public static Vector3 TurnDragTorque(Vector3 spin, Vector3 inertia, float drag, float step) =>
            new Vector3(-AxisTurnDrag(drag, inertia.x, step) * spin.x,
                -AxisTurnDrag(drag, inertia.y, step) * spin.y,
                -AxisTurnDrag(drag, inertia.z, step) * spin.z);

        /// <summary>
        /// Each local axis starts with the solid-box moment m/12 × (sum of the other two sizes
        /// squared). These are rotated by the quaternion's matrix, keeping only the diagonal of
        /// R·I·Rᵀ, and the parallel-axis term for the offset at is added. Example: mass 12, size
        /// (1, 2, 3), no turn, offset (1, 0, 0) gives (13, 22, 17). Off-diagonal products of
        /// inertia are dropped.
        /// </summary>
        public static Vector3 BoxInertia(Vector3 size, float mass, Quaternion turn, Vector3 at)
        {
            float qx = turn.x, qy = turn.y, qz = turn.z, qw = turn.w;
            float twelfth = mass / 12f;
            float ix = twelfth * (size.y * size.y + size.z * size.z);
            float iy = twelfth * (size.x * size.x + size.z * size.z);
            float iz = twelfth * (size.x * size.x + size.y * size.y);
            float m00 = 1f - 2f * (qy * qy + qz * qz), m01 = 2f * (qx * qy - qz * qw), m02 = 2f * (qx * qz + qy * qw);
            float m10 = 2f * (qx * qy + qz * qw), m11 = 1f - 2f * (qx * qx + qz * qz), m12 = 2f * (qy * qz - qx * qw);
            float m20 = 2f * (qx * qz - qy * qw), m21 = 2f * (qy * qz + qx * qw), m22 = 1f - 2f * (qx * qx + qy * qy);
            return new Vector3(
                m00 * m00 * ix + m01 * m01 * iy + m02 * m02 * iz + mass * (at.y * at.y + at.z * at.z),
                m10 * m10 * ix + m11 * m11 * iy + m12 * m12 * iz + mass * (at.x * at.x + at.z * at.z),
                m20 * m20 * ix + m21 * m21 * iy + m22 * m22 * iz + mass * (at.x * at.x + at.y * at.y));
        }

        /// <summary>
        /// Scales a summed inertia by this body's share of the group mass; with no group mass the
        /// sum is returned unchanged.
        /// </summary>
        public static Vector3 GroupInertia(Vector3 sum, float bodyMass, float groupMass) =>
            groupMass > 0 ? sum * (bodyMass / groupMass) : sum;

        /// <summary>
        /// Support distance of an axis-aligned box along d: the centre's projection plus each half
        /// extent weighted by the size of d's matching component.
        /// </summary>
        public static float Reach(Vector3 d, Vector3 centre, Vector3 extents) =>
            Vector3.Dot(d, centre) + Math.Abs(d.x) * extents.x + Math.Abs(d.y) * extents.y + Math.Abs(d.z) * extents.z;

        /// <summary>
        /// The piece first moves radially so its distance from the post axis equals reach, which it
        /// may do only if that distance is already within gap. The move is then slid along the post
        /// until it lies in the surface with normal n. A post lying in the surface, or a piece on
        /// the axis itself, is rejected.
        /// </summary>
        public static bool PostBeside(Vector3 d, Vector3 axis, Vector3 n, float reach, float gap, float halfLengths, out Vector3 move)
        {
            move = Vector3.zero;
            if (Math.Abs(Vector3.Dot(axis, n)) < 0.01f) return false;
            var radial = d - axis * Vector3.Dot(d, axis);
            float distance = radial.magnitude;
            if (distance < 0.0001f || Math.Abs(distance - reach) > gap) return false;
            return SlideOnSurface(d, radial * (reach / distance - 1f), axis, n, halfLengths, out move);
        }

        /// <summary>
        /// Removes the normal part of the shift by moving along the axis, so that move·n comes to
        /// 0. It succeeds only if the moved point still lies at least 0.05 inside the half length
        /// along the axis.
        /// </summary>
        public static bool SlideOnSurface(Vector3 d, Vector3 shift, Vector3 axis, Vector3 n, float halfLengths, out Vector3 move)
        {
            float along = Vector3.Dot(axis, n);
            if (Math.Abs(along) < 0.01f) {
                move = Vector3.zero;
                return false;
            }
            move = shift - axis * (Vector3.Dot(shift, n) / along);
            return halfLengths - Math.Abs(Vector3.Dot(d + move, axis)) >= 0.05f;
        }

        /// <summary>
        /// Keeps the up direction for righting only for righted groups tilted so that y is below
        /// GroupUpKept, and normalises it. Otherwise it returns zero.
        /// </summary>
        public static Vector3 GroupUp(Vector3 localUp, bool righted) =>
            righted && localUp.y < GroupUpKept ? localUp.normalized : Vector3.zero;
        /// <summary>
        /// Snaps the hand's up to the nearest world axis, with ties going to y and then x. An
        /// upright hand, or a zero vector, returns zero because no righting is needed; upside down
        /// gives down.
        /// </summary>
        public static Vector3 DropUp(Vector3 handUp, bool righted)
        {
            float x = Math.Abs(handUp.x), y = Math.Abs(handUp.y), z = Math.Abs(handUp.z);
            if (!righted || x + y + z == 0) return Vector3.zero;
            return y >= x && y >= z ? handUp.y > 0 ? Vector3.zero : Vector3.down :
                x >= z ? handUp.x > 0 ? Vector3.right : Vector3.left :
                handUp.z > 0 ? Vector3.forward : Vector3.back;
        }
        /// <summary>
        /// Any non-integer or non-finite float gives an empty record. A loose record needs both
        /// other floats to be zero. Base and held records carry only an up code of 0–6 in the first
        /// float. A rider splits its base id across the low 16 bits of the first float and the low
        /// 15 bits of the second float. Its link id takes the top 8 bits of the first float, the
        /// top 9 bits of the second and the leader from the third float's offset below the rider
        /// mark.
        /// </summary>
        public static GroupRecord GroupRead(float ev2, float ev3, float ev4)
        {
            if (!Whole(ev2) || !Whole(ev3) || !Whole(ev4)) return default;
            if (ev4 == GroupLooseMark) return ev2 == 0 && ev3 == 0 ? new GroupRecord { kind = GroupLoose } : default;
            if (ev4 == GroupBaseMark || ev4 == GroupHeldMark)
                return ev3 != 0 || ev2 < 0 || ev2 > 6 ? default : new GroupRecord { kind = ev4 == GroupHeldMark ? GroupHeld : GroupBase, up = (int)ev2 };
            if (ev4 > GroupRiderMark || ev4 < GroupRiderMark - GroupLinkTop ||
                ev2 < 0 || ev2 >= GroupWhole || ev3 < 0 || ev3 >= GroupWhole) return default;
            int first = (int)ev2, second = (int)ev3, leader = (int)(GroupRiderMark - ev4);
            // Example round trip: base id 70000 with link id 300 is written as 2888048, 32769 and
            // GroupRiderMark. Reading gives 4464 | 1<<16 = 70000 and 44 | 1<<8 = 300. A base id of
            // zero or less reads as empty.
            int id = first & 0xFFFF | (second & 0x7FFF) << 16;
            return id <= 0 ? default : new GroupRecord {
                kind = GroupRider, baseId = id, linkId = first >> 16 | second >> 15 << 8 | leader << 17 };
        }
        /// <summary>
        /// Codes 1–6 stand for +x, −x, +y, −y, +z and −z along the dominant axis, with ties going
        /// to y and then x. A zero, NaN or infinite vector gives 0, which UpOf maps back to zero.
        /// </summary>
        public static int UpCode(Vector3 up)
        {
            float x = Math.Abs(up.x), y = Math.Abs(up.y), z = Math.Abs(up.z);
            float sum = x + y + z;
            if (!(sum > 0) || float.IsInfinity(sum)) return 0;
            if (y >= x && y >= z) return up.y > 0 ? 3 : 4;
            if (x >= z) return up.x > 0 ? 1 : 2;
            return up.z > 0 ? 5 : 6;
        }
        public static Vector3 UpOf(int code)
        {
            switch (code) {
                case 1: return Vector3.right;
                case 2: return Vector3.left;
                case 3: return Vector3.up;
                case 4: return Vector3.down;
                case 5: return Vector3.forward;
                case 6: return Vector3.back;
                default: return Vector3.zero;
            }
        }
        /// <summary>
        /// All three floats start at zero, so an unknown kind or a rider without a positive base id
        /// writes a record that GroupRead reads back as empty. An out-of-range up code on a base or
        /// held record is written as 0.
        /// </summary>
        public static void GroupWrite(GroupRecord r, out float ev2, out float ev3, out float ev4)
        {
            ev2 = ev3 = ev4 = 0;
            if (r.kind == GroupLoose) { ev4 = GroupLooseMark; return; }
            if (r.kind == GroupBase || r.kind == GroupHeld) {
                ev2 = r.up >= 0 && r.up <= 6 ? r.up : 0;
                ev4 = r.kind == GroupHeld ? GroupHeldMark : GroupBaseMark;
                return;
            }
            if (r.kind != GroupRider || r.baseId <= 0) return;
            int baseId = r.baseId, linkId = r.linkId > 0 ? r.linkId : 0;
            // Each of the first two floats carries at most 24 bits, so GroupRead's GroupWhole
            // check accepts them and the float keeps every bit. A negative link id is written as
            // 0.
            ev2 = baseId & 0xFFFF | (linkId & 0xFF) << 16;
            ev3 = baseId >> 16 & 0x7FFF | (linkId >> 8 & 0x1FF) << 15;
            ev4 = GroupRiderMark - (linkId >> 17 & GroupLinkTop);
        }
        private static bool Whole(float f) => !float.IsNaN(f) && !float.IsInfinity(f) && f == Math.Floor(f);
        public struct GroupRecord { public int kind, baseId, linkId, up; }
        public static bool PlankTable(bool sold, bool nailed, bool placement, bool wallItemHeld) => sold && nailed && placement && !wallItemHeld;

        /// <summary>
        /// Packs a shape into one of three code ranges. Shapes with grid and thickness up to 20 use
        /// the first layout. A thickness above 20 with no grid uses the thick layout, which keeps
        /// width. Any grid shape with grid or thickness above 20 uses the grid layout, which has no
        /// width digit. Example in the first layout: look 5, length 10, width −1 (stored as 14)
        /// gives 5 + 24 × (10 + 37 × 14) = 12677.
        /// </summary>
        public static float PlankCode(Rules.PlankShape s)
        {
            int grid = Clamp(s.grid, 0, PlankGridSizes);
            int thick = Clamp(s.thick, 0, PlankMaxThickSteps);
            int look = Clamp(s.look, 0, PlankLooks - 1);
            int length = Clamp(s.length, 0, PlankLengthCodes - 1);
            int end = s.end ? 1 : 0;
            // Grid layout example: grid 25, thickness 3, look 2, length 4 with the end flag gives
            // 12,281,040 + 987 × 1776 + 986 = 14,034,938.
            if (grid > 0 && (grid > PlankOldGridSizes || thick > PlankOldGridSizes))
                return PlankGridStart + ((grid - 1) * PlankThickCodes + thick) * PlankBaseSpan + look + PlankLooks * (length + PlankLengthCodes * end);
            // A grid shape stores width 0, because the grid size replaces the width steps.
            int width = grid > 0 ? 0 : (Clamp(s.width, PlankMinWidthSteps, PlankMaxWidthSteps) + PlankWidthCodes) % PlankWidthCodes;
            int code = look + PlankLooks * (length + PlankLengthCodes * (width + PlankWidthCodes * end));
            return thick > PlankOldGridSizes
                ? PlankThickStart + (thick - PlankGridCodes) * PlankCodeSpan + code
                : code + PlankCodeSpan * (thick + PlankGridCodes * grid);
        }

        /// <summary>
        /// Reverses PlankCode by range. Negative, non-finite or above-top values give the plain
        /// default shape. The input is rounded first, so small float error in a stored health value
        /// does not change the shape.
        /// </summary>
        public static Rules.PlankShape PlankDecode(double health)
        {
            if (double.IsNaN(health) || double.IsInfinity(health) || health < 0 || health > PlankTopCode)
                return default(PlankShape);
            int code = (int)Math.Round(health);
            // In the grid layout each row of 1776 codes is one grid and thickness pair. 14,034,938
            // decodes to row 987 (grid 25, thickness 3) and position 986 (look 2, length 4, end).
            if (code >= PlankGridStart) {
                code -= PlankGridStart;
                int inRow = code % PlankBaseSpan;
                int row = code / PlankBaseSpan;
                return new PlankShape {
                    look = inRow % PlankLooks,
                    length = inRow / PlankLooks % PlankLengthCodes,
                    end = inRow / (PlankLooks * PlankLengthCodes) == 1,
                    grid = row / PlankThickCodes + 1,
                    thick = row % PlankThickCodes,
                };
            }
            int thick = 0;
            // In the thick layout each full span adds one thickness step from 21 up, and the rest
            // decodes like the first layout with grid 0.
            if (code >= PlankThickStart) {
                code -= PlankThickStart;
                thick = PlankGridCodes + code / PlankCodeSpan;
                code %= PlankCodeSpan;
            }
            int look = code % PlankLooks;
            code /= PlankLooks;
            int length = code % PlankLengthCodes;
            code /= PlankLengthCodes;
            int width = code % PlankWidthCodes;
            code /= PlankWidthCodes;
            int rest = code / 2;
            int grid = rest / PlankGridCodes;
            // Width codes above 12 are the negative steps, so 14 gives −1. After the width digit,
            // the end flag is the lowest bit and the rest holds thickness and grid. 12677 decodes
            // back to look 5, length 10 and width −1.
            return new PlankShape {
                look = look,
                length = length,
                width = grid > 0 ? 0 : width <= PlankMaxWidthSteps ? width : width - PlankWidthCodes,
                grid = grid,
                end = code % 2 == 1,
                thick = thick > 0 ? thick : rest % PlankGridCodes,
            };
        }

        /// <summary>
        /// Code 0 or any out-of-range code gives the default 0.872 m. Otherwise code 1 is 0.5 m and
        /// code 36 is 4.0 m, rounded to one decimal to remove float drift, so code 13 gives exactly
        /// 1.7.
        /// </summary>
        public static float PlankLength(int code) =>
            code > 0 && code < PlankLengthCodes ? (float)Math.Round(PlankMinLength + (code - 1) * PlankLengthStep, 1) : PlankLength0;

        public static float PlankWidth(int steps) => PlankWidth0 * (1f + PlankWidthStep * Clamp(steps, PlankMinWidthSteps, PlankMaxWidthSteps));

        /// <summary>
        /// Sizes below 1 are clamped to 1; callers pass grid and thickness values only when they
        /// are above zero.
        /// </summary>
        public static float PlankGrid(int size) => PlankGridStep * Clamp(size, 1, PlankGridSizes);

        public static float PlankWidth(Rules.PlankShape s) => s.grid > 0 ? PlankGrid(s.grid) : PlankWidth(s.width);

        /// <summary>
        /// From the default length, the first step moves to the nearest tenth above or below 0.872
        /// m: up gives code 5 (0.9 m) and down gives code 4 (0.8 m). Here the value 10 held in
        /// PlankRepairMost turns tenths back into metres. From any set length the step is clamped
        /// to codes 1–36, so stepping never returns to the default.
        /// </summary>
        public static int PlankLengthStepped(int code, int step)
        {
            if (step == 0) return code;
            if (code <= 0 || code >= PlankLengthCodes)
                return (int)Math.Round(((step > 0 ? Math.Ceiling(PlankLength0 * 10.0 + 1e-6) / PlankRepairMost : Math.Floor(PlankLength0 * 10.0 - 1e-6) / PlankRepairMost) - PlankMinLength) / PlankLengthStep) + 1;
            return Clamp(code + step, 1, PlankLengthCodes - 1);
        }
        /// <summary>
        /// A pallet counts as roped only when it has slots and every one is both loaded and nailed.
        /// </summary>
        public static bool Roped(int slots, int loaded, int nailed) => slots > 0 && loaded == slots && nailed == slots;
        public static int PoleBundlesAt(bool shared) => shared ? KiciaPoleBundles : VendorPoleBundles;
        public static int PoleColumnsAt(bool shared) => 3;

        /// <summary>
        /// Each item sits on the pallet top, with its centre raised by half its height above
        /// PalletHeight, and the box encloses every slot. A load with no slots returns an inverted
        /// infinite box, which RopeLoops avoids by checking the slots first. Example: a full
        /// standard crate load gives x ±0.715, y 0.25–1.279 and z ±0.635.
        /// </summary>
        public static (Vector3, Vector3) LoadBox(PalletLoad load, bool half = false)
        {
            var size = LoadSize(load, half);
            var least = Vector3.positiveInfinity;
            var most = Vector3.negativeInfinity;
            foreach (var slot in LoadSlots(load, half)) {
                var centre = slot + new Vector3(0f, PalletHeight + size.y / 2f, 0f);
                least = Vector3.Min(least, centre - size / 2f);
                most = Vector3.Max(most, centre + size / 2f);
            }
            return (least, most);
        }

        /// <summary>
        /// Builds vertical rope loops across the load at z = ±RopeOpening, or a single one near the
        /// centre on a half pallet, running from just under the top boards over the load top. A
        /// horizontal band then goes round the load at RopeBand of its height. Loops always clear
        /// at least half the pallet width. Example for standard crates: side 0.7375, top 1.2915,
        /// band height about 0.816, band half-sizes 0.7275 by 0.6475.
        /// </summary>
        public static List<Vector3[]> RopeLoops(PalletLoad load, bool half = false)
        {
            var loops = new List<Vector3[]>();
            if (LoadSlots(load, half).Length == 0) return loops;
            var (least, most) = LoadBox(load, half);
            float rope = RopeHalf;
            float side = Math.Max(Math.Max(-least.x, most.x), PalletWidth / 2) + rope;
            float top = most.y + rope;
            float bottom = PalletHeight - PalletTopBoards - rope;
            foreach (float at in half ? new[] { HalfRopeOpening } : new[] { -RopeOpening, RopeOpening })
                loops.Add(new[] { new Vector3(-side, bottom, at), new Vector3(-side, top, at), new Vector3(side, top, at), new Vector3(side, bottom, at) });
            float band = PalletHeight + (most.y - PalletHeight) * RopeBand;
            float bx = Math.Max(-least.x, most.x) + rope;
            float bz = Math.Max(-least.z, most.z) + rope;
            loops.Add(new[] { new Vector3(-bx, band, -bz), new Vector3(-bx, band, bz), new Vector3(bx, band, bz), new Vector3(bx, band, -bz) });
            return loops;
        }

        /// <summary>
        /// The match ignores case and surrounding spaces; any other text or null gives None.
        /// </summary>
        public static PalletLoad LoadOf(string sizeDescription)
        {
            switch ((sizeDescription ?? "").Trim().ToLowerInvariant()) {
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

        /// <summary>
        /// On a half pallet, standard crates and medium packages sit turned, with x and z swapped,
        /// as one centred item. Every other load keeps its full-pallet size.
        /// </summary>
        public static Vector3 LoadSize(PalletLoad load, bool half = false)
        {
            if (half && load == PalletLoad.StandardCrate) return new Vector3(1.27f, 1.029f, 0.71f);
            if (half && load == PalletLoad.MediumPackage) return new Vector3(1.216f, 1.016f, 0.698f);
            switch (load) {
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
        /// Half pallets hold one centred item, or three small crates in a row. Large crates and
        /// large packages do not fit, so they get no slots.
        /// </summary>
        public static Vector3[] LoadSlots(PalletLoad load, bool half)
        {
            if (!half) return LoadSlots(load);
            switch (load) {
                case PalletLoad.StandardCrate:
                case PalletLoad.MediumPackage:
                case PalletLoad.StandardPackage:
                case PalletLoad.SmallPackage:
                    return new[] { Vector3.zero };
                case PalletLoad.SmallCrate:
                    return new[] { new Vector3(-0.478f, 0f, 0f), Vector3.zero, new Vector3(0.478f, 0f, 0f) };
                default:
                    return new Vector3[0];
            }
        }

        /// <summary>
        /// Slot centres on the pallet top. Small crates fill a 3 × 2 grid, and the other loads sit
        /// in one row along x or z.
        /// </summary>
        public static Vector3[] LoadSlots(PalletLoad load)
        {
            switch (load) {
                case PalletLoad.LargeCrate:
                case PalletLoad.LargePackage:
                    return new[] { Vector3.zero };
                case PalletLoad.StandardCrate:
                    return new[] { new Vector3(-0.36f, 0f, 0f), new Vector3(0.36f, 0f, 0f) };
                case PalletLoad.SmallCrate:
                    return new[] { -0.478f, 0f, 0.478f }
                        .SelectMany(x => new[] { new Vector3(x, 0f, -0.32f), new Vector3(x, 0f, 0.32f) }).ToArray();
                case PalletLoad.MediumPackage:
                    return new[] { new Vector3(-0.352f, 0f, 0f), new Vector3(0.352f, 0f, 0f) };
                case PalletLoad.StandardPackage:
                    return new[] { new Vector3(0f, 0f, -0.31f), new Vector3(0f, 0f, 0.31f) };
                case PalletLoad.SmallPackage:
                    return new[] { new Vector3(0f, 0f, -0.42f), Vector3.zero, new Vector3(0f, 0f, 0.42f) };
                default:
                    return new Vector3[0];
            }
        }

        /// <summary>
        /// Tries every assignment of the size axes to the wanted x, y and z and keeps the one with
        /// the smallest summed size difference, with the first order winning ties. It returns which
        /// wanted axis the size's z and y ended up on. Example: size (0.71, 1.27, 1.029) against
        /// wanted (0.71, 1.029, 1.27) matches exactly with order 0, 2, 1 and returns (1, 2).
        /// </summary>
        public static (int, int) LoadAxes(Vector3 size, Vector3 want)
        {
            int[] best = null;
            float bestMiss = float.MaxValue;
            foreach (var order in new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 1 }, new[] { 1, 0, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 }, new[] { 2, 1, 0 } }) {
                float miss = Math.Abs(size[order[0]] - want.x) + Math.Abs(size[order[1]] - want.y) + Math.Abs(size[order[2]] - want.z);
                if (miss < bestMiss) {
                    bestMiss = miss;
                    best = order;
                }
            }
            return (Array.IndexOf(best, 2), Array.IndexOf(best, 1));
        }

        /// <summary>
        /// Weight scales with length × width relative to the default plank, and with thickness
        /// relative to 0.045 m, so a default plank weighs exactly plankLb. Example: a 2.5 m plank
        /// of default width and thickness at 5 lb weighs about 14.33 lb.
        /// </summary>
        public static float PlankMass(Rules.PlankShape s, float plankLb) => WoodWeight(plankLb * PlankLength(s.length) * PlankWidth(s) / 0.132544f * PlankThickScale(s.thick));

        public static float PlankMass(Rules.PlankShape s) => PlankMass(s, Rules.PlankMass0);

        /// <summary>
        /// The look is ignored, so any colour or texture on a default-sized plank still counts as
        /// plain.
        /// </summary>
        public static bool PlankPlain(Rules.PlankShape s) =>
            s.length == 0 && s.width == 0 && s.grid == 0 && s.thick == 0 && !s.end;

        public static float PlankThick(int thick) => thick > 0 ? PlankGrid(thick) : PlankThickness;
        public static float PlankThickScale(int thick) => PlankThick(thick) / PlankThickness;
        /// <summary>
        /// Switches the plank to grid sizing and moves to the next 0.05 m step up or down from its
        /// current width. A width exactly on a step moves a full step, thanks to the 1e-4
        /// tolerance. The default 0.152 m gives grid 4 (0.2 m) going up and grid 3 (0.15 m) going
        /// down. Width steps are cleared, so the plank stays on grid sizing from then on.
        /// </summary>
        public static Rules.PlankShape PlankWider(Rules.PlankShape s, int step)
        {
            if (step == 0) return s;
            double f = PlankWidth(s) / (double)PlankGridStep;
            int n = step > 0 ? (int)Math.Floor(f + 1e-4) + 1 : (int)Math.Ceiling(f - 1e-4) - 1;
            s.grid = Clamp(n, 1, PlankGridSizes);
            s.width = 0;
            return s;
        }

        /// <summary>
        /// Planks test box faces and poles test their sides. Any rod may also lie on a box face.
        /// </summary>
        public static bool FaceOn(Rules.RidePiece on, Rules.RidePiece item, float near) =>
            (on.plank ? OnBoxFace(on, item, near) : on.pole && OnPoleSide(on, item, near)) || LiesOnFace(on, item, near);

        public static bool IsHalfMark(float health) => health == HalfMark;

        public const float HalfDepth = 0.64f, HalfMass = 22.5f;

        /// <summary>
        /// Subtracts step from the x of the right sample and the z of the ahead sample, crosses the
        /// two differences from at, normalises the result and negates its y component.
        /// </summary>
        public static Vector3 CrestNormal(Vector3 at, Vector3 right, Vector3 ahead, float step) {
            var n = Vector3.Cross(at - new Vector3(right.x - step, right.y, right.z),
                at - new Vector3(ahead.x, ahead.y, ahead.z - step)).normalized;
            n.y = -n.y;
            return n;
        }

        /// <summary>
        /// KiciaPort is the port number WoodHundredths checks for the lower wood rates.
        /// </summary>
        public const int KiciaPort = 22;

        /// <summary>
        /// Ride fills at, box, reach and boxed. The other fields are set by callers. The plank,
        /// pole and rod flags choose which face test applies, radius and length drive OnPoleSide,
        /// halfSide and halfUp feed RestLift, and nailed allows the box contact tests in Rides.
        /// </summary>
        public struct RidePiece {
            public RestBox box;
            public Vector3 at;
            public float reach, length, radius, halfSide, halfUp;
            public bool plank, pole, rod, boxed, nailed;
        }

        /// <summary>
        /// c is the centre, x, y and z the box's unit axes and h its half extents along them. Reach
        /// gives the box's half width along l, scaled by the length of l.
        /// </summary>
        public struct RestBox {
            public Vector3 c, x, y, z, h;
            public Vector3 Axis(int k) => k == 0 ? x : k == 1 ? y : z;
            public float Reach(Vector3 l) => h.x * Math.Abs(Vector3.Dot(x, l)) +
                h.y * Math.Abs(Vector3.Dot(y, l)) + h.z * Math.Abs(Vector3.Dot(z, l));
        }

        public struct PlankBoard {
            public string boat;
            public string texture;
            public int part;
            public bool detail;
            public float u, v, au, av, cu, cv;

            public PlankBoard(string boat, int part, string texture, bool detail, float u, float v, float au, float av, float cu, float cv)
            {
                this.boat = boat;
                this.part = part;
                this.texture = texture;
                this.detail = detail;
                this.u = u;
                this.v = v;
                this.au = au;
                this.av = av;
                this.cu = cu;
                this.cv = cv;
            }
        }

        /// <summary>
        /// LoadOf produces these values from size descriptions, and LoadSize and LoadSlots turn
        /// them into item sizes and positions.
        /// </summary>
        public enum PalletLoad
        {
            None = 0,
            LargeCrate = 1,
            StandardCrate = 2,
            SmallCrate = 3,
            LargePackage = 4,
            MediumPackage = 5,
            StandardPackage = 6,
            SmallPackage = 7,
        }

        /// <summary>
        /// The all-zero default is the plain default plank, which PlankDecode returns for any value
        /// it cannot read.
        /// </summary>
        public struct PlankShape {
            public int look, length, width, grid, thick;
            public bool end;
        }

        /// <summary>
        /// Expresses the item's position in the box's frame and rejects it if it lies outside any
        /// face slab by more than near. It then takes the face with the smallest gap and requires
        /// that gap to be within near and the item's z axis to point into that face. For an item
        /// above the top face, its z axis must point down with a dot above 0.9.
        /// </summary>
        public static bool OnBoxFace(Rules.RidePiece on, Rules.RidePiece item, float near) {
            if (!on.boxed) return false;
            var off = BoxLocal(on.box, item.at - on.box.c);
            var vert = BoxLocal(on.box, item.box.z);
            var h = on.box.h;
            int best = -1; float bestGap = float.MaxValue;
            for (int i = 0; i < 3; i++) {
                if (Math.Abs(off[i]) > h[i] + near) return false;
                float gap = Math.Abs(h[i] - Math.Abs(off[i]));
                if (gap < bestGap) { bestGap = gap; best = i; }
            }
            return bestGap <= near && (off[best] >= 0 ? -vert[best] : vert[best]) > 0.9f;
        }

        /// <summary>
        /// The pole runs from at along its negative z for its length. The item must lie within
        /// radius + near of the axis and between the ends, allowing near beyond each end. At the
        /// far end cap its z must point along +z, and at the near cap along −z. On the side, its z
        /// must point toward the pole axis, since (−o.x, −o.y) runs from the item back to the axis,
        /// with a dot above 0.7.
        /// </summary>
        public static bool OnPoleSide(Rules.RidePiece pole, Rules.RidePiece item, float near) {
            var o = BoxLocal(pole.box, item.at - pole.at);
            var vert = BoxLocal(pole.box, item.box.z);
            float reach = pole.radius + near;
            if (Math.Abs(o.x) > reach || Math.Abs(o.y) > reach ||
                o.z > near || o.z < -pole.length - near) return false;
            if ((o.z <= -pole.length + 0.01f && vert.z > 0.9f) ||
                (o.z >= -0.01f && vert.z < -0.9f)) return true;
            var outward = new Vector3(-o.x, -o.y, 0);
            return outward.magnitude > 0.01f && Vector3.Dot(vert, outward.normalized) > 0.7f;
        }

        /// <summary>
        /// The quick test applies the face rules when the item is within the combined reach of a
        /// boxed base, or always for an unboxed one. Failing that, only nailed planks and poles on
        /// both sides qualify: either box resting on the other, or, when side contact is allowed,
        /// the two lying side by side. Each test is filtered first by a centre distance that allows
        /// at least SideGap for side contact.
        /// </summary>
        public static bool Rides(Rules.RidePiece on, Rules.RidePiece item, bool side, float near) {
            float reach = on.reach + 2 * near + item.reach;
            if ((!on.boxed || (item.at - on.box.c).sqrMagnitude <= reach * reach) && FaceOn(on, item, near))
                return true;
            if (!item.nailed || !on.boxed || !item.boxed ||
                (!on.plank && !on.pole) || (!item.plank && !item.pole)) return false;
            float share = on.reach + item.reach + (side ? Math.Max(near, SideGap) : near);
            return (item.box.c - on.box.c).sqrMagnitude <= share * share &&
                (BoxRests(on.box, item.box, near) || BoxRests(item.box, on.box, near) ||
                 side && BoxSide(on.box, item.box, Rules.SideGap, Rules.SideTurn));
        }

        /// <summary>
        /// Repeats until nothing changes. A nailed rider is kept if it hangs directly on the base
        /// (via −1) or on a rider already kept. Cycles, indices out of range and riders that are
        /// not nailed are never kept. Example: via [−1, 0, 1, 3] with all nailed gives true, true,
        /// true, false. nailed needs at least as many entries as via.
        /// </summary>
        public static bool[] KeptRiders(int[] via, bool[] nailed) {
            var kept = new bool[via.Length];
            bool again = true;
            while (again) {
                again = false;
                for (int i = 0; i < via.Length; i++) {
                    if (kept[i] || !nailed[i]) continue;
                    if (via[i] == -1 || (via[i] >= 0 && via[i] < via.Length && kept[via[i]])) {
                        kept[i] = again = true;
                    }
                }
            }
            return kept;
        }

        /// <summary>
        /// After a bounding-sphere check, the lower box's most vertical axis is turned upward and
        /// must have a y component of at least RestUp. The upper box's lowest point along that axis
        /// must then sit within near of the lower box's top face. Finally the boxes must not be
        /// separated along any of the 15 axes of the separating axis test, each allowed near of
        /// slack.
        /// </summary>
        public static bool BoxRests(Rules.RestBox lower, Rules.RestBox upper, float near)
        {
            var d = upper.c - lower.c;
            float share = lower.h.magnitude + upper.h.magnitude + near;
            if (d.sqrMagnitude > share * share) return false;
            int k = 0;
            for (int i = 1; i < 3; i++)
                if (Math.Abs(lower.Axis(i).y) > Math.Abs(lower.Axis(k).y)) k = i;
            var lay = lower.Axis(k);
            if (lay.y < 0) lay = -lay;
            if (lay.y < RestUp || Math.Abs(Vector3.Dot(d, lay) - upper.Reach(lay) - lower.h[k]) > near) return false;
            for (int i = 0; i < 3; i++) {
                if (BoxesApart(lower, upper, d, lower.Axis(i), near) ||
                    BoxesApart(lower, upper, d, upper.Axis(i), near)) return false;
                for (int j = 0; j < 3; j++)
                    if (BoxesApart(lower, upper, d, Vector3.Cross(lower.Axis(i), upper.Axis(j)), near)) return false;
            }
            return true;
        }

        private static bool BoxesApart(Rules.RestBox a, Rules.RestBox b, Vector3 d, Vector3 l, float near)
        {
            float lm = l.sqrMagnitude;
            // Cross products of nearly parallel axes have almost zero length and are skipped. The
            // slack is scaled by the axis length because the axis is not normalised.
            return lm > 1e-6f && Math.Abs(Vector3.Dot(d, l)) >
                a.Reach(l) + b.Reach(l) + near * (float)Math.Sqrt(lm);
        }

        /// <summary>
        /// Side-by-side contact needs the two long axes within turn degrees of parallel in either
        /// direction, at least SideOverlap of overlap along a's long axis, and no separating axis
        /// beyond gap.
        /// </summary>
        public static bool BoxSide(Rules.RestBox a, Rules.RestBox b, float gap, float turn)
        {
            var d = b.c - a.c;
            float share = a.h.magnitude + b.h.magnitude + gap;
            if (d.sqrMagnitude > share * share) return false;
            int ka = Longest(a.h), kb = Longest(b.h);
            var la = a.Axis(ka);
            if (Math.Abs(Vector3.Dot(la, b.Axis(kb))) < Math.Cos(turn * Math.PI / 180)) return false;
            if (a.h[ka] + b.Reach(la) - Math.Abs(Vector3.Dot(d, la)) < Rules.SideOverlap) return false;
            for (int i = 0; i < 3; i++) {
                if (BoxesApart(a, b, d, a.Axis(i), gap) || BoxesApart(a, b, d, b.Axis(i), gap))
                    return false;
                for (int j = 0; j < 3; j++)
                    if (BoxesApart(a, b, d, Vector3.Cross(a.Axis(i), b.Axis(j)), gap)) return false;
            }
            return true;
        }

        /// <summary>
        /// Ties prefer x, then the later of y and z.
        /// </summary>
        private static int Longest(Vector3 h) => h.x >= h.y ? h.x >= h.z ? 0 : 2 : h.y >= h.z ? 1 : 2;

        /// <summary>
        /// An unboxed piece gets zero extents, its centre at its position and a reach of 0. A boxed
        /// piece's centre is the turned local centre offset from at, and its reach is the length of
        /// its half diagonal.
        /// </summary>
        public static RidePiece Ride(Vector3 at, Quaternion turn, bool boxed, Vector3 centre, Vector3 size)
        {
            var h = boxed ? size * 0.5f : Vector3.zero;
            return new RidePiece {
                at = at, boxed = boxed, reach = h.magnitude,
                box = new RestBox { c = boxed ? at + turn * centre : at,
                    x = turn * Vector3.right, y = turn * Vector3.up, z = turn * Vector3.forward, h = h },
            };
        }
        /// <summary>
        /// Expresses v in the box's frame by projecting it on the box's unit axes.
        /// </summary>
        private static Vector3 BoxLocal(Rules.RestBox b, Vector3 v) =>
            new Vector3(Vector3.Dot(v, b.x), Vector3.Dot(v, b.y), Vector3.Dot(v, b.z));

        /// <summary>
        /// Gives the height of a rod's axis above a surface whose normal has the given components
        /// across the rod. A round rod uses halfSide as its radius times the length of those
        /// components. A flat one uses the box support distance. A flat plank lying flat (side 0,
        /// up 1) gives halfUp.
        /// </summary>
        public static float RestLift(float side, float up, float halfSide, float halfUp, bool round) =>
            round ? halfSide * (float)Math.Sqrt(side * side + up * up)
                : halfSide * Math.Abs(side) + halfUp * Math.Abs(up);

        /// <summary>
        /// Tries each face of the base box in turn. The rod's centre must lie over the face,
        /// allowing near past its edges, and the rod's z axis must lean toward that face by at
        /// least 0.05. The rod's centre height above the face must then match its rest lift within
        /// near.
        /// </summary>
        public static bool LiesOnFace(Rules.RidePiece on, Rules.RidePiece item, float near)
        {
            if (!item.rod || !on.boxed) return false;
            var off = BoxLocal(on.box, item.at - on.box.c);
            var vert = BoxLocal(on.box, item.box.z);
            var h = on.box.h;
            for (int i = 0; i < 3; i++) {
                int b = (i + 1) % 3, c = (i + 2) % 3;
                if (Math.Abs(off[b]) > h[b] + near || Math.Abs(off[c]) > h[c] + near) continue;
                float side = off[i] >= 0 ? 1 : -1;
                if (vert[i] * side > -LieFacing) continue;
                var normal = on.box.Axis(i) * side;
                float rx = Vector3.Dot(item.box.x, normal), ry = Vector3.Dot(item.box.y, normal);
                float sideways = RestLift(rx, ry, item.halfSide, item.halfUp, item.pole);
                if (Math.Abs(side * off[i] - h[i] - sideways) <= near) return true;
            }
            return false;
        }
    }
}
