/*
 * Base of every test class. Its constructor loads the plug-in once per process through the BepInEx
 * chainloader, after writing a config file, and records the load output. On every construction it
 * then resets the config entries, the map modes and the random seed. Reflection helpers reach
 * plug-in members by name: Config and Set for ConfigEntry fields, Call for static methods, Get for
 * fields or properties. The world helpers wrap World.Load and read the generator's level-parent
 * children and the modules' prop switches. Test parallelization is off because the plug-in, its
 * config and Console.Out are shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The game's side of every test: the plug-in loaded once a process through the loader, as the
    // example loads it, and a fresh world of the example's levels for each test.
    public abstract class Host : IDisposable
    {
        /// <summary>
        /// Finds public or private, static or instance members in every reflection lookup below.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// Read once from the output directory, and used as the default level set for NewWorld.
        /// </summary>
        internal static readonly string LevelsText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "levels.txt"));
        /// <summary>
        /// Filled only by the first constructor. LoadTests reads it later.
        /// </summary>
        internal static string LoadLog;
        /// <summary>
        /// Taken right after load, before the per-test reset sets QuietSeconds to 15.
        /// </summary>
        internal static float QuietSecondsReadAtLoad;
        /// <summary>
        /// Static, so later constructions skip the load. This only holds because tests run one at a
        /// time.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// The current test's world. Dispose destroys it.
        /// </summary>
        protected World world;

        protected Host()
        {
            if (!loaded)
            {
                loaded = true;
                // A person's edit of the file, which the load must read back.
                string config = Path.Combine(Paths.ConfigPath, World.PluginGuid + ".cfg");
                Directory.CreateDirectory(Paths.ConfigPath);
                // The file must exist before the loader starts, so that the load reads 7.5 instead
                // of a default.
                File.WriteAllText(config, "[Taxman]\nQuietSeconds = 7.5\n");
                LoadLog = Capture(World.StartLoader);
                QuietSecondsReadAtLoad = Config<float>("QuietSeconds").Value;
            }
            // Every test starts outside any room.
            PhotonNetwork.LeaveRoom();
            Set("Enabled", true);
            Set("DebugLog", false);
            Set("RemoveOuterDoorObjects", true);
            Set("QuietSeconds", 15f);
            Modes("Vanilla", "AllRandom");
            // A fixed seed makes random draws, such as the mode chosen for a round, repeat from
            // run to run.
            UnityEngine.Random.InitState(7);
        }

        public void Dispose()
        {
            // Stays null for tests that never build a world.
            if (world != null)
            {
                world.Destroy();
            }
        }

        internal static Type Plugin
        {
            // Requires the load to have finished, because the chainloader's registry is keyed by
            // the plug-in's GUID.
            get { return Chainloader.PluginInfos[World.PluginGuid].Instance.GetType(); }
        }

        internal static Type ModType(string name)
        {
            // Looks for a top-level type in the MivaLia namespace first, then falls back to a
            // nested type of the plug-in class.
            return Plugin.Assembly.GetType("MivaLia." + name) ?? Plugin.GetNestedType(name, Any);
        }

        internal static ConfigEntry<T> Config<T>(string name)
        {
            // QuietSeconds lives on TaxmanQuietStart, and every other entry is a static field of
            // the plug-in class. The cast fails when T differs from the entry's type, so
            // Set("QuietSeconds", 15) with an int throws.
            Type owner = name == "QuietSeconds" ? ModType("TaxmanQuietStart") : Plugin;
            return (ConfigEntry<T>)owner.GetField(name, Any).GetValue(null);
        }

        internal static void Set<T>(string name, T value)
        {
            Config<T>(name).Value = value;
        }

        // Enables the named map modes and disables the others.
        internal static void Modes(params string[] enabled)
        {
            foreach (string mode in new[] { "Vanilla", "AllRandom", "Districts", "LongRun", "Stairs" })
            {
                // Modes("Vanilla") sets ModeVanillaEnabled true and the four others false.
                Set("Mode" + mode + "Enabled", Array.IndexOf(enabled, mode) >= 0);
            }
        }

        internal static object Call(string method, params object[] args)
        {
            // Invokes with a null target, so only static methods work.
            return Plugin.GetMethod(method, Any).Invoke(null, args);
        }

        internal static object Get(object owner, string field)
        {
            // A Type argument means a static member with a null instance. Any other object is read
            // as an instance. Fields are tried first, then properties.
            Type type = owner as Type ?? owner.GetType();
            object instance = owner is Type ? null : owner;
            FieldInfo info = type.GetField(field, Any);
            return info != null ? info.GetValue(instance) : type.GetProperty(field, Any).GetValue(instance);
        }

        internal static string Capture(Action action)
        {
            TextWriter original = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                // Console.Out is restored even when the action throws. Only text written during
                // the action is returned.
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        protected World NewWorld(string levelsText = null)
        {
            // Replaces the current world without destroying the previous one.
            world = World.Load(levelsText ?? LevelsText);
            return world;
        }

        // A fresh world whose next round counts the given levels as completed.
        protected World NewWorld(int levelsCompleted)
        {
            NewWorld();
            // Set before the round is played, so PlayRound sees this count.
            world.Run.levelsCompleted = levelsCompleted;
            return world;
        }

        protected Level Level(string name)
        {
            return world.Levels["Level - " + name];
        }

        protected string SourceOf(Module module)
        {
            // Narrative name of the level that the module's room came from, looked up by the
            // module's path.
            return world.RoomSource[World.PathOf(module.gameObject)].NarrativeName;
        }

        protected static LevelGenerator Generator
        {
            get { return LevelGenerator.Instance; }
        }

        // The door objects still standing on one side of a module.
        protected static int DoorsLeft(Module module, ModulePropSwitch.Connection side)
        {
            foreach (ModulePropSwitch propSwitch in module.GetComponentsInChildren<ModulePropSwitch>(true))
            {
                if (propSwitch.ConnectionSide == side)
                {
                    // Uses the first switch facing the side, and counts hinges under its
                    // NotConnectedParent, inactive ones included.
                    return propSwitch.NotConnectedParent.GetComponentsInChildren<PhysGrabHinge>(true).Length;
                }
            }
            return -1;
        }

        protected static bool IsOpen(Module module, ModulePropSwitch.Connection side)
        {
            // Indexed by the side's integer value, in the same order as Sides in DoorTests.
            bool[] open = { module.ConnectingTop, module.ConnectingRight, module.ConnectingBottom, module.ConnectingLeft };
            return open[(int)side];
        }

        protected static List<GameObject> LevelChildren(string path)
        {
            List<GameObject> found = new List<GameObject>();
            Transform parent = Generator.LevelParent.transform;
            for (int i = 0; i < parent.childCount; i++)
            {
                // Matches direct children of the level parent only, compared by full path.
                if (World.PathOf(parent.GetChild(i).gameObject) == path)
                {
                    found.Add(parent.GetChild(i).gameObject);
                }
            }
            return found;
        }

        protected static string Screen
        {
            get { return TruckScreenText.instance.textMesh.text; }
        }
    }
}
