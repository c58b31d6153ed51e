/*
 * Stateless game rules for pole sizing, hull repair costs, tarp wear and cover claims, crate crack
 * thresholds, cargo water damage and drying, and hover-hint layout. Methods chain through the
 * shared constants: PoleMass builds on PoleLength and PoleTenths, and AdvanceCondition combines
 * RainDamagePerHour, DryingPerHour and Ruined. Many inputs are cleaned first, with NaN, infinity
 * or negatives turned to zero or clamped, so callers get bounded values. TarpWearPerDay also
 * serves as the divisor 10 and TarpFullHealth as the 100 cap in unrelated formulas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using Crest;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    public static class Rules
    {
        public const float PoleMin = 0.2f, PoleMax = 8f, PoleStep = 0.1f, PoleShopLength = 2f, PoleKgPerMetre = 2f,
                           PolePush = 1.25f, PoleFender = 1.908f;
        public const double PoleStrip = 3.4;
        public const int PoleValue = 60, PoleBundleCount = 4, PoleBundleValue = 240;

        /// <summary>
        /// Price, capacity and lumber value give the plank count; for example price 1000, capacity
        /// 100 and lumber value 128 give 35. A nonpositive price or lumber value falls back to
        /// capacity/120. NaN or anything under 1.5 returns 1, and the result is capped at 1e6
        /// before the int cast.
        /// </summary>
        public static int PlanksPerPercent(int boatPrice, double capacity, double lumberValue)
        {
            double c = boatPrice > 0 && lumberValue > 0
                ? boatPrice * 3.5 * 0.01 * capacity * 0.10 / (lumberValue / 128.0)
                : capacity / 120.0;
            return double.IsNaN(c) || c < 1.5 ? 1 : (int)Math.Min(1e6, Math.Round(c, MidpointRounding.AwayFromZero));
        }
        public static bool Caulked(double oakum, double damage, double capacity)
        {
            // Oakum must reach capacity times damage, with damage capped at 1%, allowing 0.01
            // slack; damage 0.05 on capacity 200 needs 1.99.
            return capacity > 0 && damage > 0 && oakum + 0.01 >= Math.Min(0.01, damage) * capacity;
        }
        public const float TarpFullHealth = 100f, TarpWearPerDay = 10f, TarpTie = 0.01f;
        private static readonly float[] CrackCuts = { 0.8471f, 0.5725f, 0.4824f, 0.3804f, 0.2941f, 0.2275f, 0.1647f, 0.1098f, 0.0745f, 0.0471f, 0.0353f };
        public const double ImmersionPerHour = 12.5, RainAtImmersionRate = 8;
        public const float RainThreshold = 0.1f, RuinedCondition = 19.5f, DryingCeiling = 80f, LuxuryDryingCeiling = 50f;
        public const double ClearDayDryingPerHour = 1.4457831325301205;
        public const double ImmersionStart = 0.14; // direct splash begins at 14% submersion

        public static string HullHint(double progress, double damage, int planks)
        {
            // Only finished progress shows 100; otherwise the value is capped at 99. The 1e-4
            // lifts products like 0.57*100 that land just under a whole number.
            int pct = progress >= 1 ? 100 : progress > 0 ? Math.Min(99, (int)Math.Floor(progress * 100 + 1e-4)) : 0;
            return pct + "%\nShip hull damage: " + (damage * 100).ToString("0.00", CultureInfo.InvariantCulture)
                + "%\nPlanks required to fix 1%: " + planks;
        }
        /// <summary>
        /// With lumber, k is ignored: i=1, j=2 gives 14.
        /// </summary>
        public static int PlankLook(bool lumber, int i, int k, int j) { return lumber ? 8 + 4 * i + j : 4 * i + 2 * k + j; }

        /// <summary>
        /// Triangle wave folding any distance, negative ones included, into 0..PoleStrip with
        /// period 6.8; d=5 gives 1.8.
        /// </summary>
        public static double PoleGrain(double d) { const double period = 2 * PoleStrip; var p = d % period; if (p < 0) p += period; return p <= PoleStrip ? p : period - p; }
        /// <summary>
        /// Smoothstep on a clamped t; 0.5 stays 0.5.
        /// </summary>
        public static double Eased(double t) { t = Clamp(t, 0, 1); return t * t * (3 - 2 * t); }
        /// <summary>
        /// 2 m at 2 kg/m times 4 poles gives 16 kg.
        /// </summary>
        public static float PoleBundleMass => PoleMass(PoleShopLength) * PoleBundleCount;
        /// <summary>
        /// Clamps to 0.2–8 m and returns tenths, so 3.14 gives 31; NaN or infinity gives 20.
        /// </summary>
        public static int PoleTenths(double metres) { return double.IsNaN(metres) || double.IsInfinity(metres) ? 20 : (int)Math.Round(Clamp(metres, PoleMin, PoleMax) * 10); }
        /// <summary>
        /// Dividing by TarpWearPerDay, which is 10, turns tenths back into metres snapped to 0.1.
        /// </summary>
        public static float PoleLength(double metres) { return PoleTenths(metres) / TarpWearPerDay; }
        public static float PoleMass(double metres) { return PoleLength(metres) * PoleKgPerMetre; }
        /// <summary>
        /// Non-finite or negative parts count as zero, and the sum is capped at 100.
        /// </summary>
        public static float RepairedHealth(float tarp, float pack) { return (float)Math.Min(TarpFullHealth, Math.Max(0, Finite(tarp)) + Math.Max(0, Finite(pack))); }

        public static float TarpHealth(float startHealth, double startClock, double now, bool wearing)
        {
            // Wear is linear at 10 per day while wearing; a clock that went backwards counts as no
            // time.
            return (float)Clamp(wearing ? Finite(startHealth) - TarpWearPerDay * Math.Max(0, now - startClock) : Finite(startHealth), 0, TarpFullHealth);
        }
        static float Finite(float x) { return float.IsNaN(x) || float.IsInfinity(x) ? 0 : x; }
        public static int TearSeed(float[] sides)
        {
            int h = 17;
            // Sides are scaled by 10, rounded and sorted, so the same set in any order gives the
            // same seed.
            foreach (var x in sides.Select(x => (int)Math.Round(x * TarpWearPerDay)).OrderBy(x => x)) h = h * 31 + x;
            return h;
        }
        public static int TarpClaim(IList<(float Tie, bool Awning, float Length)> c)
        {
            // Returns -1 for null or empty input.
            if (c == null || c.Count == 0) return -1; float best = c.Max(x => x.Tie); int win = -1;
            // Candidates within TarpTie of the best Tie compete; an awning beats a non-awning,
            // then the shorter one wins, and exact ties keep the earlier index. Ties 0.5 and 0.495
            // with only the second an awning pick the second.
            for (int i = 0; i < c.Count; i++) if (!(c[i].Tie < best - TarpTie) && (win < 0 || c[i].Awning && !c[win].Awning || c[i].Awning == c[win].Awning && c[i].Length < c[win].Length)) win = i;
            return win;
        }
        public static double Clamp(double x, double lo, double hi) { return Math.Max(lo, Math.Min(hi, x)); }
        /// <summary>
        /// Banker's rounding, so 2.5 gives 2; out-of-range values throw OverflowException.
        /// </summary>
        public static int Round(double x) { return checked((int)Math.Round(x, MidpointRounding.ToEven)); }
        /// <summary>
        /// A saved hour of zero or less means nothing saved.
        /// </summary>
        public static bool StaleSave(double savedHour, double gameHour) { return savedHour > 0 && Math.Abs(savedHour - gameHour) > 0.01; }
        public static int WaterHintPercent(float health) { return Mathf.RoundToInt(TarpFullHealth - Mathf.Clamp(health, 0, TarpFullHealth)); }
        public static bool FragileGood(int good) { return good == 20 || good == 34 || good == 55; }
        /// <summary>
        /// Added hull damage is weighted by 250: impact 10 with hullAdded 0.02 gives 15.
        /// </summary>
        public static float FragileDamage(float impact, float hullAdded) { return (float)Math.Min(TarpFullHealth, Math.Max(0, impact) + Math.Max(0, hullAdded) * 250f); }
        public static int DamagePercent(float impact) { return Mathf.RoundToInt(Mathf.Clamp(impact, 0, TarpFullHealth)); }
        public static float IntactFactor(float impact) { return (TarpFullHealth - Mathf.Clamp(impact, 0, TarpFullHealth)) / TarpFullHealth; }
        public static float CrackCut(int damagePercent)
        {
            // Undamaged crates get 2, above every table entry.
            if (damagePercent <= 0) return 2f;
            float h = Math.Min(100, damagePercent) / TarpFullHealth;
            // From 1% to 10%, interpolates between the first two entries over 0.09, with TarpTie
            // serving as the 1% offset.
            if (h <= 0.1f) return CrackCuts[0] + (CrackCuts[1] - CrackCuts[0]) * (h - TarpTie) / 0.09f;
            // Above 10%, tenths index the table linearly; 50% lands exactly on entry 5, and 100%
            // yields i=9 with fraction 1, giving the last entry.
            float x = h * TarpWearPerDay; int i = Math.Min(9, (int)x); return CrackCuts[i] + (CrackCuts[i + 1] - CrackCuts[i]) * (x - i);
        }
        public static int CrackGrain(string mesh) { return mesh == "crate" ? 0 : mesh == "huge_crate" || mesh == "very_big_crate" ? 51 : -1; }
        public static double ConditionFactor(double health, bool alcohol, bool exempt = false)
        {
            health = Clamp(health, 0, 100);
            // Non-exempt alcohol keeps full value at any health above 0, else 0.1; other goods
            // need 90, else 0.1+health/100, so 50 gives 0.6.
            if (!exempt && !(alcohol ? health > 0 : health >= 90)) return alcohol ? 0.1 : 0.1 + health / 100;
            return 1;
        }
        public static bool Ruined(double health) { return health < RuinedCondition; }
        public static float Ceiling(int good)
        {
            PriceProfile profile;
            // Goods without a profile use the regular ceiling.
            return PriceCurves.TryProfile(good, out profile) && profile == PriceProfile.Luxury
                ? LuxuryDryingCeiling : DryingCeiling;
        }
        public static float EffectiveRain(float raw)
        {
            // Non-finite values or rain under 0.1 count as none.
            return !float.IsNaN(raw) && !float.IsInfinity(raw) && raw >= RainThreshold ? raw : 0;
        }
        public static bool DamagingImmersion(double depth, double cargoHeight)
        {
            // Height 1 needs depth of at least 0.14.
            return cargoHeight > 0 && depth > 0 && depth >= cargoHeight * ImmersionStart;
        }
        public static double RainDamagePerHour(double rain, double exposed)
        {
            // Rain 8 at full exposure matches immersion at 12.5 per hour; rain 4 half exposed
            // gives 3.125.
            return ImmersionPerHour * Math.Max(0, rain) / RainAtImmersionRate * Clamp(exposed, 0, 1);
        }
        public static double OpenDryingPerHour(double clouds, double hour)
        {
            // Day runs from 6 up to 17; more than 2 clouds counts as cloudy, cutting drying to 75%
            // by day and 50% at night.
            bool day = hour >= 6 && hour < 17, cloudy = clouds > 2;
            return ClearDayDryingPerHour * (day ? (cloudy ? 0.75 : 1.0) : (cloudy ? 0.5 : 0.75));
        }
        public static double DryingPerHour(double exposed, double clouds, double hour)
        {
            return Clamp(exposed, 0, 1) * OpenDryingPerHour(clouds, hour);
        }
        public static float AdvanceCondition(float health, double gameHours, bool noDry, bool waterContact,
            bool damagingWater, double rain, bool coverKnown, double exposed, double clouds, double hour,
            float ceiling = DryingCeiling)
        {
            gameHours = Math.Max(0, gameHours);
            double damage = (damagingWater ? ImmersionPerHour : 0)
                + (coverKnown ? RainDamagePerHour(rain, exposed) : 0);
            // Any damage wins, so no drying happens in the same step.
            if (damage > 0) return (float)Math.Max(0, health - gameHours * damage);
            // Drying also stops for any rain above zero, even when cover is unknown, for ruined
            // cargo, or at the ceiling.
            if (waterContact || rain > 0 || noDry || !coverKnown || Ruined(health) || health >= ceiling) return health;
            // Health 60 over 2 clear daytime hours fully exposed gains about 2.89, never passing
            // the ceiling.
            return (float)Math.Min(ceiling, health + gameHours * DryingPerHour(exposed, clouds, hour));
        }
        public static string HintSuffix(string description, string lookText, int percent, bool loan,
            int cover = -1, int damage = -1)
        {
            var lines = new List<string>(3);
            // Negative values, like the -1 defaults, leave a line out.
            if (percent >= 0) lines.Add("Water Damage: " + percent.ToString(CultureInfo.InvariantCulture) + "%");
            if (cover >= 0) lines.Add("Cover: " + cover.ToString(CultureInfo.InvariantCulture) + "%");
            if (damage >= 0) lines.Add("Cargo Damage: " + damage.ToString(CultureInfo.InvariantCulture) + "%");
            if (loan) lines.Add("Respondentia");
            if (lines.Count == 0) return "";
            int look = TextLines(lookText), desc = TextLines(description);
            // Newline padding pushes the appended lines below the look text; look 1, desc 1 and 2
            // lines give 1.
            int gap = Math.Max(1, look - desc + 1) + Math.Max(0, lines.Count - 2);
            // Multi-line look text adds more padding: look 3, desc 1 and 3 lines give 3+2+4-1+1,
            // which is 9.
            if (look >= 2) gap = Math.Max(gap, 3 + (lines.Count - 1) + ((look - 2) * 10 + 2) / 3 - Math.Max(1, desc) + 1);
            return new string('\n', gap) + string.Join("\n", lines);
        }
        static int TextLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            // Line count is newlines plus one.
            int n = 1; foreach (var c in text) if (c == '\n') n++; return n;
        }
    }
}
