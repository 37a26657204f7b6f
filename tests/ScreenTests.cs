/*
 * Checks three things on the truck screen: the level announcement, the list line that presents the
 * series, and the quiet start that holds scripted text back. The only state shared between tests
 * is a marker GameObject found by name plus the mod's private static ownsMarker flag. NewSession
 * resets both, which imitates a client joining a session that has no marker yet. OlderSeriesPlugin
 * is an empty plugin under another GUID and stands in for an earlier mod of the series.
 */
using BepInEx;
using BepInEx.Bootstrap;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests
{
    [BepInPlugin("silent.vanilla", "Older Series Mod", "1.0.0")]
    public class OlderSeriesPlugin : BaseUnityPlugin
    {
    }

    // Jobs 12, 13 and 14: the level announcement, the series presentation and the quiet start.
    public class ScreenTests : Host
    {
        private const string Marker = "SV_PresentationMarker";

        private static string ListLine
        {
            // The expected list line is "» " followed by this mod's plugin name, looked up by its
            // GUID in the chainloader's plugin table.
            get { return "» " + Chainloader.PluginInfos[World.PluginGuid].Metadata.Name; }
        }

        // A new session: no marker yet, and this client owns none.
        private static void NewSession()
        {
            // Unity carries out Object.Destroy only at the end of a frame. Without the engine step
            // that follows, the marker could still be found by the next test.
            Object.Destroy(GameObject.Find(Marker));
            Engine.Step();
            DisownMarker();
        }

        private static void DisownMarker()
        {
            // Writes false into the mod's private static ownsMarker. This makes the client act as
            // though some other client created the marker.
            ModType("SVPresentation").GetField("ownsMarker", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
        }

        [Fact]
        public void TheAuthorityAnnouncesEachDungeonLevelWithItsMode()
        {
            Modes("LongRun");
            // Two completed levels show up as LEVEL 3. The second line names the mode in green.
            NewWorld(2).StartRound();
            Engine.Run(2f);
            Assert.Equal("<b>==========  LEVEL 3  ==========</b>\n<color=#00FF00>» Long run</color>", Screen);

            world.Run.LoadLevel(Level("Shop"));
            Engine.Run(2f);
            Assert.DoesNotContain("LEVEL", Screen);

            // Leaving the room it created and joining it again means this client ends up joining
            // rather than creating, and no announcement is expected in that state.
            PhotonNetwork.CreateRoom("announce");
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.JoinRoom("announce");
            world.StartRound();
            Engine.Run(2f);
            Assert.DoesNotContain("LEVEL", Screen);
        }

        [Fact]
        public void TheAnnouncementWaitsForTypingAtMostFiveSeconds()
        {
            Set("QuietSeconds", 0f);
            Modes("LongRun");
            NewWorld(0).StartRound();
            TruckScreenText.instance.pages.Clear();
            // A 400-character page keeps the screen typing. The announcement is expected only
            // after 5.8 seconds and by 6.5 seconds.
            TruckScreenText.instance.pages.Add(new string('.', 400));
            Engine.Run(5.8f);
            Assert.DoesNotContain("LEVEL", Screen);
            Engine.Run(0.7f);
            Assert.Contains("LEVEL 1", Screen);
        }

        [Fact]
        public void TheSeriesListShowsOnceASessionFromTheMarkersOwner()
        {
            NewSession();
            Modes("LongRun");
            NewWorld(0).StartRound();
            Engine.Run(5f);
            Assert.Contains(ListLine, Screen);
            Assert.NotNull(GameObject.Find(Marker));
            // The owner posts it again after each level load.
            world.StartRound();
            Engine.Run(5f);
            Assert.Contains(ListLine, Screen);
            // A client that did not make the marker shows nothing.
            DisownMarker();
            world.StartRound();
            Engine.Run(5f);
            Assert.DoesNotContain(ListLine, Screen);
        }

        [Fact]
        public void TheFirstModOfTheSeriesOutranksThePresentation()
        {
            NewSession();
            GameObject older = new GameObject("Older");
            Object.DontDestroyOnLoad(older);
            older.AddComponent<OlderSeriesPlugin>();
            try
            {
                Modes("LongRun");
                NewWorld(0).StartRound();
                Engine.Run(5f);
                Assert.DoesNotContain(ListLine, Screen);
                Assert.Null(GameObject.Find(Marker));
            }
            finally
            {
                Object.Destroy(older);
                // The finally block also removes the plugin entry under that GUID so that later
                // tests do not still see an older mod.
                Chainloader.PluginInfos.Remove("silent.vanilla");
            }
        }

        [Fact]
        public void ScriptedPagesTypeUnseenDuringTheQuietStartWhileTheModsPagesShow()
        {
            Modes("LongRun");
            NewWorld(0).StartRound();
            Engine.Run(0.5f);
            // Half a second into the quiet start, the scripted page has not appeared yet.
            Assert.Equal(string.Empty, Screen);
            TruckScreenText.instance.MessageSendCustom(string.Empty, "Mod page", 0);
            Engine.Run(0.2f);
            Assert.Equal("Mod page", Screen);
            // 0.5, 0.2 and 15.3 seconds add up to 16 seconds from the start of the round. By then
            // the quiet start is expected to be over, so a page added late is shown.
            Engine.Run(15.3f);
            TruckScreenText.instance.pages.Add("Late page.");
            Engine.Run(1f);
            Assert.Equal("Late page.", Screen);

            // With the quiet start set to zero, the level's scripted text shows up within half a
            // second.
            Set("QuietSeconds", 0f);
            world.StartRound();
            Engine.Run(0.5f);
            Assert.StartsWith("The exhibits", Screen);
        }
    }
}
