/*
 * Reads the add-on's key settings and turns them into per-frame key checks and short display names
 * for hints. Each shortcut property falls back to a default key when its settings entry is null.
 * The snap key and the hint names are kept in static fields and refreshed through the settings'
 * SettingChanged events, which are hooked lazily on first use; Stamp lets callers notice when the
 * names were rebuilt. The game's throw-back key name is cached separately, keyed by the last
 * KeyCode seen.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    /// <summary>
    /// The keys for the rods, from the settings, kept between frames.
    /// </summary>
    internal static class RodKeys
    {
        /// <summary>
        /// Set once the snap entry's change handler is attached, so it is added only once; until
        /// then snapMain and snapMods keep Left Shift with no modifiers.
        /// </summary>
        private static bool snapHooked;
        private static KeyCode snapMain = KeyCode.LeftShift;
        private static KeyCode[] snapMods = new KeyCode[0];

        /// <summary>
        /// A null entry, as before the settings are bound, yields a shortcut on the fallback key
        /// with no modifiers.
        /// </summary>
        private static BepInEx.Configuration.KeyboardShortcut Get(ConfigEntry<BepInEx.Configuration.KeyboardShortcut> entry, KeyCode fallback)
            => entry?.Value ?? new BepInEx.Configuration.KeyboardShortcut(fallback);

        internal static BepInEx.Configuration.KeyboardShortcut PoleLonger => Get(Settings.PoleLongerKey, KeyCode.Q);
        internal static BepInEx.Configuration.KeyboardShortcut PoleShorter => Get(Settings.PoleShorterKey, KeyCode.E);
        internal static BepInEx.Configuration.KeyboardShortcut PoleThicker => Get(Settings.PoleThickerKey, KeyCode.O);
        internal static BepInEx.Configuration.KeyboardShortcut PoleThinner => Get(Settings.PoleThinnerKey, KeyCode.L);
        internal static BepInEx.Configuration.KeyboardShortcut PlankLonger => Get(Settings.PlankLongerKey, KeyCode.Q);
        internal static BepInEx.Configuration.KeyboardShortcut PlankShorter => Get(Settings.PlankShorterKey, KeyCode.E);
        internal static BepInEx.Configuration.KeyboardShortcut PlankWider => Get(Settings.PlankWiderKey, KeyCode.O);
        internal static BepInEx.Configuration.KeyboardShortcut PlankNarrower => Get(Settings.PlankNarrowerKey, KeyCode.L);
        internal static BepInEx.Configuration.KeyboardShortcut PlankThicker => Get(Settings.PlankThickerKey, KeyCode.I);
        internal static BepInEx.Configuration.KeyboardShortcut PlankThinner => Get(Settings.PlankThinnerKey, KeyCode.K);
        internal static BepInEx.Configuration.KeyboardShortcut PuntKey => Get(Settings.PuntKey, KeyCode.P);

        internal static bool SnapHeld()
        {
            // Hooks on the first call that finds the entry and reads it straight away, so later
            // calls only test the copied key codes.
            if (!snapHooked && Settings.SnapKey != null)
            {
                snapHooked = true;
                Settings.SnapKey.SettingChanged += (s, a) => ReadSnap();
                ReadSnap();
            }

            // A None main key means no snap key is set, so snap never counts as held; every
            // modifier must also be held, while other held keys are ignored.
            if (snapMain == KeyCode.None || !Input.GetKey(snapMain))
                return false;
            for (var m = 0; m < snapMods.Length; m++)
            {
                if (!Input.GetKey(snapMods[m]))
                    return false;
            }

            return true;
        }

        private static void ReadSnap()
        {
            BepInEx.Configuration.KeyboardShortcut k = Settings.SnapKey.Value;
            snapMain = k.MainKey;
            snapMods = k.Modifiers.ToArray();
        }

        internal static BepInEx.Configuration.KeyboardShortcut Longer(bool pole) => pole ? PoleLonger : PlankLonger;
        internal static BepInEx.Configuration.KeyboardShortcut Shorter(bool pole) => pole ? PoleShorter : PlankShorter;

        /// <summary>The key is down this frame, with any modifiers held.</summary>
        internal static bool Down(BepInEx.Configuration.KeyboardShortcut k)
            => k.MainKey != KeyCode.None && Input.GetKeyDown(k.MainKey) && Mods(k);

        /// <summary>The key is held, with any modifiers held.</summary>
        internal static bool Held(BepInEx.Configuration.KeyboardShortcut k)
            => k.MainKey != KeyCode.None && Input.GetKey(k.MainKey) && Mods(k);

        /// <summary>
        /// True for a shortcut with no modifiers; keys held beyond the listed ones do not stop a
        /// match.
        /// </summary>
        private static bool Mods(BepInEx.Configuration.KeyboardShortcut k)
        {
            foreach (KeyCode m in k.Modifiers)
            {
                if (!Input.GetKey(m))
                    return false;
            }

            return true;
        }

        /// <summary>The shortcut written, or a dash for none.</summary>
        internal static string Name(BepInEx.Configuration.KeyboardShortcut k)
            => k.MainKey == KeyCode.None ? "-" : k.ToString();


        /// <summary>
        /// Cached hint names; null means not built yet, and Forget clears them all at once.
        /// </summary>
        private static string lengthPole;
        private static string lengthPlank;
        private static string widthPole;
        private static string widthPlank;
        private static string thick;
        private static string brace;
        private static string punt;
        private static string snapName;
        /// <summary>
        /// Raised by each Forget, so it first becomes 1 when Keep hooks the entries.
        /// </summary>
        private static int stamp;
        /// <summary>
        /// The PoleLongerKey entry seen when the handlers were attached; if Settings holds a
        /// different entry object, Keep hooks the whole set again.
        /// </summary>
        private static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> hookedTo;

        /// <summary>
        /// When Keep fails because an entry is null, the names are built fresh on each call and
        /// nothing is cached.
        /// </summary>
        internal static string LengthPair(bool pole) => Keep() ? pole ? lengthPole ?? (lengthPole = MakeLength(pole: true)) : lengthPlank ?? (lengthPlank = MakeLength(pole: false)) : MakeLength(pole);

        internal static string WidthPair(bool pole) => Keep() ? pole ? widthPole ?? (widthPole = MakeWidth(pole: true)) : widthPlank ?? (widthPlank = MakeWidth(pole: false)) : MakeWidth(pole);

        internal static string ThickPair() => Keep() ? thick ?? (thick = MakeThick()) : MakeThick();

        internal static string BraceName() => Keep() ? brace ?? (brace = MakeBrace()) : MakeBrace();

        internal static string PuntName() => Keep() ? punt ?? (punt = MakePunt()) : MakePunt();

        internal static string SnapName() => Keep() ? snapName ?? (snapName = MakeSnap()) : MakeSnap();

        /// <summary>Changes whenever the names are read again.</summary>
        internal static int Stamp()
        {
            Keep();
            return stamp;
        }

        /// <summary>
        /// Joins the two names with a slash, so the pole defaults give the Q name, a slash, then
        /// the E name.
        /// </summary>
        private static string MakeLength(bool pole) => Name(Longer(pole)) + "/" + Name(Shorter(pole));
        private static string MakeWidth(bool pole) => pole ? Name(PoleThicker) + "/" + Name(PoleThinner) : Name(PlankWider) + "/" + Name(PlankNarrower);
        private static string MakeThick() => Name(PlankThicker) + "/" + Name(PlankThinner);
        /// <summary>
        /// Falls back to H when the brace entry is null.
        /// </summary>
        private static string MakeBrace() => Name(Settings.BraceKey?.Value ?? new BepInEx.Configuration.KeyboardShortcut(KeyCode.H));
        private static string MakePunt() => Name(PuntKey);
        private static string MakeSnap() => Name(Get(Settings.SnapKey, KeyCode.LeftShift));

        internal static string PuntForwardName => "Q";

        /// <summary>The game's RotateRight key, which strokes back, written fresh whenever it changes.</summary>
        internal static string PuntBackName()
        {
            KeyCode current = GameInput.GetKeyCode(InputName.RotateRight);
            // The null test makes the first call build the string even when the key equals the
            // field's default, KeyCode.None.
            if (back == null || current != backKey)
            {
                backKey = current;
                back = current.ToString();
            }

            return back;
        }

        private static KeyCode backKey;
        private static string back;

        private static bool Keep()
        {
            // Fast path once hooked, as long as Settings still holds the same entry object.
            if (hookedTo != null && hookedTo == Settings.PoleLongerKey)
                return true;

            ConfigEntry<BepInEx.Configuration.KeyboardShortcut>[] all =
            {
                Settings.BraceKey, Settings.PuntKey, Settings.SnapKey,
                Settings.PoleLongerKey, Settings.PoleShorterKey, Settings.PoleThickerKey, Settings.PoleThinnerKey,
                Settings.PlankLongerKey, Settings.PlankShorterKey, Settings.PlankWiderKey, Settings.PlankNarrowerKey,
                Settings.PlankThickerKey, Settings.PlankThinnerKey,
            };
            // Any null entry means the settings are not all bound yet; nothing is hooked and the
            // next call tries again.
            if (all.Any(e => e == null))
                return false;
            foreach (ConfigEntry<BepInEx.Configuration.KeyboardShortcut> e in all)
                e.SettingChanged += (s, a) => Forget();
            hookedTo = all[3];
            // Clears any names built before the hooks existed and bumps the stamp.
            Forget();
            return true;
        }

        private static void Forget()
        {
            snapName = null;
            punt = null;
            brace = null;
            thick = null;
            widthPlank = widthPole = null;
            lengthPlank = lengthPole = null;
            stamp++;
        }
    }
}
