using System;
using HarmonyLib;

namespace MivaLia
{
    // Keep the textMesh from growing while the quiet window lasts (see
    // TaxmanQuietStart). Postfix runs after vanilla's TypingUpdate has advanced its
    // typing counters; we only revert the text write.
    // Only acts on the exact screen that prefixed TypingUpdate this call.
    [HarmonyPatch(typeof(TruckScreenText), "TypingUpdate")]
    internal static class Patch_TaxmanMuteTyping
    {
        static TruckScreenText muteScreen;
        static int muteLength = -1;

        static void Prefix(TruckScreenText __instance)
        {
            // Both fields are cleared on every call, so a snapshot from an earlier call or another
            // screen never applies.
            muteScreen = null;
            muteLength = -1;
            if (!TaxmanQuietStart.SuppressActive()) return;
            muteScreen = __instance;
            try
            {
                // A failed read leaves -1, which makes the postfix do nothing.
                muteLength = __instance.textMesh.text.Length;
            }
            catch (Exception) { muteLength = -1; }
        }

        static void Postfix(TruckScreenText __instance)
        {
            if (muteScreen != __instance || muteLength < 0) return;
            try
            {
                // Only growth is trimmed. Text that shrank or changed at the same length is left
                // as is.
                if (__instance.textMesh.text.Length > muteLength)
                    __instance.textMesh.text = __instance.textMesh.text.Substring(0, muteLength);
            }
            catch (Exception) { }
        }
    }
}
