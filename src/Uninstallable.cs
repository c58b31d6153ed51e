/*
 * Reports that uninstall is not prepared and that startup never blocks gameplay.
 */
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    internal static class Uninstall
    {
        internal static bool Prepared => false;
    }

    internal static class Startup
    {
        internal static bool BlocksGameplay => false;
    }
}
