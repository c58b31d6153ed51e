/*
 * Looks up the Deft Hands plugin through the BepInEx chainloader the first time Installed is read,
 * then caches whether it is loaded and a reflected static SetCurrentItem method. Hold calls that
 * method with the pole and false while the pole is held. If a call throws, the cached method is
 * cleared, so the warning is logged once and later calls do nothing.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    /// <summary>
    /// Hands a held pole back to Deft Hands' HeldItemTracker when that mod is installed.
    /// </summary>
    internal static class DeftHands
    {
        internal const string Guid = "com.melterio.defthands";
        /// <summary>
        /// The lookup runs at most once. If it fails or throws, installed and setCurrent keep
        /// whatever was found up to that point.
        /// </summary>
        private static bool looked;
        private static bool installed;
        private static MethodInfo setCurrent;

        internal static bool Installed
        {
            get { Look(); return installed; }
        }

        private static void Look()
        {
            if (looked) return;
            // This is set before the try, so an early return or an exception still counts as
            // having looked, and the lookup is never retried.
            looked = true;
            try
            {
                PluginInfo pi;
                // The negated Instance uses Unity's object-to-bool check, so an entry whose
                // instance is missing or destroyed counts as not installed.
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out pi) || !pi.Instance) return;
                installed = true;
                Type tracker = pi.Instance.GetType().Assembly.GetType(
                    "DeftHands.Patches.HeldItemTracker");
                setCurrent = AccessTools.Method(tracker, "SetCurrentItem",
                    new[] { typeof(PickupableItem), typeof(bool) });
                if (setCurrent == null)
                    Plugin.Log?.LogWarning("Deft Hands: its HeldItemTracker.SetCurrentItem is gone; the "
                        + "braced pole is not handed back to it after a push.");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Deft Hands could not be looked up: " + e.Message);
            }
        }

        /// <summary>
        /// Hands the pole back to its tracker; a no-op with the mod absent.
        /// </summary>
        internal static void Hold(ShipItem pole)
        {
            // Reading Installed here runs the lookup on the first call if nothing has read it
            // before.
            if (!pole || !pole.held || !Installed || setCurrent == null) return;
            // The null target invokes SetCurrentItem as a static method.
            try { setCurrent.Invoke(null, new object[] { pole, false }); }
            catch (Exception e)
            {
                // Clearing the method makes the guard above return early from now on. Reflection
                // wraps the method's own exception as InnerException.
                setCurrent = null;
                Plugin.Log?.LogWarning("The pole could not be handed to Deft Hands: "
                    + (e.InnerException ?? e).Message);
            }
        }
    }
}
