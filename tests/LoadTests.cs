/*
 * Checks the plug-in's load: the written config's sections and descriptions, the hand-edited value
 * read back, the load log and the Harmony patches it installs. A second test turns the plug-in off
 * and expects the game's own generation, doors and blockers.
 */
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using Example;
using HarmonyLib;
using Xunit;

namespace Tests
{
    // Job 1: the plug-in loads.
    public class LoadTests : Host
    {
        [Fact]
        public void LoadWritesTheConfigReadsItBackAndInstallsEveryPatch()
        {
            string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, World.PluginGuid + ".cfg"));
            // Pairs of section name and key name, read two at a time.
            string[] entries =
            {
                "General", "Enabled", "Debug", "DebugLog", "Doors", "RemoveOuterDoorObjects", "Maps", "ModeVanillaEnabled",
                "Maps", "ModeAllRandomEnabled", "Maps", "ModeDistrictsEnabled", "Maps", "ModeLongRunEnabled",
                "Maps", "ModeStairsEnabled", "Taxman", "QuietSeconds"
            };
            for (int i = 0; i < entries.Length; i += 2)
            {
                // Each entry stands under its section with its description just above it.
                Assert.Matches(new Regex(@"\[" + entries[i] + @"\][^\[]*## [^\n]+\n(#[^\n]*\n)*" + entries[i + 1] + " = "), config);
            }
            // The 7.5 written before load was read and is still in the file.
            Assert.Equal(7.5f, QuietSecondsReadAtLoad);
            Assert.Contains("QuietSeconds = 7.5", config);
            Assert.DoesNotContain("Reflection initialization failed", LoadLog);
            Assert.Contains("Maps loaded for", LoadLog);

            string[,] patched =
            {
                { "RunManager", "Awake" }, { "RunManager", "SetRunLevel" }, { "RunManager", "UpdateSteamRichPresence" },
                { "LevelGenerator", "TileGeneration" }, { "LevelGenerator", "StartRoomGeneration" }, { "LevelGenerator", "ModuleGeneration" },
                { "LevelGenerator", "SpawnConnectObject" }, { "ValuableDirector", "SetupHost" }, { "Module", "ModuleConnectionSetRPC" },
                { "TruckScreenText", "InitializeTextTyping" }, { "TruckScreenText", "TypingUpdate" }
            };
            for (int i = 0; i < patched.GetLength(0); i++)
            {
                // Looks up the game type by its unqualified name in the assembly that holds
                // RunManager.
                MethodBase method = AccessTools.Method(typeof(RunManager).Assembly.GetType(patched[i, 0]), patched[i, 1]);
                // The plug-in's GUID must be among the owners of each method's patches.
                Assert.Contains(World.PluginGuid, Harmony.GetPatchInfo(method).Owners);
            }
        }

        [Fact]
        public void DisabledLeavesEveryLevelToTheGame()
        {
            Set("Enabled", false);
            Modes("LongRun");
            NewWorld(4).PlayRound(3f);
            // The game's own grid and rooms, with every door and no blocker.
            Assert.Equal(6, Generator.LevelHeight);
            foreach (Module module in world.Modules())
            {
                Assert.Equal(1, DoorsLeft(module, ModulePropSwitch.Connection.Left));
                Assert.Equal(1, DoorsLeft(module, ModulePropSwitch.Connection.Right));
            }
            // With the plug-in off, no blockers are placed, and every side checked above keeps its
            // single door.
            Assert.Empty(LevelChildren("Blocker"));
        }
    }
}
