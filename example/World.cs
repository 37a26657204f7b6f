/*
 * Turns a plain-text levels file into the game's data and drives a round. Load parses presets and
 * levels and builds a placeholder prefab for each resource path it meets. It registers each prefab
 * with Resources and Photon's prefab pool, and gives a RunManager clone the levels sorted by kind.
 * Every object it creates goes into made, so Destroy can remove it all. StartRound, Engine steps
 * and FinishGeneration play a round, while Modules, PathOf, TypeOf and ModeOf read the result
 * back; StartLoader must run before ModeOf.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;

namespace Example
{
    // The game's part: the levels and room prefabs of a levels file, the run, and a round's play.
    public class World
    {
        /// <summary>
        /// This is the key World looks up in the loader's plug-in table, both to skip a second
        /// loader start and to find the plug-in in ModeOf.
        /// </summary>
        public const string PluginGuid = "silent.vanilla.maps";
        /// <summary>
        /// These are the only values a kind line may take. Load maps them onto RunManager's level
        /// slots, and any other value throws a KeyNotFoundException.
        /// </summary>
        private static readonly string[] Kinds = { "rotation", "shop", "arena", "menu", "splash", "tutorial", "lobby", "lobbymenu", "recording" };

        /// <summary>
        /// Levels are keyed by the name on their level line, so a later level with the same name
        /// replaces the earlier one here.
        /// </summary>
        public readonly Dictionary<string, Level> Levels = new Dictionary<string, Level>();
        // The level each room's resource path first appears in.
        public readonly Dictionary<string, Level> RoomSource = new Dictionary<string, Level>();
        /// <summary>
        /// Holds the pages from each level's TruckPages lines, in file order, for StartRound to
        /// queue.
        /// </summary>
        public readonly Dictionary<Level, List<string>> Pages = new Dictionary<Level, List<string>>();
        /// <summary>
        /// Holds every path named on a StartRooms line; Modules leaves these rooms out.
        /// </summary>
        public readonly HashSet<string> StartRooms = new HashSet<string>();
        public RunManager Run;
        /// <summary>
        /// Holds every object World creates, prefabs and the run template included.
        /// </summary>
        private readonly List<UnityEngine.Object> made = new List<UnityEngine.Object>();
        /// <summary>
        /// Caches built prefabs by resource path, so a path named by several levels or presets is
        /// built only once.
        /// </summary>
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Presets by name. A level's ValuablePresets line can only name presets defined above it
        /// in the file.
        /// </summary>
        private readonly Dictionary<string, LevelValuables> presets = new Dictionary<string, LevelValuables>();

        // Starts the loader on BepInEx/plugins once a process, as the game does at start.
        public static void StartLoader()
        {
            // The check keeps a second call in the same process from loading the plug-in DLLs
            // again once the plug-in has registered.
            if (!Chainloader.PluginInfos.ContainsKey(PluginGuid))
            {
                Chainloader.Start();
            }
        }

        /// <summary>
        /// Each line is a key and a value, split at the first space. A preset or level line opens a
        /// block. Lines after a preset fill its size lists with comma-separated valuable names.
        /// Lines after a level set its kind, its TruckPages or any public Level field. For example,
        /// "level A", "kind rotation", "PassageMaxAmount 2" and "ModulesNormal1 A/Hall, A/Stairs"
        /// add level A to the rotation with two normal rooms.
        /// </summary>
        public static World Load(string levelsText)
        {
            World world = new World();
            Dictionary<string, List<Level>> byKind = new Dictionary<string, List<Level>>();
            foreach (string kind in Kinds)
            {
                byKind[kind] = new List<Level>();
            }
            Level level = null;
            LevelValuables preset = null;
            foreach (string raw in levelsText.Split('\n'))
            {
                // Trim also drops a trailing carriage return, so files with Windows line ends read
                // the same.
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                int space = line.IndexOf(' ');
                string key = space < 0 ? line : line.Substring(0, space);
                string value = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
                if (key == "preset")
                {
                    preset = world.Made(ScriptableObject.CreateInstance<LevelValuables>(), value);
                    world.presets[value] = preset;
                    // Opening a preset closes any level block, and the level branch below does the
                    // reverse, so the lines that follow go only to the new block.
                    level = null;
                }
                else if (key == "level")
                {
                    level = world.Made(ScriptableObject.CreateInstance<Level>(), value);
                    world.Levels[value] = level;
                    world.Pages[level] = new List<string>();
                    preset = null;
                }
                else if (preset != null)
                {
                    // The key must name a List<GameObject> field of LevelValuables, such as small
                    // or veryTall. An unknown key gives a null field and throws.
                    List<GameObject> valuables = (List<GameObject>)typeof(LevelValuables).GetField(key).GetValue(preset);
                    foreach (string name in Split(value, ','))
                    {
                        // Valuables are shared by name across presets, since they all live under
                        // the one Valuables/ path.
                        valuables.Add(world.Prefab("Valuables/" + name, () => new GameObject(name)));
                    }
                }
                else if (key == "kind")
                {
                    // A level may be listed under several kinds, and each kind keeps its levels in
                    // file order.
                    byKind[value].Add(level);
                }
                else if (key == "TruckPages")
                {
                    // Pages are separated by |, so "One|Two" adds two pages; empty parts are
                    // dropped.
                    world.Pages[level].AddRange(Split(value, '|'));
                }
                else
                {
                    world.SetField(level, key, value);
                }
            }
            // This runs after every line is read because the blocker path uses NarrativeName,
            // which may be set anywhere in the level's block. Levels with the same narrative name
            // share one Blocker, and all levels share one connect object.
            foreach (Level each in world.Levels.Values)
            {
                each.BlockObject = world.Ref(each.NarrativeName + "/Blocker", () => new GameObject("Blocker"));
                each.ConnectObject = world.Ref("Shared/Connect Object", ConnectObjectPrefab);
            }
            GameObject runPrefab = new GameObject("Run Manager");
            Resources.Register("Run Manager", runPrefab);
            RunManager template = runPrefab.AddComponent<RunManager>();
            template.levels = byKind["rotation"];
            template.levelShop = byKind["shop"];
            template.levelArena = byKind["arena"];
            // A single-level slot takes the first level of its kind, or null when the file has
            // none.
            template.levelMainMenu = First(byKind["menu"]);
            template.levelSplashScreen = First(byKind["splash"]);
            template.levelTutorial = First(byKind["tutorial"]);
            template.levelLobby = First(byKind["lobby"]);
            template.levelLobbyMenu = First(byKind["lobbymenu"]);
            template.levelRecording = First(byKind["recording"]);
            world.made.Add(runPrefab);
            // Run is the instantiated copy. The template stays registered and is also listed in
            // made, so both get destroyed.
            world.Run = world.Made(UnityEngine.Object.Instantiate(runPrefab, Vector3.zero, Quaternion.identity), "Run Manager").GetComponent<RunManager>();
            return world;
        }

        private static Level First(List<Level> levels)
        {
            return levels.Count > 0 ? levels[0] : null;
        }

        /// <summary>
        /// Parts are trimmed and blank ones dropped, so "a, ,b," gives a and b.
        /// </summary>
        private static List<string> Split(string value, char separator)
        {
            List<string> parts = new List<string>();
            foreach (string part in value.Split(separator))
            {
                if (part.Trim().Length > 0)
                {
                    parts.Add(part.Trim());
                }
            }
            return parts;
        }

        private T Made<T>(T obj, string name) where T : UnityEngine.Object
        {
            obj.name = name;
            made.Add(obj);
            return obj;
        }

        // Sets a Level field from its line: numbers, names, image names, presets or room lists.
        private void SetField(Level level, string key, string value)
        {
            // An unknown key throws with the level's name. Otherwise the field's type picks how
            // the value is read: int through int.Parse, string as is, Sprite as a new named
            // sprite, the preset list by name, and any other type as a room list.
            FieldInfo field = typeof(Level).GetField(key);
            if (field == null)
            {
                throw new FormatException("Level " + level.name + " has no field " + key);
            }
            if (field.FieldType == typeof(int))
            {
                field.SetValue(level, int.Parse(value));
            }
            else if (field.FieldType == typeof(string))
            {
                field.SetValue(level, value);
            }
            else if (field.FieldType == typeof(Sprite))
            {
                field.SetValue(level, Made(new Sprite(), value));
            }
            else if (field.FieldType == typeof(List<LevelValuables>))
            {
                foreach (string name in Split(value, ','))
                {
                    // Presets are looked up by name and must have been defined earlier in the
                    // file, or the lookup throws.
                    level.ValuablePresets.Add(presets[name]);
                }
            }
            else
            {
                List<PrefabRef> rooms = (List<PrefabRef>)field.GetValue(level);
                foreach (string path in Split(value, ','))
                {
                    // RoomSource grows by one for each new path, so the nth distinct room path
                    // gets index n - 1. For a path already seen, the prefab is cached and the
                    // index is never used.
                    int index = RoomSource.Count;
                    rooms.Add(Ref(path, () => RoomPrefab(path, index)));
                    if (key == "StartRooms")
                    {
                        StartRooms.Add(path);
                    }
                    // The first level to name a path owns it, and Print shows that level's
                    // narrative name for every copy of the room.
                    if (!RoomSource.ContainsKey(path))
                    {
                        RoomSource[path] = level;
                    }
                }
            }
        }

        /// <summary>
        /// The prefab is built and registered at once. The PrefabRef keeps only the path and finds
        /// the prefab again through Resources.
        /// </summary>
        private PrefabRef Ref(string path, Func<GameObject> build)
        {
            Prefab(path, build);
            PrefabRef prefabRef = new PrefabRef();
            prefabRef.ResourcePath = path;
            return prefabRef;
        }

        // Each resource path is built and registered once, for Resources.Load and the network pool.
        private GameObject Prefab(string path, Func<GameObject> build)
        {
            GameObject prefab;
            if (!prefabs.TryGetValue(path, out prefab))
            {
                prefab = build();
                Resources.Register(path, prefab);
                // Stored under the same path the generator passes to
                // PhotonNetwork.InstantiateRoomObject.
                PhotonNetwork.PrefabPool.ResourceCache[path] = prefab;
                prefabs[path] = prefab;
                made.Add(prefab);
            }
            return prefab;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 offset)
        {
            GameObject child = new GameObject(name);
            // The parent is set before the local position, so the offset is measured from the
            // parent.
            child.transform.parent = parent.transform;
            child.transform.localPosition = offset;
            return child;
        }

        // A room: its Module, a door on each side for when that side connects to nothing, two
        // valuable volumes and an item volume.
        private static GameObject RoomPrefab(string path, int index)
        {
            // The room is named after its path, so PathOf turns a clone's name back into that
            // path.
            GameObject room = new GameObject(path);
            room.AddComponent<Module>();
            // There is one switch per ModulePropSwitch.Connection value, so every side gets its
            // own not-connected door.
            foreach (ModulePropSwitch.Connection side in Enum.GetValues(typeof(ModulePropSwitch.Connection)))
            {
                ModulePropSwitch propSwitch = Child(room, "Side " + side, Vector3.zero).AddComponent<ModulePropSwitch>();
                propSwitch.ConnectionSide = side;
                propSwitch.NotConnectedParent = Child(propSwitch.gameObject, "Not Connected", Vector3.zero);
                GameObject door = Child(propSwitch.NotConnectedParent, "Door", Vector3.zero);
                door.AddComponent<PhysGrabHinge>();
                Child(door, "Door Panel", Vector3.zero).AddComponent<Rigidbody>();
                // A keyword in a name alone does not make a door.
                Child(propSwitch.NotConnectedParent, "Door Sign", Vector3.zero);
            }
            // Volume types step through the seven values by twos, matching LevelValuables' seven
            // size lists. Index 0 gives 0 and 1, and index 3 gives 6 and 0, since 7 % 7 is 0.
            Child(room, "Valuable Volume A", new Vector3(2f, 0f, 2f)).AddComponent<ValuableVolume>().VolumeType = (ValuableVolume.Type)(index * 2 % 7);
            Child(room, "Valuable Volume B", new Vector3(-2f, 0f, -2f)).AddComponent<ValuableVolume>().VolumeType = (ValuableVolume.Type)((index * 2 + 1) % 7);
            Child(room, "Item Volume", Vector3.zero).AddComponent<ItemVolume>();
            return room;
        }

        // A connect object: a door frame with its door, and a threshold that is no door.
        private static GameObject ConnectObjectPrefab()
        {
            // The frame and threshold are the two direct children from which Program's door-parts
            // count subtracts one. Only the door under the frame has a hinge.
            GameObject connect = new GameObject("Connect Object");
            connect.AddComponent<ModuleConnectObject>();
            GameObject frame = Child(connect, "Door Frame", Vector3.zero);
            frame.AddComponent<Collider>();
            Child(frame, "Door", Vector3.zero).AddComponent<PhysGrabHinge>();
            Child(connect, "Threshold", Vector3.zero).AddComponent<Collider>();
            return connect;
        }

        // Loads the next level and gives its truck screen the level's scripted pages.
        public void StartRound()
        {
            // Pages are looked up after PlayNextLevel so they belong to the level just chosen.
            // They are added to the screen's existing pages, and a level that did not come from
            // this file adds none.
            Run.PlayNextLevel();
            List<string> pages;
            if (Pages.TryGetValue(Run.levelCurrent, out pages))
            {
                TruckScreenText.instance.pages.AddRange(pages);
            }
        }

        // Runs the game until generation has finished.
        public static void FinishGeneration()
        {
            // Stops after 20000 frames without an error even if generation never finishes, so a
            // caller must check Generated itself.
            for (int frame = 0; frame < 20000 && !LevelGenerator.Instance.Generated; frame++)
            {
                Engine.Step();
            }
        }

        /// <summary>
        /// Plays the same round as Program's loop, but in one span of engine time with no page
        /// added along the way.
        /// </summary>
        public void PlayRound(float seconds)
        {
            StartRound();
            Engine.Run(seconds);
            FinishGeneration();
        }

        // The modules on the grid, with the start room left out.
        public List<Module> Modules()
        {
            List<Module> modules = new List<Module>();
            // Inactive and nested modules are included. Start rooms are dropped by path, so a path
            // listed both as a start room and elsewhere is dropped everywhere.
            foreach (Module module in LevelGenerator.Instance.LevelParent.GetComponentsInChildren<Module>(true))
            {
                if (!StartRooms.Contains(PathOf(module.gameObject)))
                {
                    modules.Add(module);
                }
            }
            return modules;
        }

        // A clone is named after its prefab, and a room prefab after its resource path.
        public static string PathOf(GameObject clone)
        {
            // Every (Clone) is removed, so a clone of a clone, X(Clone)(Clone), also gives X.
            return clone.name.Replace("(Clone)", string.Empty);
        }

        public static Module.Type TypeOf(Module module)
        {
            // The type comes from the grid cell, so tiles made into passages during generation
            // show as passages.
            return LevelGenerator.Instance.LevelGrid[module.GridX, module.GridY].type;
        }

        // The round's mode as the plug-in stored it; a level it never decided reads as vanilla.
        public static string ModeOf(Level level)
        {
            // Reads the plug-in's private static ModesByLevel through reflection. A plug-in that
            // never loaded throws here, and a stored mode prints through its ToString.
            Type plugin = Chainloader.PluginInfos[PluginGuid].Instance.GetType();
            System.Collections.IDictionary modes = (System.Collections.IDictionary)plugin
                .GetField("ModesByLevel", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return level != null && modes.Contains(level) ? modes[level].ToString() : "Vanilla";
        }

        // Destroys everything the world made, so the next world starts clean.
        public void Destroy()
        {
            foreach (UnityEngine.Object obj in made)
            {
                UnityEngine.Object.Destroy(obj);
            }
            // Unity's Object.Destroy takes effect at the end of the frame, so one engine step
            // follows the loop.
            Engine.Step();
        }
    }
}
