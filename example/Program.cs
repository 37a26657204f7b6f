/*
 * Runs rounds of the game from the command line and prints what each round generated. Main reads
 * the rounds, the seed and the room flag, seeds UnityEngine.Random, can create a Photon room,
 * starts the plug-in loader and loads a World from levels.txt next to the program. Each round
 * starts the next level, advances the engine in fixed slices, adds a truck-screen page partway
 * through and waits for generation to finish. Print then reads the shared singletons
 * (LevelGenerator, ValuableDirector and TruckScreenText) to report the grid, modules, connect
 * objects, valuables and screen text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Photon.Pun;
using UnityEngine;

namespace Example
{
    // Plays the game's part: example [rounds] [seed] [--room]
    public static class Program
    {
        /// <summary>
        /// Every argument other than --room is taken as a number, in the order given. The first
        /// sets the rounds, the second sets the seed, and any more are ignored. int.Parse throws on
        /// anything that is not a number. For example, "2 --room 7" gives two rounds, seed 7 and a
        /// room.
        /// </summary>
        public static int Main(string[] args)
        {
            int rounds = 3;
            int seed = 1;
            bool room = false;
            List<string> numbers = new List<string>();
            foreach (string arg in args)
            {
                if (arg == "--room")
                {
                    room = true;
                }
                else
                {
                    numbers.Add(arg);
                }
            }
            if (numbers.Count > 0)
            {
                rounds = int.Parse(numbers[0]);
            }
            if (numbers.Count > 1)
            {
                seed = int.Parse(numbers[1]);
            }
            // The seed is set before loading and generation, so the random walk and the room
            // picks, which draw on UnityEngine.Random, repeat for the same seed.
            UnityEngine.Random.InitState(seed);
            if (room)
            {
                PhotonNetwork.CreateRoom("example");
                Console.WriteLine("Playing as the master client of room \"example\".");
            }
            // The plug-in has to be registered before Print runs, since World.ModeOf looks it up
            // by its GUID and throws if it is missing.
            World.StartLoader();
            World world = World.Load(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "levels.txt")));
            // A rounds value of zero or less plays no round, and the program still returns 0.
            for (int round = 1; round <= rounds; round++)
            {
                world.StartRound();
                // Engine time is cut into slices. The truck screen is read after 5 s, a page is
                // added after 20 s, and 10 s more pass before the wait for generation, 30 s in
                // all.
                Engine.Run(5f);
                string atFive = TruckScreenText.instance.textMesh.text;
                Engine.Run(15f);
                // A page the game shows later in the level, after any quiet start has ended.
                TruckScreenText.instance.pages.Add("The truck leaves once the quota is met.");
                Engine.Run(10f);
                World.FinishGeneration();
                Print(world, round, atFive);
            }
            return 0;
        }

        private static void Print(World world, int round, string screenAtFive)
        {
            RunManager run = world.Run;
            Console.WriteLine();
            Console.WriteLine("== Round " + round + ": " + run.levelCurrent.name + " | levels completed " + run.levelsCompleted
                + " | mode " + World.ModeOf(run.levelCurrent));
            LevelGenerator generator = LevelGenerator.Instance;
            Console.WriteLine("   grid, top row first (S start, N normal, P passage, D dead end, E extraction, X special):");
            // Rows print from the top down, so row 0, which holds the start cell, prints last.
            for (int y = generator.LevelHeight - 1; y >= 0; y--)
            {
                StringBuilder row = new StringBuilder("     ");
                for (int x = 0; x < generator.LevelWidth; x++)
                {
                    LevelGenerator.Tile tile = generator.LevelGrid[x, y];
                    // The letter is picked by the integer value of the tile's type. The order of
                    // "NPDEX" must therefore follow Module.Type's declaration order, and a value
                    // of five or more would throw.
                    row.Append(!tile.active ? '.' : (tile.first ? 'S' : "NPDEX"[(int)tile.type])).Append(' ');
                }
                Console.WriteLine(row.ToString().TrimEnd());
            }
            Console.WriteLine("   modules:");
            foreach (Module module in world.Modules())
            {
                // The clone's name is turned back into a resource path to find the level that
                // first listed the room. A module whose path is not in RoomSource throws here.
                string path = World.PathOf(module.gameObject);
                Console.WriteLine("     (" + module.GridX + "," + module.GridY + ") " + World.TypeOf(module) + " " + path
                    + " [" + world.RoomSource[path].NarrativeName + "] open:" + Sides(module) + " doors left:" + DoorsLeft(module));
            }
            int blockers = 0;
            int connectObjects = 0;
            int doorParts = 0;
            Transform parent = generator.LevelParent.transform;
            for (int i = 0; i < parent.childCount; i++)
            {
                GameObject child = parent.GetChild(i).gameObject;
                // Only direct children of the level parent are seen, and blockers are known by
                // name alone once (Clone) is removed.
                blockers += World.PathOf(child) == "Blocker" ? 1 : 0;
                if (child.GetComponent<ModuleConnectObject>() != null)
                {
                    connectObjects++;
                    // One child is left out of the count. A connect object built by World has a
                    // door frame and a threshold, so an untouched one adds 1.
                    doorParts += child.transform.childCount - 1;
                }
            }
            Console.WriteLine("   blockers: " + blockers + " | connect objects: " + connectObjects + ", door parts left: " + doorParts);
            ValuableDirector director = ValuableDirector.instance;
            List<string> presetNames = new List<string>();
            foreach (LevelValuables preset in generator.Level.ValuablePresets)
            {
                presetNames.Add(preset.name);
            }
            Dictionary<string, int> perPreset = new Dictionary<string, int>();
            // Spawns are grouped by preset name, so two presets that share a name are counted
            // together.
            foreach (KeyValuePair<LevelValuables, GameObject> spawn in director.spawned)
            {
                perPreset.TryGetValue(spawn.Key.name, out int count);
                perPreset[spawn.Key.name] = count + 1;
            }
            List<string> counts = new List<string>();
            foreach (KeyValuePair<string, int> pair in perPreset)
            {
                counts.Add(pair.Key + " x" + pair.Value);
            }
            // The cap is a private field read through reflection. It must exist and be an int, or
            // this line throws.
            int cap = (int)typeof(ValuableDirector).GetField("totalMaxAmount", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(director);
            Console.WriteLine("   valuable presets at setup: " + string.Join(", ", presetNames));
            Console.WriteLine("   valuable cap " + cap + ", spawned " + director.spawned.Count + ": " + string.Join(", ", counts));
            Console.WriteLine("   truck screen at 5 s: " + Flat(screenAtFive));
            Console.WriteLine("   truck screen at the end: " + Flat(TruckScreenText.instance.textMesh.text));
        }

        /// <summary>
        /// Each connected side adds a word with a leading space, as in " top left". When no side
        /// connects, the result is an empty string.
        /// </summary>
        private static string Sides(Module module)
        {
            return (module.ConnectingTop ? " top" : string.Empty) + (module.ConnectingRight ? " right" : string.Empty)
                + (module.ConnectingBottom ? " bottom" : string.Empty) + (module.ConnectingLeft ? " left" : string.Empty);
        }

        // The doors still standing under each side's NotConnectedParent.
        private static string DoorsLeft(Module module)
        {
            string result = string.Empty;
            // Hinges are counted with inactive objects included. The door sign has no hinge, so
            // each side reports only its doors, as in " top 1 bottom 0".
            foreach (ModulePropSwitch propSwitch in module.GetComponentsInChildren<ModulePropSwitch>(true))
            {
                int doors = 0;
                foreach (PhysGrabHinge hinge in propSwitch.NotConnectedParent.GetComponentsInChildren<PhysGrabHinge>(true))
                {
                    doors++;
                }
                result += " " + propSwitch.ConnectionSide.ToString().ToLowerInvariant() + " " + doors;
            }
            return result;
        }

        private static string Flat(string text)
        {
            // Line breaks become " / " so the screen text fits on one report line. Text with "A",
            // a line break, then "B" prints as "A / B" in quotes.
            return "\"" + text.Replace("\n", " / ") + "\"";
        }
    }
}
