using HarmonyLib;
using UnityEngine;

namespace MivaLia
{
    // Start the session without Taxman's typed speeches for a configurable number of
    // seconds after the level loads.
    internal static class TaxmanQuietStart
    {
        internal static BepInEx.Configuration.ConfigEntry<float> QuietSeconds;

        internal static bool SuppressActive()
        {
            try
            {
                // An unset, zero or negative setting disables the quiet window.
                if (QuietSeconds == null || QuietSeconds.Value <= 0f) return false;
                // timeSinceLevelLoad restarts on each load, so every level gets its own window.
                return Time.timeSinceLevelLoad < QuietSeconds.Value;
            }
            catch (System.Exception) { return false; }
        }
    }

    // Prefix: while the quiet window lasts, run only the typing logic setup and skip
    // vanilla's InitializeTextTyping.
    [HarmonyPatch(typeof(TruckScreenText), "InitializeTextTyping")]
    internal static class Patch_TaxmanIntroSilencer
    {
        static bool Prefix(TruckScreenText __instance)
        {
            if (!TaxmanQuietStart.SuppressActive()) return true;
            try
            {
                // A throw here is swallowed, and vanilla is still skipped.
                __instance.InitializeTextTypingLogic();
            }
            catch (System.Exception) { }
            return false;
        }
    }
}
