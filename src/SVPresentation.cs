/*
 * Shows a list of the installed Silent Vanilla series mods on the truck screen after each
 * single-mode scene load. OnSceneLoaded starts the Show coroutine on the plugin instance. Show
 * decides whether this client may present, using a persistent marker object, the
 * generation-authority check and the series priority list. It then waits for the screen to exist,
 * settle and stop typing. Finally it builds the list from the loaded BepInEx plugins and posts it
 * with Say.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MivaLia
{
    // Presentation page: a single mod list, posted to the truck screen after the Taxman line.
    internal static class SVPresentation
    {
        /// <summary>
        /// One-based position of this mod in SeriesGUIDs; Outranked only looks at entries with a
        /// smaller UID.
        /// </summary>
        internal const int UID = 2;
        internal const string MarkerName = "SV_PresentationMarker";
        /// <summary>
        /// The wait limits are in seconds, summed from Time.deltaTime while the game runs.
        /// </summary>
        private const float ScreenWaitMax = 20f;
        // How long to wait for the scene to settle before posting the list.
        private const float SettleSeconds = 3f;
        private const float TypingWaitMax = 10f;
        /// <summary>
        /// Static, so once set it stays true for the whole process; it lets the creating client get
        /// past the marker check on later scene loads.
        /// </summary>
        private static bool ownsMarker;

        const string ThisModName = "SilentVanilla Maps";

        // Only the generation authority shows the presentation.
        internal static bool WouldShow()
        {
            return Plugin.IsGenerationAuthority();
        }

        static bool Installed(string guid)
        {
            try
            {
                PluginInfo info;
                // A plugin counts only when it is both registered and has a live instance; any
                // exception counts as not installed.
                return Chainloader.PluginInfos.TryGetValue(guid, out info)
                    && info != null && info.Instance != null;
            }
            catch (Exception) { return false; }
        }

        // Entries before this mod's UID in SeriesGUIDs have priority.
        static bool Outranked()
        {
            for (int i = 0; i < SeriesGUIDs.Length; i++)
            {
                // With UID 2, i = 0 checks "silent.vanilla" and i = 1 breaks, so only that one mod
                // can outrank this one.
                if (i + 1 >= UID) break;
                if (Installed(SeriesGUIDs[i])) return true;
            }
            return false;
        }

        internal static void Install()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads are ignored, so each full scene change starts at most one coroutine.
            if (mode != LoadSceneMode.Single) return;
            if (Plugin.Instance == null) return;
            Plugin.Instance.StartCoroutine(Show());
        }

        static IEnumerator Show()
        {
            // The marker survives scene loads, so the presentation runs once per session;
            // only the client that created it shows the list again.
            bool preExisting = GameObject.Find(MarkerName) != null;
            if (preExisting && !ownsMarker) yield break;

            if (!preExisting)
            {
                // Authority and priority are checked only when the marker is first created, not on
                // later loads by the owner.
                if (!WouldShow() || Outranked()) yield break;
                GameObject marker = new GameObject(MarkerName);
                UnityEngine.Object.DontDestroyOnLoad(marker);
                ownsMarker = true;
            }

            float waited = 0f;
            while (TruckScreenText.instance == null && waited < ScreenWaitMax)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            // Giving up here keeps the marker and ownsMarker, so the next single load tries again.
            if (TruckScreenText.instance == null) yield break;

            yield return new WaitForSeconds(SettleSeconds);

            waited = 0f;
            // The loop also ends on timeout, so the list is posted even if earlier text is still
            // typing.
            while (TruckScreenText.instance != null && TruckScreenText.instance.isTyping && waited < TypingWaitMax)
            {
                waited += Time.deltaTime;
                yield return null;
            }

            List<string> mods = SeriesMods();
            Say(Message(mods));

            if (Plugin.DebugLog != null && Plugin.DebugLog.Value && Plugin.LogSource != null)
                Plugin.LogSource.LogInfo("Taxman presentation shown after settle. Series mods installed: "
                    + string.Join(", ", mods.ToArray()));
        }

        static string Message(List<string> mods)
        {
            List<string> lines = new List<string>();
            // For example, mods "A" and "B" give the header line followed by two green lines, "»
            // A" and "» B".
            for (int i = 0; i < mods.Count; i++) lines.Add(Green("» " + mods[i]));
            return "<b>==========  SILENT VANILLA MODS  ==========</b>\n"
                + string.Join("\n", lines.ToArray());
        }

        // Wrap a line so the colour ends after it instead of continuing.
        static string Green(string line) { return "<color=#00FF00>" + line + "</color>"; }

        static List<string> SeriesMods()
        {
            List<string> mods = new List<string>();
            try
            {
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    if (info == null || info.Metadata == null || string.IsNullOrEmpty(info.Metadata.GUID))
                        continue;
                    // This is a case-insensitive prefix match, so any GUID beginning with this
                    // text is listed, not only the two in SeriesGUIDs.
                    if (!info.Metadata.GUID.StartsWith("silent.vanilla", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (info.Instance == null) continue;  // disabled
                    mods.Add(info.Metadata.Name);
                }
            }
            catch (Exception e)
            {
                if (Plugin.LogSource != null && Plugin.DebugLog != null && Plugin.DebugLog.Value)
                    Plugin.LogSource.LogWarning("Series discovery failed; showing this mod only\n" + e);
            }
            // The fallback applies only when nothing was collected, including when the loop threw
            // before adding any entry.
            if (mods.Count == 0) mods.Add(ThisModName);
            // Sorting by name makes the order independent of plugin load order.
            mods.Sort(StringComparer.OrdinalIgnoreCase);
            return mods;
        }

        // Highest priority first; this mod is UID 2.
        static readonly string[] SeriesGUIDs =
        {
            "silent.vanilla",        // UID 1
            "silent.vanilla.maps"    // UID 2
        };


        static void Say(string text)
        {
            try
            {
                // The instance is read again here because it may have changed during the waits;
                // failures are logged only when debug logging is on.
                TruckScreenText ts = TruckScreenText.instance;
                if (ts != null)
                    ts.MessageSendCustom(string.Empty, text, 0);
            }
            catch (Exception e)
            {
                if (Plugin.LogSource != null && Plugin.DebugLog != null && Plugin.DebugLog.Value)
                    Plugin.LogSource.LogWarning("Presentation page failed\n" + e);
            }
        }
    }
}
