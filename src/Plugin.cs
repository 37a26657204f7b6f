/*
 * Replaces the level generator's tile, start-room and module passes with versions that build one
 * map from rooms of several recognized vanilla levels, in one of five modes rolled per round. The
 * SetRunLevel prefix rolls the mode, points the run at the museum base level and records the
 * choice in ModesByLevel. ShouldApply then gates the generation prefixes, and only on the
 * generation authority. TileGenerationOverride lays out the grid and publishes an SVMapPlan in
 * ActivePlan, which ModuleGenerationOverride reads back to choose, optionally re-balance and spawn
 * a room per cell. A Photon room property tells other clients whether a merged map is active,
 * which drives door and blocker cleanup on every machine.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MivaLia
{
    /// <summary>
    /// Plugin is the BepInEx entry object, but nearly all of its state is static, so the patches
    /// and helpers reach it without an instance. Instance exists so MapAnnounce can start
    /// coroutines on a live MonoBehaviour. The attribute registers MergedMapPresenceName as the
    /// display name, which is a different constant from PluginName.
    /// </summary>
    [BepInPlugin(PluginGuid, MergedMapPresenceName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also passed to the Harmony constructor in Awake, so every patch in this assembly is
        /// registered under this id.
        /// </summary>
        public const string PluginGuid = "silent.vanilla.maps";
        /// <summary>
        /// Returned as is by GetMergedMapPresenceName.
        /// </summary>
        public const string PluginName = "[PrivoNex] Maps";
        public const string PluginVersion = "1.3.5";
        internal const string MergedMapPresenceName = "PrivoNex Maps";
        /// <summary>
        /// Photon room custom property that only the generation authority writes, through
        /// SetRoomMergedMapActiveProperty. IsRoomMergedMapActive accepts either a stored bool or
        /// any value whose text parses as a bool, and reads a missing key as false.
        /// </summary>
        internal const string RoomPropertyMergedMapActiveKey = "SV_Maps_Active";

        /// <summary>
        /// Assigned first in Awake. MapAnnounce starts its coroutine on it and skips the
        /// announcement while it is still null.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Most log sites below still null-check this, so they stay silent rather than throw if it
        /// is unset.
        /// </summary>
        internal static ManualLogSource LogSource;

        /// <summary>
        /// Every config entry stays null until Awake binds it. Readers treat a null Enabled or
        /// DebugLog as off.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<bool> RemoveOuterDoorObjects;

        /// <summary>
        /// PickModeForRound reads these. A null Vanilla or AllRandom entry still counts as enabled,
        /// while a null Districts, LongRun or Stairs entry counts as disabled, which matches their
        /// bound defaults.
        /// </summary>
        internal static ConfigEntry<bool> ModeVanillaEnabled;
        internal static ConfigEntry<bool> ModeAllRandomEnabled;
        internal static ConfigEntry<bool> ModeDistrictsEnabled;
        internal static ConfigEntry<bool> ModeLongRunEnabled;
        internal static ConfigEntry<bool> ModeStairsEnabled;

        /// <summary>
        /// Comma-separated keywords. GetOuterDoorKeywords re-splits them on every call, and they
        /// are matched as lowercase substrings of object names, so "door" also matches names such
        /// as "trapdoor" or "doorway".
        /// </summary>
        private const string OuterDoorNameKeywordsValue = "door,gate,hatch";
        /// <summary>
        /// Fixed switches read by the Long Run tile pass. While they are false, it forces the
        /// dead-end and special amounts to zero before any tile is placed.
        /// </summary>
        private const bool LongRunAllowDeadEndsValue = false;
        private const bool LongRunAllowSpecialRoomsValue = false;
        
        // Per-level mode decision.
        internal enum SVMapMode { Vanilla, AllRandom, Districts, LongRun, Stairs }
        /// <summary>
        /// Keyed by Level asset. Every merged round reuses the museum base entry, which the
        /// SetRunLevel prefix overwrites. GetModeForLevel adds missing entries only on the
        /// generation authority; a remote client with no entry gets the enum's first value,
        /// Vanilla.
        /// </summary>
        private static readonly Dictionary<Level, SVMapMode> ModesByLevel = new Dictionary<Level, SVMapMode>();

        /// <summary>
        /// Compared with a level's slot-1 loading image name after both sides pass through
        /// NormalizeTextureName, which lowercases them and strips a .png suffix.
        /// </summary>
        internal static readonly string[] TargetLoadingTextureNames = new string[]
        {
            "level arctic 01",
            "level wizard 01",
            "level museum 01",
            "level manor 01",
            "level sunstone 01"
        };

        /// <summary>
        /// Checked against level names after they are normalized and lose a leading "level - " or
        /// "level ". An exact match is tried first, then a substring match; the substring pass
        /// applies to all five entries because each is at least four characters long.
        /// </summary>
        internal static readonly string[] SafeMergedVanillaLevelNames = new string[]
        {
            "arctic",
            "wizard",
            "museum",
            "manor",
            "sunstone"
        };

        /// <summary>
        /// Stays false when TryInitializeReflectionRefs fails. ShouldApply then returns false, so
        /// none of the generation overrides run, although ShouldApplyClientVisuals does not consult
        /// this flag.
        /// </summary>
        private static bool reflectionReady;
        private Harmony harmony;

        // --- cached reflection refs -----------------------------------------
        private static AccessTools.FieldRef<LevelGenerator, bool> WaitingForSubCoroutineRef;
        /// <summary>
        /// Generator counter of passages placed. ResolveTargetModuleType compares it against
        /// Level.PassageMaxAmount and increments it for every passage it assigns.
        /// </summary>
        private static AccessTools.FieldRef<LevelGenerator, int> PassageAmountRef;
        /// <summary>
        /// AllocateModeGrid writes a newly built grid through this ref, and
        /// ModuleGenerationOverride and EnsureClosedSideBlocker read it back, so all of them work
        /// on the same Tile objects.
        /// </summary>
        private static AccessTools.FieldRef<LevelGenerator, LevelGenerator.Tile[,]> LevelGridRef;
        /// <summary>
        /// Rotation list that ResolveRotation draws from for normal rooms.
        /// </summary>
        private static AccessTools.FieldRef<LevelGenerator, Vector3[]> ModuleRotationsRef;
        /// <summary>
        /// Debug overrides read through the GetDebug* helpers. Each helper returns null or false
        /// when its ref is missing.
        /// </summary>
        private static AccessTools.FieldRef<LevelGenerator, PrefabRef> DebugStartRoomRef;
        private static AccessTools.FieldRef<LevelGenerator, PrefabRef> DebugModuleRef;
        private static AccessTools.FieldRef<LevelGenerator, bool> DebugNormalRef;
        private static AccessTools.FieldRef<LevelGenerator, bool> DebugPassageRef;
        private static AccessTools.FieldRef<LevelGenerator, bool> DebugDeadEndRef;

        /// <summary>
        /// Written in SpawnMergedModule before ModuleConnectionSet, then read by
        /// EnsureClosedSideBlocker to find the module's tile in LevelGrid.
        /// </summary>
        private static AccessTools.FieldRef<Module, int> GridXRef;
        private static AccessTools.FieldRef<Module, int> GridYRef;
        /// <summary>
        /// Read once a module's connections are set. The GetModuleConnecting* wrappers return false
        /// for a null ref, so an unresolved ref makes that side look closed.
        /// </summary>
        private static AccessTools.FieldRef<Module, bool> ConnectingTopRef;
        private static AccessTools.FieldRef<Module, bool> ConnectingRightRef;
        private static AccessTools.FieldRef<Module, bool> ConnectingBottomRef;
        private static AccessTools.FieldRef<Module, bool> ConnectingLeftRef;
        private static AccessTools.FieldRef<Module, bool> FirstRef;

        /// <summary>
        /// ApplyVanillaAmounts writes these three only when all of them resolved. Otherwise only
        /// ModuleAmount changes.
        /// </summary>
        private static AccessTools.FieldRef<LevelGenerator, int> DeadEndAmountRef;
        private static AccessTools.FieldRef<LevelGenerator, int> ExtractionAmountRef;
        private static AccessTools.FieldRef<LevelGenerator, int> SpecialAmountRef;
        /// <summary>
        /// Overall valuable cap. ScaleValuableSpawnLimits raises it and never lowers it.
        /// </summary>
        private static AccessTools.FieldRef<ValuableDirector, int> TotalMaxAmountRef;
        /// <summary>
        /// Resolved with AccessTools.Field and null-checked afterwards. A missing field leaves
        /// GetLevelLoadingTextureName returning null for that slot instead of failing
        /// initialization.
        /// </summary>
        private static FieldInfo LevelLoadingGraphic01Field;
        private static FieldInfo LevelLoadingGraphic02Field;
        private static FieldInfo LevelLoadingGraphic03Field;
        /// <summary>
        /// Snapshot of each level's presets, taken the first time the level is seen and never
        /// refreshed. Merged lists written back into ValuablePresets are therefore never mistaken
        /// for originals.
        /// </summary>
        private static Dictionary<Level, List<LevelValuables>> OriginalValuablePresetsByLevel
            = new Dictionary<Level, List<LevelValuables>>();

        /// <summary>
        /// Six room categories gathered either from many levels (BuildMergedPools,
        /// BuildCuratedPools) or from one level (BuildZonePools). SourceLevels records which levels
        /// contributed.
        /// </summary>
        private class MergedPools
        {
            public List<Level> SourceLevels = new List<Level>();

            public CategoryPool StartRooms = new CategoryPool();
            public CategoryPool NormalRooms = new CategoryPool();
            public CategoryPool PassageRooms = new CategoryPool();
            public CategoryPool DeadEndRooms = new CategoryPool();
            public CategoryPool ExtractionRooms = new CategoryPool();
            public CategoryPool SpecialRooms = new CategoryPool();
        }

        /// <summary>
        /// Entries is the pick list. It can hold several entries with the same path when a caller
        /// adds without checking ContainsResourcePath first, as FillCuratedCategoryPool does.
        /// uniquePaths is case-insensitive, so UniqueCount counts distinct paths: one prefab
        /// present in two normal lists gives two entries but a UniqueCount of one.
        /// </summary>
        private class CategoryPool
        {
            public List<RoomEntry> Entries = new List<RoomEntry>();
            private HashSet<string> uniquePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public int UniqueCount
            {
                get { return uniquePaths.Count; }
            }

            /// <summary>
            /// Null entries and entries whose prefab fails IsValidPrefabRef are dropped silently. A
            /// repeated path still adds a second entry; only the path set absorbs the duplicate.
            /// </summary>
            public void Add(RoomEntry entry)
            {
                if (entry == null || !IsValidPrefabRef(entry.PrefabRef))
                {
                    return;
                }

                Entries.Add(entry);
                uniquePaths.Add(entry.PrefabRef.ResourcePath);
            }

            /// <summary>
            /// Null or empty paths are reported as absent.
            /// </summary>
            public bool ContainsResourcePath(string resourcePath)
            {
                return !string.IsNullOrEmpty(resourcePath) && uniquePaths.Contains(resourcePath);
            }

            /// <summary>
            /// Picks one entry at random, widening the filter until something qualifies. It first
            /// enforces the avoid set and skips used paths, then drops the avoid set, and finally
            /// takes every entry, used ones included. When currentEntry is given, only strictly
            /// better candidates may replace it.
            /// </summary>
            public RoomEntry ChoosePreferDifferentSource(HashSet<Level> avoidSourceLevels, CategoryUsage usage, RoomEntry currentEntry)
            {
                if (Entries.Count <= 0)
                {
                    return null;
                }

                // Once every distinct path has been used, the usage set is cleared and the cycle
                // starts over. With three distinct rooms, the fourth pick sees all three again.
                if (usage != null && usage.UsedPaths.Count >= UniqueCount)
                {
                    usage.UsedPaths.Clear();
                }

                List<RoomEntry> candidates = BuildCandidateList(avoidSourceLevels, usage, true);
                if (candidates.Count <= 0)
                {
                    candidates = BuildCandidateList(avoidSourceLevels, usage, false);
                }
                if (candidates.Count <= 0)
                {
                    candidates = BuildCandidateList(null, usage, true);
                }
                if (candidates.Count <= 0)
                {
                    // Last resort: used paths and avoided sources can both come back here.
                    candidates = new List<RoomEntry>(Entries);
                }

                // Replacement path used by OptimizePlannedEntries. The conflict score is only 0 or
                // 1, so a candidate qualifies only when the current entry comes from an avoided
                // level and the candidate does not.
                if (currentEntry != null)
                {
                    int currentScore = CalculateConflictScore(currentEntry, avoidSourceLevels);
                    List<RoomEntry> improved = new List<RoomEntry>();
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        RoomEntry entry = candidates[i];
                        if (entry == null)
                        {
                            continue;
                        }

                        int score = CalculateConflictScore(entry, avoidSourceLevels);
                        if (score < currentScore)
                        {
                            improved.Add(entry);
                        }
                    }

                    if (improved.Count <= 0)
                    {
                        // With no improvement the current entry itself is returned. The optimizer
                        // detects this by reference equality and leaves the cell unchanged.
                        return currentEntry;
                    }

                    candidates = improved;
                }

                // Random.Range with int arguments excludes the upper bound, so every index of
                // candidates is reachable.
                RoomEntry chosen = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                // Recording the path makes later calls skip it until the reset above. The
                // optimizer passes a null usage, so its swaps are never recorded.
                if (chosen != null && usage != null && !string.IsNullOrEmpty(chosen.PrefabRef.ResourcePath))
                {
                    usage.UsedPaths.Add(chosen.PrefabRef.ResourcePath);
                }

                return chosen;
            }

            /// <summary>
            /// Filters Entries. It drops invalid prefabs, optionally drops entries whose
            /// SourceLevel is in the avoid set, and drops any path already in usage. Entries with a
            /// null SourceLevel are never excluded by source.
            /// </summary>
            private List<RoomEntry> BuildCandidateList(HashSet<Level> avoidSourceLevels, CategoryUsage usage, bool enforceAvoidSources)
            {
                List<RoomEntry> result = new List<RoomEntry>();
                for (int i = 0; i < Entries.Count; i++)
                {
                    RoomEntry entry = Entries[i];
                    if (entry == null || !IsValidPrefabRef(entry.PrefabRef))
                    {
                        continue;
                    }

                    if (enforceAvoidSources && avoidSourceLevels != null && avoidSourceLevels.Count > 0)
                    {
                        if (entry.SourceLevel != null && avoidSourceLevels.Contains(entry.SourceLevel))
                        {
                            continue;
                        }
                    }

                    if (usage != null && usage.UsedPaths.Contains(entry.PrefabRef.ResourcePath))
                    {
                        continue;
                    }

                    result.Add(entry);
                }

                return result;
            }

            /// <summary>
            /// Returns 1 when the entry's level is in the avoid set and 0 otherwise. Null inputs
            /// and an empty set always score 0.
            /// </summary>
            private int CalculateConflictScore(RoomEntry entry, HashSet<Level> avoidSourceLevels)
            {
                if (entry == null || entry.SourceLevel == null || avoidSourceLevels == null || avoidSourceLevels.Count <= 0)
                {
                    return 0;
                }

                return avoidSourceLevels.Contains(entry.SourceLevel) ? 1 : 0;
            }
        }

        // One map plan for a single generation pass: which levels feed each zone,
        // and which cells are bridges between zones.
        private class SVMapPlan
        {
            /// <summary>
            /// GetPlanForGenerator compares against this reference, so a plan built for one
            /// generator is never used by another.
            /// </summary>
            public LevelGenerator Generator;
            public Level Level;                 // representative level (names/diagnostics only)
            /// <summary>
            /// Zone index i draws rooms from ZoneSources[i]. The list is filled only when district
            /// bridge bands are active, so ZoneCount is 0 for every other plan.
            /// </summary>
            public List<Level> ZoneSources = new List<Level>();
            /// <summary>
            /// Stays null unless bridge bands are active; GetZone then reports -2 for every cell.
            /// </summary>
            public int[,] ZoneCells;            // -2 = not created, -1 = bridge (any map), 0..n-1 = zone index
            public bool[,] ForcedPassage;       // cells planned as passage keep their type through optimize
            public bool[,] ItemFreeCells;       // bridge cells shed their valuable spots
            public int ZoneCount
            {
                get { return ZoneSources.Count; }
            }
            /// <summary>
            /// GetZonePools fills this lazily per source level, so each district's pools are built
            /// at most once per plan.
            /// </summary>
            private Dictionary<Level, MergedPools> zonePoolByLevel = new Dictionary<Level, MergedPools>();
            /// <summary>
            /// Keyed by zone * 8 plus the module type's integer value, so zone 2 with a type value
            /// of 1 maps to 17. Keys stay distinct per zone and type as long as type values stay
            /// below 8.
            /// </summary>
            private Dictionary<long, CategoryUsage> usageByKey = new Dictionary<long, CategoryUsage>();
            /// <summary>
            /// Cleared for district plans with bridge bands. ModuleGenerationOverride runs
            /// OptimizePlannedEntries only while this is true.
            /// </summary>
            public bool OptimizeAllowed = true;

            /// <summary>
            /// Returns null for any index outside ZoneSources, which covers bridge cells (-1) and
            /// unzoned cells (-2). Callers then fall back to the session pools.
            /// </summary>
            public MergedPools GetZonePools(int zone)
            {
                if (zone < 0 || zone >= ZoneSources.Count)
                {
                    return null;
                }

                Level source = ZoneSources[zone];
                MergedPools pools;
                if (!zonePoolByLevel.TryGetValue(source, out pools) || pools == null)
                {
                    pools = BuildZonePools(source);
                    zonePoolByLevel[source] = pools;
                }
                return pools;
            }

            /// <summary>
            /// Out-of-range coordinates and plans without ZoneCells read as -2, the same as an
            /// unzoned cell.
            /// </summary>
            public int GetZone(int x, int y)
            {
                if (ZoneCells == null || x < 0 || y < 0 || x >= ZoneCells.GetLength(0) || y >= ZoneCells.GetLength(1))
                {
                    return -2;
                }
                return ZoneCells[x, y];
            }

            /// <summary>
            /// This and the next two setters ignore out-of-range coordinates and missing arrays
            /// instead of throwing.
            /// </summary>
            public void SetZone(int x, int y, int zone)
            {
                if (ZoneCells != null && x >= 0 && y >= 0 && x < ZoneCells.GetLength(0) && y < ZoneCells.GetLength(1))
                {
                    ZoneCells[x, y] = zone;
                }
            }
            public void SetForcedPassage(int x, int y, bool value)
            {
                if (ForcedPassage != null && x >= 0 && y >= 0 && x < ForcedPassage.GetLength(0) && y < ForcedPassage.GetLength(1))
                {
                    ForcedPassage[x, y] = value;
                }
            }

            public void SetItemFree(int x, int y, bool value)
            {
                if (ItemFreeCells != null && x >= 0 && y >= 0 && x < ItemFreeCells.GetLength(0) && y < ItemFreeCells.GetLength(1))
                {
                    ItemFreeCells[x, y] = value;
                }
            }

            /// <summary>
            /// False for any out-of-range cell, and whenever ItemFreeCells was never allocated.
            /// </summary>
            public bool IsItemFree(int x, int y)
            {
                return ItemFreeCells != null && x >= 0 && y >= 0
                    && x < ItemFreeCells.GetLength(0) && y < ItemFreeCells.GetLength(1)
                    && ItemFreeCells[x, y];
            }
            /// <summary>
            /// The planned flag alone is not enough. The cell must also still be a straight
            /// corridor in the final grid, because extraction, special and dead-end tiles placed
            /// after planning can give a bridge cell a side neighbour.
            /// </summary>
            public bool IsForcedPassage(LevelGenerator generator, LevelGenerator.Tile[,] levelGrid, int x, int y)
            {
                if (ForcedPassage == null || x < 0 || y < 0 || x >= ForcedPassage.GetLength(0) || y >= ForcedPassage.GetLength(1)
                    || !ForcedPassage[x, y])
                {
                    return false;
                }
                // Only force passage on genuine straight corridors (see VanillaPassageTopologyHolds).
                return VanillaPassageTopologyHolds(generator, levelGrid, x, y);
            }

            /// <summary>
            /// Creates the usage set on first request. Each zone and type pair then tracks its own
            /// used paths, separate from the shared per-type sets in ModuleGenerationOverride.
            /// </summary>
            public CategoryUsage GetUsage(Module.Type targetType, int zone)
            {
                long key = zone * 8L + (int)targetType;
                CategoryUsage usage;
                if (!usageByKey.TryGetValue(key, out usage) || usage == null)
                {
                    usage = new CategoryUsage();
                    usageByKey[key] = usage;
                }
                return usage;
            }
        }

        /// <summary>
        /// Pairs a prefab with the level it came from. SourceLevel drives conflict scoring in
        /// CategoryPool and the optimizer, and appears in the debug log lines.
        /// </summary>
        private class RoomEntry
        {
            public PrefabRef PrefabRef;
            public Level SourceLevel;

            public RoomEntry(PrefabRef prefabRef, Level sourceLevel)
            {
                PrefabRef = prefabRef;
                SourceLevel = sourceLevel;
            }
        }

        /// <summary>
        /// Resource paths already handed out for one category. Like CategoryPool's own path set, it
        /// is case-insensitive.
        /// </summary>
        private class CategoryUsage
        {
            public HashSet<string> UsedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // The active plan for the current generation pass.
        private static SVMapPlan ActivePlan;

        // Curated room names per mode, matched against prefab resource paths.
        private static readonly string[] StairsNormalRooms = new string[]
        {
            "Long Stairs", "The Pit", "Tall Cafe", "Pillars", "The Loft", "Balconies",
            "Central Cutout Column", "Vent to Drop", "Broken Barricade", "Thinking Chamber",
            "Sludge Pits of Joy", "Upstairs Classroom", "Big Cauldron", "East Wing Lobby",
            "Catwalks", "Magic Plant School", "Vents"
        };
        /// <summary>
        /// BuildCuratedPools matches each curated array only against the category lists it is
        /// passed for. The match is a substring test after NormalizeRoomName, so a short entry
        /// admits every path containing it: "Bridge" admits every passage path that contains
        /// "bridge".
        /// </summary>
        private static readonly string[] StairsPassageRooms = new string[]
        {
            "Stair Passage", "Two Ways", "Tower", "Downhell", "Elevator to Sub Floor", "Side Abyss",
            "Bridge", "Pit Passage", "Nook Pits", "Ground Floor Attic", "Stairs Hangout Hall",
            "Common Room", "Deathpit Stairs", "Deathpit Corridor", "Catwalk LS"
        };
        /// <summary>
        /// The dead-end list here and the extraction list below are consulted only in Stairs mode.
        /// </summary>
        private static readonly string[] StairsDeadEndRooms = new string[]
        {
            "Upper Level", "Death Pit", "The Maw", "Collapsed Garage", "Basement Deep",
            "Bottomless Basement", "Outside Deathpit", "Stairs into Hell", "Dormitory with Hole",
            "Sludge Pits", "Wide Stairs and bedroom", "Stairway and Deathpit"
        };
        private static readonly string[] StairsExtractionRooms = new string[]
        {
            "Stair Extract 1", "Stair Extract 2", "Stair Extract 3", "Perilous Staircase", "Wide Hole",
            "Stairway", "Stair Room", "Class Stair", "Upstairs", "Down Sludge"
        };
        /// <summary>
        /// Long Run supplies names only for normal and dead-end rooms. Its passage and extraction
        /// categories are passed as null, which FillCuratedCategoryPool treats as accepting every
        /// valid prefab.
        /// </summary>
        private static readonly string[] LongRunNormalRooms = new string[]
        {
            "Cross Corridors", "Diagonal Hallway", "Hallway Siderooms", "Relaxation Rooms", "The Loft",
            "Book Basement", "Central Mines", "Curved Walkways", "Double Column", "Split Column Display",
            "Roundabout", "Roundabout Tunnels", "Balconies", "Tall Cafe", "Hallway", "Lecture Hall",
            "Storage", "Classroom", "Cubicles", "Upstairs Classroom", "Cafeteria", "Two rooms and a corridor",
            "Warehouse", "Storage Room", "Center Specimen", "Cafe", "Big Kitchen", "Congregation Room",
            "Master Bedroom", "Octagon Library", "Sauna Shower", "Bunk Beds", "Treasure Trove",
            "Recreational Room", "East Wing Lobby", "Thinking Chamber", "Cooling Center", "Botanical Sector",
            "Cylinder Chamber", "Water Restaurant"
        };
        /// <summary>
        /// Consulted only for the dead-end lists of Long Run source levels.
        /// </summary>
        private static readonly string[] LongRunDeadEndRooms = new string[]
        {
            "Small Bedroom", "Small Kitchen", "Wardrobe", "Attic", "Boiler Room", "Hidden Safe Bedroom", "Sauna",
            "Maintenance Room", "Small gallery", "Bar and Storage", "Shooting Range", "Dorm", "Great Library",
            "Headmaster's Study", "Small Office", "Single Bedroom", "Lower Labs"
        };
        /// <summary>
        /// Used twice: by BuildCuratedPools for the merged Districts pool, and by BuildZonePools
        /// for each district's own normal rooms, where an empty match falls back to the map's full
        /// normal lists.
        /// </summary>
        private static readonly string[] DistrictsNormalRooms = new string[]
        {
            "Cafe", "Curved Walkways", "Cylinder Chamber", "Double Column", "Roundabout", "Water Restaurant",
            "Balconies", "Tall Cafe", "Corner Pits", "Pits on All Sides", "Big Kitchen", "Congregation Room",
            "Master Bedroom", "Octagon Library", "Sauna Shower", "Book Basement", "Relaxation Rooms", "Bunk Beds",
            "Long Stairs", "Treasure Trove", "Classroom", "Lecture Hall", "Recreational Room", "Big Cauldron",
            "East Wing Lobby", "Thinking Chamber", "Upstairs Classroom", "Cafeteria", "Warehouse",
            "Center Specimen", "Cooling Center", "Botanical Sector"
        };
        /// <summary>
        /// Preferred bridge length in cells between two districts. The tile pass shortens it, and
        /// can disable bridges entirely, when the module budget cannot fit one band between every
        /// pair of zones.
        /// </summary>
        private const int DistrictConnectorHallwaysValue = 2;

        /// <summary>
        /// Matched as a case-insensitive substring of a level's asset or narrative name to find the
        /// base level that hosts every merged round.
        /// </summary>
        private const string MuseumLevelNameKeyword = "museum";

        /// <summary>
        /// Binds config first, resolves reflection next and applies the Harmony patches last.
        /// Because one try block wraps everything, a failure at any step leaves the later steps
        /// undone and is only logged.
        /// </summary>
        private void Awake()
        {
            try
            {
                Instance = this;
                LogSource = Logger;
                // Detaching the object and marking it DontDestroyOnLoad keeps it alive across
                // scene loads, together with coroutines started on it such as MapAnnounce's.
                // HideAndDontSave hides it from the hierarchy.
                transform.parent = null;
                gameObject.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(gameObject);

                Enabled = Config.Bind(
                    "General",
                    "Enabled",
                    true,
                    "Master switch for [PrivoNex] Maps custom generation.");
                DebugLog = Config.Bind(
                    "Debug",
                    "DebugLog",
                    false,
                    "Verbose logging for diagnosing problems.");
                RemoveOuterDoorObjects = Config.Bind(
                    "Doors",
                    "RemoveOuterDoorObjects",
                    true,
                    "Disable outer-side door objects on unconnected module edges.");
                // Vanilla and AllRandom default to on and the other three modes to off.
                // PickModeForRound draws uniformly from whichever are on.
                ModeVanillaEnabled = Config.Bind(
                    "Maps",
                    "ModeVanillaEnabled",
                    true,
                    "Default Vanilla: unmodified vanilla maps, vanilla level selection - no custom generation at all.");
                ModeAllRandomEnabled = Config.Bind(
                    "Maps",
                    "ModeAllRandomEnabled",
                    true,
                    "AllRandom: all vanilla maps interleaved into one map (the original all-merge behavior).");
                ModeDistrictsEnabled = Config.Bind(
                    "Maps",
                    "ModeDistrictsEnabled",
                    false,
                    "Districts: the map is split into 4 contiguous zones (one per vanilla map), joined by item-free hallways.");
                ModeLongRunEnabled = Config.Bind(
                    "Maps",
                    "ModeLongRunEnabled",
                    false,
                    "Long Run: one straight line of rooms; only extraction rooms sit on the sides.");
                ModeStairsEnabled = Config.Bind(
                    "Maps",
                    "ModeStairsEnabled",
                    false,
                    "Stairs: only rooms with staircases and holes, by name for the four classic maps plus automatic keyword matching so new maps join too. Extraction platforms and start rooms stay vanilla.");
                TaxmanQuietStart.QuietSeconds = Config.Bind(
                    "Taxman",
                    "QuietSeconds",
                    15f,
                    "Seconds the vanilla Taxman's scripted pages stay invisible at the start of every phase (level, store, truck). The pages still type and drive the game normally; only their text is muted so [PrivoNex] messages show first. 0 disables muting.");

                // Patching still happens when this fails. Each generation prefix asks ShouldApply,
                // which checks reflectionReady and then lets the vanilla methods run.
                reflectionReady = TryInitializeReflectionRefs();
                if (!reflectionReady)
                {
                    LogSource.LogError("Reflection initialization failed. Generation override disabled.");
                }

                // PatchAll scans this assembly for the nested [HarmonyPatch] classes below, so a
                // new patch class needs no registration here.
                harmony = new Harmony(PluginGuid);
                harmony.PatchAll();

                // Both installers run after patching. MapAnnounce.Install subscribes to
                // SceneManager.sceneLoaded.
                SVPresentation.Install();

                MapAnnounce.Install();

                LogSource.LogInfo(
                    "[PrivoNex] Maps loaded for REPO 0.4.4 - map merge engine v4.0.0.");
            }
            catch (Exception ex)
            {
                // Uses the BaseUnityPlugin Logger directly, because the failure may have come
                // before LogSource was assigned.
                Logger.LogError("Awake failed\n" + ex);
            }
        }

        /// <summary>
        /// Resolves every private field the overrides read or write. Any exception while resolving
        /// them lands in the catch and makes the whole set report false. The three loading-graphic
        /// fields are null-checked instead, and a missing one only produces a warning.
        /// </summary>
        private static bool TryInitializeReflectionRefs()
        {
            try
            {
                WaitingForSubCoroutineRef = AccessTools.FieldRefAccess<LevelGenerator, bool>("waitingForSubCoroutine");
                PassageAmountRef = AccessTools.FieldRefAccess<LevelGenerator, int>("PassageAmount");
                LevelGridRef = AccessTools.FieldRefAccess<LevelGenerator, LevelGenerator.Tile[,]>("LevelGrid");
                ModuleRotationsRef = AccessTools.FieldRefAccess<LevelGenerator, Vector3[]>("ModuleRotations");
                DebugStartRoomRef = AccessTools.FieldRefAccess<LevelGenerator, PrefabRef>("DebugStartRoom");
                DebugModuleRef = AccessTools.FieldRefAccess<LevelGenerator, PrefabRef>("DebugModule");
                DebugNormalRef = AccessTools.FieldRefAccess<LevelGenerator, bool>("DebugNormal");
                DebugPassageRef = AccessTools.FieldRefAccess<LevelGenerator, bool>("DebugPassage");
                DebugDeadEndRef = AccessTools.FieldRefAccess<LevelGenerator, bool>("DebugDeadEnd");
                DeadEndAmountRef = AccessTools.FieldRefAccess<LevelGenerator, int>("DeadEndAmount");
                ExtractionAmountRef = AccessTools.FieldRefAccess<LevelGenerator, int>("ExtractionAmount");
                SpecialAmountRef = AccessTools.FieldRefAccess<LevelGenerator, int>("SpecialAmount");
                TotalMaxAmountRef = AccessTools.FieldRefAccess<ValuableDirector, int>("totalMaxAmount");

                GridXRef = AccessTools.FieldRefAccess<Module, int>("GridX");
                GridYRef = AccessTools.FieldRefAccess<Module, int>("GridY");
                ConnectingTopRef = AccessTools.FieldRefAccess<Module, bool>("ConnectingTop");
                ConnectingRightRef = AccessTools.FieldRefAccess<Module, bool>("ConnectingRight");
                ConnectingBottomRef = AccessTools.FieldRefAccess<Module, bool>("ConnectingBottom");
                ConnectingLeftRef = AccessTools.FieldRefAccess<Module, bool>("ConnectingLeft");
                FirstRef = AccessTools.FieldRefAccess<Module, bool>("First");
                LevelLoadingGraphic01Field = AccessTools.Field(typeof(Level), "LoadingGraphic01");
                LevelLoadingGraphic02Field = AccessTools.Field(typeof(Level), "LoadingGraphic02");
                LevelLoadingGraphic03Field = AccessTools.Field(typeof(Level), "LoadingGraphic03");

                if (LevelLoadingGraphic01Field == null || LevelLoadingGraphic02Field == null || LevelLoadingGraphic03Field == null)
                {
                    if (LogSource != null)
                    {
                        LogSource.LogWarning(
                            "Level.LoadingGraphic fields were not found. Loading image replacement will use current LoadingUI images as fallback.");
                    }
                }

                // Returns true even when loading-graphic fields are missing. They only feed the
                // slot-1 image test in IsSafeTargetVanillaLevel, which also has name-based checks.
                return true;
            }
            catch (Exception ex)
            {
                if (LogSource != null)
                {
                    LogSource.LogError("TryInitializeReflectionRefs failed\n" + ex);
                }

                return false;
            }
        }

        /// <summary>
        /// Gate for the host-side generation overrides. GetModeForLevel can roll and store a mode
        /// for a level seen for the first time on the authority, so calling this has that side
        /// effect before the exclusion check runs.
        /// </summary>
        internal static bool ShouldApply(Level level)
        {
            if (!reflectionReady)
            {
                return false;
            }

            if (Enabled == null || !Enabled.Value)
            {
                return false;
            }

            if (RunManager.instance == null || level == null)
            {
                return false;
            }

            if (GetModeForLevel(level) == SVMapMode.Vanilla)
            {
                return false;
            }

            if (IsAlwaysExcludedLevel(level))
            {
                return false;
            }

            // Remote clients get false here whatever the room property says. They only use
            // ShouldApplyClientVisuals.
            return IsGenerationAuthority() && IsMergedSessionActiveForLevel(level);
        }

        /// <summary>
        /// Decides whether door and blocker cleanup runs on this machine. Offline and on the host
        /// it uses the local mode table. A remote client has no rolled modes, since GetModeForLevel
        /// gives it Vanilla, so it reads the room property the host published instead.
        /// </summary>
        internal static bool ShouldApplyClientVisuals(Level level)
        {
            if (Enabled == null || !Enabled.Value)
            {
                return false;
            }

            if (RunManager.instance == null || level == null)
            {
                return false;
            }

            if (IsAlwaysExcludedLevel(level))
            {
                return false;
            }

            if (!PhotonNetwork.InRoom)
            {
                return IsMergedSessionActiveForLevel(level);
            }

            if (IsGenerationAuthority())
            {
                return IsMergedSessionActiveForLevel(level);
            }

            return IsRoomMergedMapActive();
        }

        /// <summary>
        /// Falls back to RunManager.levelCurrent when the generator has no Level yet.
        /// </summary>
        internal static bool ShouldSanitizeMergedConnectObjects(LevelGenerator generator)
        {
            if (generator == null)
            {
                return false;
            }

            Level activeLevel = generator.Level;
            if (activeLevel == null && RunManager.instance != null)
            {
                activeLevel = RunManager.instance.levelCurrent;
            }

            return ShouldApplyClientVisuals(activeLevel);
        }

        /// <summary>
        /// True offline or on the master client. Only this side rolls modes, runs the overrides,
        /// announces the map and writes the room property.
        /// </summary>
        internal static bool IsGenerationAuthority()
        {
            return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
        }

        /// <summary>
        /// A missing room, a missing key or an unparsable value all read as false. A string value
        /// such as "True" parses to true.
        /// </summary>
        private static bool IsRoomMergedMapActive()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.CustomProperties == null)
            {
                return false;
            }

            object value;
            if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomPropertyMergedMapActiveKey, out value))
            {
                return false;
            }

            if (value is bool)
            {
                return (bool)value;
            }

            bool parsed;
            return value != null && bool.TryParse(value.ToString(), out parsed) && parsed;
        }

        /// <summary>
        /// Applies the same eligibility rule as for source levels, so the museum base counts only
        /// because it also passes IsEligibleMergedSourceLevel.
        /// </summary>
        private static bool IsMergedSessionActiveForLevel(Level level)
        {
            // A Vanilla round is no merged session, even on an eligible level.
            if (level == null || IsAlwaysExcludedLevel(level) || GetModeForLevel(level) == SVMapMode.Vanilla)
            {
                return false;
            }

            return IsEligibleMergedSourceLevel(level);
        }

        /// <summary>
        /// Does nothing off the authority, outside a room, or when the room already holds the same
        /// value. Calling it on every generation therefore sends an update only when the flag
        /// actually flips.
        /// </summary>
        private static void SetRoomMergedMapActiveProperty(bool active)
        {
            if (!IsGenerationAuthority() || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                return;
            }

            if (IsRoomMergedMapActive() == active)
            {
                return;
            }

            ExitGames.Client.Photon.Hashtable customProperties = new ExitGames.Client.Photon.Hashtable();
            customProperties[RoomPropertyMergedMapActiveKey] = active;
            PhotonNetwork.CurrentRoom.SetCustomProperties(customProperties, null, null);

            if (DebugLog != null && DebugLog.Value && LogSource != null)
            {
                LogSource.LogInfo("Updated room merged-map flag: " + active);
            }
        }

        /// <summary>
        /// Called after each rich-presence update. A Vanilla current level, including a null one,
        /// clears the flag explicitly; any other mode makes the flag follow
        /// IsMergedSessionActiveForLevel for the current level.
        /// </summary>
        private static void UpdateRoomMergedMapActiveProperty()
        {
            if (Enabled == null || !Enabled.Value || RunManager.instance == null)
            {
                return;
            }

            if (GetModeForLevel(RunManager.instance.levelCurrent) == SVMapMode.Vanilla)
            {
                SetRoomMergedMapActiveProperty(false);
                return;
            }

            SetRoomMergedMapActiveProperty(IsMergedSessionActiveForLevel(RunManager.instance.levelCurrent));
        }

        internal static string GetMergedMapPresenceName()
        {
            return PluginName;
        }

        /// <summary>
        /// Gathers eligible levels in a fixed order: the run rotation, then every Level object
        /// Resources.FindObjectsOfTypeAll returns, then the base and current levels. A Contains
        /// check keeps each level once. Because pools skip repeated paths, the earliest level in
        /// this order becomes the source of any room path that several levels share.
        /// </summary>
        internal static List<Level> CollectSourceLevels(Level baseLevel)
        {
            List<Level> result = new List<Level>();
            if (RunManager.instance == null)
            {
                return result;
            }

            if (RunManager.instance.levels != null)
            {
                for (int i = 0; i < RunManager.instance.levels.Count; i++)
                {
                    AddSourceLevelIfEligible(result, RunManager.instance.levels[i]);
                }
            }

            // FindObjectsOfTypeAll also returns loaded Level assets outside RunManager.levels, so
            // those levels can contribute rooms too.
            Level[] loadedLevels = Resources.FindObjectsOfTypeAll<Level>();
            if (loadedLevels != null)
            {
                for (int i = 0; i < loadedLevels.Length; i++)
                {
                    AddSourceLevelIfEligible(result, loadedLevels[i]);
                }
            }

            AddSourceLevelIfEligible(result, baseLevel);
            AddSourceLevelIfEligible(result, RunManager.instance.levelCurrent);
            return result;
        }

        /// <summary>
        /// Silently skips ineligible levels and levels already listed.
        /// </summary>
        private static void AddSourceLevelIfEligible(List<Level> result, Level level)
        {
            if (result == null || !IsEligibleMergedSourceLevel(level) || result.Contains(level))
            {
                return;
            }

            result.Add(level);
        }

        /// <summary>
        /// A null level counts as excluded. Without a RunManager there is nothing to compare
        /// against, so every non-null level passes. Excluded levels never join pools and never get
        /// a merged map.
        /// </summary>
        private static bool IsAlwaysExcludedLevel(Level level)
        {
            if (level == null)
            {
                return true;
            }

            if (RunManager.instance == null)
            {
                return false;
            }

            if (level == RunManager.instance.levelMainMenu
                || level == RunManager.instance.levelSplashScreen
                || level == RunManager.instance.levelTutorial
                || level == RunManager.instance.levelLobbyMenu)
            {
                return true;
            }

            if (level == RunManager.instance.levelLobby || level == RunManager.instance.levelRecording)
            {
                return true;
            }

            if (IsLevelInList(level, RunManager.instance.levelArena))
            {
                return true;
            }

            if (IsLevelInList(level, RunManager.instance.levelShop))
            {
                return true;
            }

            return false;
        }

        private static bool IsLevelInList(Level level, List<Level> levels)
        {
            if (level == null || levels == null)
            {
                return false;
            }

            for (int i = 0; i < levels.Count; i++)
            {
                if (level == levels[i])
                {
                    return true;
                }
            }

            return false;
        }

        // Logs the module pools of every level in the given list.
        private static void DumpLevelPools(string category, List<Level> list)
        {
            // Debug dump that logs one header line per level, then one line per module list
            // through DumpOneList. Null lists and null levels are logged rather than skipped.
            if (list == null)
            {
                LogSource.LogInfo("[MivaLia][Dump] " + category + ": (null)");
                return;
            }

            for (int i = 0; i < list.Count; i++)
            {
                Level lv = list[i];
                if (lv == null)
                {
                    LogSource.LogInfo("[MivaLia][Dump] " + category + "[" + i + "]: (null level)");
                    continue;
                }

                LogSource.LogInfo("[MivaLia][Dump] " + category + "[" + i + "] name=" + SafeLevelName(lv)
                    + " narrative=" + (lv.NarrativeName ?? string.Empty));

                DumpOneList(lv, "StartRooms", lv.StartRooms);
                DumpOneList(lv, "Normal1", lv.ModulesNormal1);
                DumpOneList(lv, "Normal2", lv.ModulesNormal2);
                DumpOneList(lv, "Normal3", lv.ModulesNormal3);
                DumpOneList(lv, "Passage1", lv.ModulesPassage1);
                DumpOneList(lv, "Passage2", lv.ModulesPassage2);
                DumpOneList(lv, "Passage3", lv.ModulesPassage3);
                DumpOneList(lv, "DeadEnd1", lv.ModulesDeadEnd1);
                DumpOneList(lv, "DeadEnd2", lv.ModulesDeadEnd2);
                DumpOneList(lv, "DeadEnd3", lv.ModulesDeadEnd3);
                DumpOneList(lv, "Extraction1", lv.ModulesExtraction1);
                DumpOneList(lv, "Extraction2", lv.ModulesExtraction2);
                DumpOneList(lv, "Extraction3", lv.ModulesExtraction3);
                DumpOneList(lv, "Special", lv.ModulesSpecial);
                DumpOneList(lv, "Mega1", lv.ModulesMega1);
                DumpOneList(lv, "Mega2", lv.ModulesMega2);
                DumpOneList(lv, "Mega3", lv.ModulesMega3);
            }
        }

        /// <summary>
        /// Logs the resource paths of one list. The count in brackets covers only entries with a
        /// non-null path, so it can be smaller than the list itself.
        /// </summary>
        private static void DumpOneList(Level level, string listName, List<PrefabRef> sourceList)
        {
            if (sourceList == null || sourceList.Count == 0)
            {
                LogSource.LogInfo("[MivaLia][Dump]   " + SafeLevelName(level) + " / " + listName + ": (empty)");
                return;
            }

            List<string> paths = new List<string>();
            for (int i = 0; i < sourceList.Count; i++)
            {
                PrefabRef pr = sourceList[i];
                if (pr != null && pr.ResourcePath != null)
                {
                    paths.Add(pr.ResourcePath);
                }
            }

            LogSource.LogInfo("[MivaLia][Dump]   " + SafeLevelName(level) + " / " + listName
                + " (" + paths.Count + "): " + string.Join(", ", paths.ToArray()));
        }

        // Enumerates the network-spawnable prefab pool via reflection over PrefabPool.prefabs so we
        // don't need to reference the PrefabPool type directly.
        private static void DumpPhotonPrefabPool()
        {
            try
            {
                // The PrefabPool property lookup sits in its own try. A failure there just leaves
                // pool null and logs "(null)" instead of reaching the outer handler.
                object pool = null;

                try
                {
                    PropertyInfo pp = typeof(PhotonNetwork).GetProperty("PrefabPool", BindingFlags.Public | BindingFlags.Static);
                    if (pp != null && pp.GetMethod != null && pp.GetMethod.IsStatic)
                    {
                        pool = pp.GetValue(null, null);
                    }
                }
                catch (Exception)
                {
                }

                if (LogSource != null)
                {
                    LogSource.LogInfo("[MivaLia][Dump] Photon PrefabPool: " + (pool != null ? pool.GetType().FullName : "(null)"));
                }

                if (pool == null)
                {
                    return;
                }

                List<string> names = new List<string>();
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                // Walks the type and each of its base types, because GetFields does not return
                // private fields declared on a base class. Every Dictionary field with string keys
                // that is found contributes its keys.
                for (Type t = pool.GetType(); t != null; t = t.BaseType)
                {
                    FieldInfo[] fields = t.GetFields(flags);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        FieldInfo f = fields[i];
                        if (!f.FieldType.IsGenericType || f.FieldType.GetGenericTypeDefinition() != typeof(Dictionary<,>))
                        {
                            continue;
                        }

                        Type[] args = f.FieldType.GetGenericArguments();
                        if (args.Length != 2 || args[0] != typeof(string))
                        {
                            continue;
                        }

                        IDictionary dict = f.GetValue(pool) as IDictionary;
                        if (dict == null)
                        {
                            continue;
                        }

                        foreach (object keyObj in dict.Keys)
                        {
                            string key = keyObj as string;
                            if (key != null)
                            {
                                names.Add(key);
                            }
                        }
                    }
                }

                // Keys are sorted case-insensitively so the dump reads alphabetically. Keys found
                // in several dictionaries are kept once per dictionary.
                names.Sort(StringComparer.OrdinalIgnoreCase);

                if (LogSource != null)
                {
                    LogSource.LogInfo("[MivaLia][Dump] Photon spawnable prefab keys (" + names.Count + "):");
                    for (int i = 0; i < names.Count; i++)
                    {
                        LogSource.LogInfo("[MivaLia][Dump]   prefab[" + i + "]: " + names[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                if (LogSource != null)
                {
                    LogSource.LogError("Photon prefab pool dump failed\n" + ex);
                }
            }
        }
        /// <summary>
        /// Returns the first rotation level whose asset or narrative name contains the museum
        /// keyword. When none does it returns null, and the SetRunLevel prefix then hands the
        /// decision back to vanilla.
        /// </summary>
        private static Level FindMuseumBaseLevel()
        {
            if (RunManager.instance == null || RunManager.instance.levels == null)
            {
                return null;
            }
            for (int i = 0; i < RunManager.instance.levels.Count; i++)
            {
                Level lv = RunManager.instance.levels[i];
                if (lv == null)
                {
                    continue;
                }
                if ((lv.name != null && lv.name.IndexOf(MuseumLevelNameKeyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (lv.NarrativeName != null && lv.NarrativeName.IndexOf(MuseumLevelNameKeyword, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return lv;
                }
            }
            return null;
        }

        /// <summary>
        /// A level is a merged source only when it is not excluded, has at least one valid room in
        /// some category, and is recognized as one of the known vanilla maps.
        /// </summary>
        private static bool IsEligibleMergedSourceLevel(Level level)
        {
            if (level == null || RunManager.instance == null)
            {
                return false;
            }

            if (IsAlwaysExcludedLevel(level))
            {
                return false;
            }

            if (!HasMergeableRoomPools(level))
            {
                return false;
            }

            return IsSafeTargetVanillaLevel(level);
        }

        // Whitelist for the merged room pool: maps whose LoadingUI slot-1 image or name
        // matches one of the known vanilla maps.
        private static bool IsSafeTargetVanillaLevel(Level level)
        {
            if (level == null)
            {
                return false;
            }

            // The slot-1 loading image is checked first, then NarrativeName, then the asset name.
            // Any single match is enough.
            string slot1 = GetLevelLoadingTextureName(level, 1);
            if (IsTargetLoadingTextureName(slot1))
            {
                return true;
            }

            if (IsSafeTargetVanillaLevelName(level.NarrativeName))
            {
                return true;
            }

            return IsSafeTargetVanillaLevelName(level.name);
        }

        /// <summary>
        /// Example: "Level - Manor" lowercases to "level - manor", loses "level - " and matches
        /// "manor" exactly. "Level - Arctic Outpost" ends up as "arctic outpost", fails the exact
        /// pass and then matches "arctic" by substring.
        /// </summary>
        private static bool IsSafeTargetVanillaLevelName(string levelName)
        {
            if (string.IsNullOrWhiteSpace(levelName))
            {
                return false;
            }

            string normalized = NormalizeTextureName(levelName);
            // "level - " is removed before "level ", because removing the shorter prefix first
            // would leave "- manor".
            normalized = normalized.Replace("level - ", string.Empty).Trim();
            normalized = normalized.Replace("level ", string.Empty).Trim();

            for (int i = 0; i < SafeMergedVanillaLevelNames.Length; i++)
            {
                if (string.Equals(normalized, SafeMergedVanillaLevelNames[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            for (int i = 0; i < SafeMergedVanillaLevelNames.Length; i++)
            {
                if (SafeMergedVanillaLevelNames[i].Length >= 4 &&
                    normalized.IndexOf(SafeMergedVanillaLevelNames[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Any one category with a valid prefab is enough. A level whose lists are all empty or
        /// invalid is never merged.
        /// </summary>
        private static bool HasMergeableRoomPools(Level level)
        {
            if (level == null)
            {
                return false;
            }

            if (HasPrefabRefList(level.StartRooms))
            {
                return true;
            }

            if (HasPrefabRefList(level.ModulesNormal1) || HasPrefabRefList(level.ModulesNormal2) || HasPrefabRefList(level.ModulesNormal3))
            {
                return true;
            }

            if (HasPrefabRefList(level.ModulesPassage1) || HasPrefabRefList(level.ModulesPassage2) || HasPrefabRefList(level.ModulesPassage3))
            {
                return true;
            }

            if (HasPrefabRefList(level.ModulesDeadEnd1) || HasPrefabRefList(level.ModulesDeadEnd2) || HasPrefabRefList(level.ModulesDeadEnd3))
            {
                return true;
            }

            if (HasPrefabRefList(level.ModulesExtraction1) || HasPrefabRefList(level.ModulesExtraction2) || HasPrefabRefList(level.ModulesExtraction3))
            {
                return true;
            }

            if (HasPrefabRefList(level.ModulesSpecial))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// False for a null or empty list; otherwise true at the first prefab that passes
        /// IsValidPrefabRef.
        /// </summary>
        private static bool HasPrefabRefList(List<PrefabRef> prefabRefs)
        {
            if (prefabRefs == null || prefabRefs.Count <= 0)
            {
                return false;
            }

            for (int i = 0; i < prefabRefs.Count; i++)
            {
                if (IsValidPrefabRef(prefabRefs[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Requires both PrefabRef.IsValid and a non-empty ResourcePath. The path is the pools'
        /// de-duplication key and the name PhotonNetwork.InstantiateRoomObject spawns by.
        /// </summary>
        private static bool IsValidPrefabRef(PrefabRef prefabRef)
        {
            if (prefabRef == null)
            {
                return false;
            }
            if (!prefabRef.IsValid())
            {
                return false;
            }
            return !String.IsNullOrEmpty(prefabRef.ResourcePath);
        }

        // Scales the valuable caps with the module count of a merged map.
        private static void ScaleValuableSpawnLimits()
        {
            // The factor is ModuleAmount / 15, at least 1, and nothing changes up to 1.05. With 30
            // modules the factor is 2: the total cap doubles, tiny curves scale by 3, small curves
            // by 2.5 and every other size by 2. With 16 modules the factor is about 1.07, which is
            // enough to apply.
            LevelGenerator generator = LevelGenerator.Instance;
            if (generator == null || ValuableDirector.instance == null || TotalMaxAmountRef == null)
            {
                return;
            }
            if (!ShouldApply(generator.Level) || !IsGenerationAuthority())
            {
                return;
            }
            // A ModuleAmount below 1 is treated as 1.
            int moduleCount = Mathf.Max(1, generator.ModuleAmount);
            float factor = Mathf.Max(1f, moduleCount / 15f);
            if (factor <= 1.05f)
            {
                return;
            }
            ValuableDirector director = ValuableDirector.instance;
            int current = TotalMaxAmountRef(director);
            // Taking the max with the current value keeps rounding from ever lowering the cap.
            TotalMaxAmountRef(director) = Mathf.Max(current, Mathf.RoundToInt(current * factor));
            director.tinyMaxAmountCurve1 = ScaleCurve(director.tinyMaxAmountCurve1, factor * 1.5f);
            director.tinyMaxAmountCurve2 = ScaleCurve(director.tinyMaxAmountCurve2, factor * 1.5f);
            director.smallMaxAmountCurve1 = ScaleCurve(director.smallMaxAmountCurve1, factor * 1.25f);
            director.smallMaxAmountCurve2 = ScaleCurve(director.smallMaxAmountCurve2, factor * 1.25f);
            director.mediumMaxAmountCurve1 = ScaleCurve(director.mediumMaxAmountCurve1, factor);
            director.mediumMaxAmountCurve2 = ScaleCurve(director.mediumMaxAmountCurve2, factor);
            director.bigMaxAmountCurve1 = ScaleCurve(director.bigMaxAmountCurve1, factor);
            director.bigMaxAmountCurve2 = ScaleCurve(director.bigMaxAmountCurve2, factor);
            director.wideMaxAmountCurve1 = ScaleCurve(director.wideMaxAmountCurve1, factor);
            director.wideMaxAmountCurve2 = ScaleCurve(director.wideMaxAmountCurve2, factor);
            director.tallMaxAmountCurve1 = ScaleCurve(director.tallMaxAmountCurve1, factor);
            director.tallMaxAmountCurve2 = ScaleCurve(director.tallMaxAmountCurve2, factor);
            director.veryTallMaxAmountCurve1 = ScaleCurve(director.veryTallMaxAmountCurve1, factor);
            director.veryTallMaxAmountCurve2 = ScaleCurve(director.veryTallMaxAmountCurve2, factor);
            if (DebugLog != null && DebugLog.Value && LogSource != null)
            {
                LogSource.LogInfo("[PrivoNex] Maps: valuable budgets scaled x" + factor.ToString("0.##")
                    + " (tiny x" + (factor * 1.5f).ToString("0.##") + ") for " + moduleCount
                    + " modules; item cap " + TotalMaxAmountRef(director));
            }
        }

        /// <summary>
        /// Copies each Keyframe (a struct), multiplies only its value and keeps the wrap modes; a
        /// key at 4 scaled by 1.5 becomes 6. Null or keyless curves come back as the same instance.
        /// </summary>
        private static AnimationCurve ScaleCurve(AnimationCurve source, float multiplier)
        {
            if (source == null || source.keys == null || source.keys.Length == 0)
            {
                return source;
            }
            Keyframe[] keys = new Keyframe[source.keys.Length];
            for (int i = 0; i < source.keys.Length; i++)
            {
                Keyframe k = source.keys[i];
                k.value *= multiplier;
                keys[i] = k;
            }
            return new AnimationCurve(keys)
            {
                preWrapMode = source.preWrapMode,
                postWrapMode = source.postWrapMode
            };
        }

        /// <summary>
        /// Caching comes first, so the level's original presets are captured before they can be
        /// overwritten. When the level is not merged, or no merged presets exist, the original list
        /// is restored. This matters because the museum base is reused across rounds and could
        /// still hold the previous round's merged list.
        /// </summary>
        private static void PrepareMergedValuablePresets(Level baseLevel)
        {
            if (baseLevel == null)
            {
                return;
            }
            CacheOriginalValuablePresets(baseLevel);
            if (!ShouldApply(baseLevel))
            {
                RestoreOriginalValuablePresets(baseLevel);
                return;
            }
            List<LevelValuables> mergedPresets = BuildMergedValuablePresets(baseLevel);
            if (mergedPresets.Count <= 0)
            {
                RestoreOriginalValuablePresets(baseLevel);
                return;
            }
            baseLevel.ValuablePresets = mergedPresets;
            if (DebugLog != null && DebugLog.Value && LogSource != null)
            {
                LogSource.LogInfo("Merged valuable preset count: " + mergedPresets.Count);
            }
        }

        /// <summary>
        /// Concatenates the cached original presets of every valuable source level, in collection
        /// order. A preset object shared by two levels is added twice.
        /// </summary>
        private static List<LevelValuables> BuildMergedValuablePresets(Level baseLevel)
        {
            List<LevelValuables> result = new List<LevelValuables>();
            List<Level> sources = CollectValuableSourceLevels(baseLevel);
            for (int i = 0; i < sources.Count; i++)
            {
                List<LevelValuables> presets = GetOriginalValuablePresets(sources[i]);
                for (int j = 0; j < presets.Count; j++)
                {
                    LevelValuables preset = presets[j];
                    if (preset != null)
                    {
                        result.Add(preset);
                    }
                }
            }
            if (DebugLog != null && DebugLog.Value && LogSource != null)
            {
                LogSource.LogInfo("Merged valuable source level count: " + sources.Count);
            }
            return result;
        }

        /// <summary>
        /// Uses the same order and sources as CollectSourceLevels, but a level must also have at
        /// least one non-null valuable preset.
        /// </summary>
        internal static List<Level> CollectValuableSourceLevels(Level baseLevel)
        {
            List<Level> result = new List<Level>();
            if (RunManager.instance == null)
            {
                return result;
            }
            if (RunManager.instance.levels != null)
            {
                for (int i = 0; i < RunManager.instance.levels.Count; i++)
                {
                    AddValuableSourceLevelIfEligible(result, RunManager.instance.levels[i]);
                }
            }
            Level[] loadedLevels = Resources.FindObjectsOfTypeAll<Level>();
            if (loadedLevels != null)
            {
                for (int i = 0; i < loadedLevels.Length; i++)
                {
                    AddValuableSourceLevelIfEligible(result, loadedLevels[i]);
                }
            }
            AddValuableSourceLevelIfEligible(result, baseLevel);
            AddValuableSourceLevelIfEligible(result, RunManager.instance.levelCurrent);
            return result;
        }

        private static void AddValuableSourceLevelIfEligible(List<Level> result, Level level)
        {
            if (result == null || level == null)
            {
                return;
            }
            if (!IsEligibleMergedSourceLevel(level))
            {
                return;
            }
            if (!HasAnyValuablePresets(level))
            {
                return;
            }
            if (result.Contains(level))
            {
                return;
            }
            result.Add(level);
        }

        private static bool HasAnyValuablePresets(Level level)
        {
            List<LevelValuables> presets = GetOriginalValuablePresets(level);
            if (presets == null || presets.Count <= 0)
            {
                return false;
            }
            for (int i = 0; i < presets.Count; i++)
            {
                if (presets[i] != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stores only the first snapshot per level. A later call, after ValuablePresets was
        /// replaced by a merged list, does not overwrite it.
        /// </summary>
        private static void CacheOriginalValuablePresets(Level level)
        {
            if (level == null || OriginalValuablePresetsByLevel.ContainsKey(level))
            {
                return;
            }
            OriginalValuablePresetsByLevel[level] = CloneValuablePresetList(level.ValuablePresets);
        }

        /// <summary>
        /// Caches on demand, then returns a copy, so callers can add to or reorder the result
        /// without touching the cached original.
        /// </summary>
        private static List<LevelValuables> GetOriginalValuablePresets(Level level)
        {
            if (level == null)
            {
                return new List<LevelValuables>();
            }
            CacheOriginalValuablePresets(level);
            List<LevelValuables> original;
            if (!OriginalValuablePresetsByLevel.TryGetValue(level, out original) || original == null)
            {
                return new List<LevelValuables>();
            }
            return CloneValuablePresetList(original);
        }

        /// <summary>
        /// Does nothing for a level that was never cached.
        /// </summary>
        private static void RestoreOriginalValuablePresets(Level level)
        {
            List<LevelValuables> original;
            if (level == null || !OriginalValuablePresetsByLevel.TryGetValue(level, out original) || original == null)
            {
                return;
            }
            level.ValuablePresets = CloneValuablePresetList(original);
        }

        /// <summary>
        /// Shallow copy that drops null entries. The LevelValuables objects themselves are shared,
        /// not cloned.
        /// </summary>
        private static List<LevelValuables> CloneValuablePresetList(List<LevelValuables> source)
        {
            List<LevelValuables> result = new List<LevelValuables>();
            if (source == null)
            {
                return result;
            }
            for (int i = 0; i < source.Count; i++)
            {
                if (source[i] != null)
                {
                    result.Add(source[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Start rooms are gathered from all sources before any other category. Within each
        /// category the first level to offer a resource path keeps it, because
        /// AddListToCategoryPool skips paths already in the pool.
        /// </summary>
        private static MergedPools BuildMergedPools(Level baseLevel)
        {
            List<Level> sources = CollectSourceLevels(baseLevel);
            HashSet<string> excludedPaths = ParseExcludedPaths();

            MergedPools pools = new MergedPools();
            pools.SourceLevels = sources;

            for (int i = 0; i < sources.Count; i++)
            {
                Level sourceLevel = sources[i];
                AddListToCategoryPool(pools.StartRooms, sourceLevel, sourceLevel.StartRooms, excludedPaths, false);
            }

            for (int i = 0; i < sources.Count; i++)
            {
                Level sourceLevel = sources[i];
                AddListToCategoryPool(pools.NormalRooms, sourceLevel, sourceLevel.ModulesNormal1, excludedPaths, false);
                AddListToCategoryPool(pools.NormalRooms, sourceLevel, sourceLevel.ModulesNormal2, excludedPaths, false);
                AddListToCategoryPool(pools.NormalRooms, sourceLevel, sourceLevel.ModulesNormal3, excludedPaths, false);

                AddListToCategoryPool(pools.PassageRooms, sourceLevel, sourceLevel.ModulesPassage1, excludedPaths, false);
                AddListToCategoryPool(pools.PassageRooms, sourceLevel, sourceLevel.ModulesPassage2, excludedPaths, false);
                AddListToCategoryPool(pools.PassageRooms, sourceLevel, sourceLevel.ModulesPassage3, excludedPaths, false);

                AddListToCategoryPool(pools.DeadEndRooms, sourceLevel, sourceLevel.ModulesDeadEnd1, excludedPaths, false);
                AddListToCategoryPool(pools.DeadEndRooms, sourceLevel, sourceLevel.ModulesDeadEnd2, excludedPaths, false);
                AddListToCategoryPool(pools.DeadEndRooms, sourceLevel, sourceLevel.ModulesDeadEnd3, excludedPaths, false);

                AddListToCategoryPool(pools.ExtractionRooms, sourceLevel, sourceLevel.ModulesExtraction1, excludedPaths, false);
                AddListToCategoryPool(pools.ExtractionRooms, sourceLevel, sourceLevel.ModulesExtraction2, excludedPaths, false);
                AddListToCategoryPool(pools.ExtractionRooms, sourceLevel, sourceLevel.ModulesExtraction3, excludedPaths, false);

                AddListToCategoryPool(pools.SpecialRooms, sourceLevel, sourceLevel.ModulesSpecial, excludedPaths, false);
            }

            if (DebugLog != null && DebugLog.Value && LogSource != null)
            {
                LogSource.LogInfo("Merged source level count: " + sources.Count);
                LogSource.LogInfo("MergedStartRooms: " + pools.StartRooms.UniqueCount);
                LogSource.LogInfo("MergedNormalRooms: " + pools.NormalRooms.UniqueCount);
                LogSource.LogInfo("MergedPassageRooms: " + pools.PassageRooms.UniqueCount);
                LogSource.LogInfo("MergedDeadEndRooms: " + pools.DeadEndRooms.UniqueCount);
                LogSource.LogInfo("MergedExtractionRooms: " + pools.ExtractionRooms.UniqueCount);
                LogSource.LogInfo("MergedSpecialRooms: " + pools.SpecialRooms.UniqueCount);
            }

            return pools;
        }

        /// <summary>
        /// Every call in this file passes false for allowDuplicatePaths, so through this method
        /// each path enters a pool at most once.
        /// </summary>
        private static void AddListToCategoryPool(
            CategoryPool pool,
            Level sourceLevel,
            List<PrefabRef> sourceList,
            HashSet<string> excludedPaths,
            bool allowDuplicatePaths)
        {
            if (pool == null || sourceLevel == null || sourceList == null)
            {
                return;
            }

            for (int i = 0; i < sourceList.Count; i++)
            {
                PrefabRef prefabRef = sourceList[i];
                if (!IsValidPrefabRef(prefabRef))
                {
                    continue;
                }

                string resourcePath = prefabRef.ResourcePath;
                if (excludedPaths != null && excludedPaths.Contains(resourcePath))
                {
                    continue;
                }

                if (!allowDuplicatePaths && pool.ContainsResourcePath(resourcePath))
                {
                    continue;
                }

                pool.Add(new RoomEntry(prefabRef, sourceLevel));
            }
        }

        /// <summary>
        /// Text used in logs and, title-cased, in the truck-screen announcement. Any value without
        /// its own case, AllRandom included, reads "all random".
        /// </summary>
        private static string ModeToString(SVMapMode mode)
        {
            switch (mode)
            {
                case SVMapMode.Vanilla: return "default vanilla";
                case SVMapMode.Districts: return "districts";
                case SVMapMode.LongRun: return "long run";
                case SVMapMode.Stairs: return "stairs";
                default: return "all random";
            }
        }

        /// <summary>
        /// Uniform choice over the enabled modes: with Vanilla, AllRandom and Stairs on, each has a
        /// one-in-three chance. With every mode off, the round falls back to Vanilla.
        /// </summary>
        private static SVMapMode PickModeForRound()
        {
            List<SVMapMode> enabled = new List<SVMapMode>();
            if (ModeVanillaEnabled == null || ModeVanillaEnabled.Value)
            {
                enabled.Add(SVMapMode.Vanilla);
            }
            if (ModeAllRandomEnabled == null || ModeAllRandomEnabled.Value)
            {
                enabled.Add(SVMapMode.AllRandom);
            }
            if (ModeDistrictsEnabled != null && ModeDistrictsEnabled.Value)
            {
                enabled.Add(SVMapMode.Districts);
            }
            if (ModeLongRunEnabled != null && ModeLongRunEnabled.Value)
            {
                enabled.Add(SVMapMode.LongRun);
            }
            if (ModeStairsEnabled != null && ModeStairsEnabled.Value)
            {
                enabled.Add(SVMapMode.Stairs);
            }
            if (enabled.Count <= 0)
            {
                return SVMapMode.Vanilla;
            }
            return enabled[UnityEngine.Random.Range(0, enabled.Count)];
        }

        // Rolls and stores the mode for a level once per round.
        private static void RollModeForLevel(Level level)
        {
            if (level == null)
            {
                return;
            }
            // Always overwrites. It is reached only from GetModeForLevel, when no entry exists
            // yet.
            SVMapMode mode = PickModeForRound();
            ModesByLevel[level] = mode;
            if (DebugLog != null && DebugLog.Value && LogSource != null)
            {
                LogSource.LogInfo("[PrivoNex] Maps: level " + SafeLevelName(level) + " mode = " + ModeToString(mode));
            }
        }

        /// <summary>
        /// A null level is Vanilla. An unknown level gets a freshly rolled mode on the authority;
        /// elsewhere the out value keeps its default, Vanilla.
        /// </summary>
        private static SVMapMode GetModeForLevel(Level level)
        {
            SVMapMode mode = SVMapMode.Vanilla;
            if (level != null)
            {
                SVMapMode stored;
                if (ModesByLevel.TryGetValue(level, out stored))
                {
                    mode = stored;
                }
                else
                {
                    if (IsGenerationAuthority())
                    {
                        RollModeForLevel(level);
                        ModesByLevel.TryGetValue(level, out stored);
                    }
                    mode = stored;
                }
            }
            return mode;
        }

        private static SVMapPlan GetPlanForGenerator(LevelGenerator generator)
        {
            // Returns the active plan only for the generator that built it. For any other
            // generator it returns null, and callers continue without zones.
            SVMapPlan plan = ActivePlan;
            if (plan == null || generator == null)
            {
                return null;
            }
            if (plan.Generator != generator)
            {
                return null;
            }
            return plan;
        }

        // The game's own StateAmountDetermine numbers (RunManager.levelsCompleted = vanilla LevelsCompleted),
        // computed before Districts may enlarge the budget.
        private static int ComputeVanillaModuleAmounts(
            LevelGenerator generator,
            out int deadEndAmount,
            out int extractionAmount,
            out int specialAmount)
        {
            // Example with DebugLevelSize 1: 3 completed levels give min(8, 10) = 8 modules,
            // ceil(8 / 3) = 3 dead ends and 2 extractions. 12 completed levels give 10 plus min(3,
            // 5) = 13 modules, 5 dead ends and 3 extractions. A starting ModuleAmount of 4 or less
            // is kept, with no dead ends or extractions.
            int moduleAmount = generator.ModuleAmount;
            deadEndAmount = 0;
            extractionAmount = 0;
            // The special amount comes from the level's own setting, whatever the size.
            specialAmount = (generator.Level != null) ? generator.Level.ModulesSpecialAmount : 0;
            if (moduleAmount > 4)
            {
                moduleAmount = Mathf.Min(5 + RunManager.instance.levelsCompleted, 10);
                if (RunManager.instance.levelsCompleted >= 10)
                {
                    moduleAmount += Mathf.Min(RunManager.instance.levelsCompleted - 9, 5);
                }
                moduleAmount = Mathf.CeilToInt(moduleAmount * generator.DebugLevelSize);
                // A debug module leaves the dead-end and extraction amounts at zero.
                if (GetDebugModule(generator) == null)
                {
                    deadEndAmount = Mathf.CeilToInt(moduleAmount / 3f);
                    if (moduleAmount >= 15)
                        extractionAmount = 4;
                    else if (moduleAmount >= 10)
                        extractionAmount = 3;
                    else if (moduleAmount >= 8)
                        extractionAmount = 2;
                    else if (moduleAmount >= 6)
                        extractionAmount = 1;
                }
            }
            // Shop levels always get exactly one dead end.
            if (SemiFunc.IsLevelShop(generator.Level))
            {
                deadEndAmount = 1;
            }
            // The results go into the generator right away, so later steps and vanilla code read
            // the same numbers.
            ApplyVanillaAmounts(generator, moduleAmount, deadEndAmount, extractionAmount, specialAmount);
            return moduleAmount;
        }

        // Long Run uses a deeper budget than LevelsCompleted-only vanilla. The other merged
        // modes grow by two modules per level past the fifth, capped at 60.
        private static void EscalateModuleBudget(
            LevelGenerator generator,
            SVMapMode mode,
            ref int moduleAmount,
            ref int deadEndAmount,
            ref int extractionAmount,
            ref int specialAmount)
        {
            // roomGap is 4 + 0.35 per completed level, clamped to 5..10. The Long Run length is 8
            // + 2.5 per level, clamped to 10..60: at 4 levels that is 18 rooms, a roomGap of 5.4
            // and round(18 / 5.4) = 3 extractions, replacing a vanilla budget of 9. Other modes
            // add two modules per level beyond five: at 8 levels, 10 becomes 16, with ceil(16 / 3)
            // = 6 dead ends and max(3, round(16 / 6.8)) = 3 extractions.
            if (RunManager.instance == null || mode == SVMapMode.Vanilla)
            {
                return;
            }

            int levelsCompleted = RunManager.instance.levelsCompleted;
            float roomGap = Mathf.Min(10f, Mathf.Max(5f, 4f + levelsCompleted * 0.35f));
            bool bareCustomBudget = GetDebugModule(generator) == null;
            if (mode == SVMapMode.LongRun)
            {
                int longRunLength = Mathf.Min(60, Mathf.Max(10, 8 + Mathf.RoundToInt(levelsCompleted * 2.5f)));
                // Long Run never shrinks a budget that is already longer than its computed length.
                if (longRunLength <= moduleAmount)
                {
                    return;
                }
                moduleAmount = longRunLength;
                // Side counts are rewritten only when no debug module is set. Long Run then has no
                // dead ends, no special rooms and 3 to 6 extractions.
                if (bareCustomBudget)
                {
                    deadEndAmount = 0;
                    extractionAmount = Mathf.Clamp(Mathf.RoundToInt(moduleAmount / roomGap), 3, 6);
                    specialAmount = 0;
                }
                ApplyVanillaAmounts(generator, moduleAmount, deadEndAmount, extractionAmount, specialAmount);
                if (DebugLog != null && DebugLog.Value && LogSource != null)
                {
                    LogSource.LogInfo("[PrivoNex] Maps: long run budget for level "
                        + (levelsCompleted + 1) + " -> rooms " + moduleAmount + ", "
                        + roomGap.ToString("0.#") + " room gap, extraction " + extractionAmount);
                }
                return;
            }

            int escalatedAmount = moduleAmount + Mathf.Max(0, levelsCompleted - 5) * 2;
            if (escalatedAmount <= moduleAmount)
            {
                return;
            }
            // Capped at 60 modules. The second check stops when the cap leaves no room to grow.
            escalatedAmount = Mathf.Min(60, escalatedAmount);
            if (escalatedAmount <= moduleAmount)
            {
                return;
            }
            moduleAmount = escalatedAmount;
            if (bareCustomBudget)
            {
                deadEndAmount = Mathf.CeilToInt(moduleAmount / 3f);
                extractionAmount = Mathf.Max(extractionAmount, Mathf.Min(6, Mathf.RoundToInt(moduleAmount / roomGap)));
            }
            ApplyVanillaAmounts(generator, moduleAmount, deadEndAmount, extractionAmount, specialAmount);
            if (DebugLog != null && DebugLog.Value && LogSource != null)
            {
                LogSource.LogInfo("[PrivoNex] Maps: budget escalated for level "
                    + (levelsCompleted + 1) + " -> modules " + moduleAmount
                    + ", dead ends " + deadEndAmount + ", extraction " + extractionAmount
                    + ", special " + specialAmount);
            }
        }

        /// <summary>
        /// ModuleAmount is a public field. The other three go through refs and are skipped together
        /// when any of those refs is missing.
        /// </summary>
        private static void ApplyVanillaAmounts(
            LevelGenerator generator,
            int moduleAmount,
            int deadEndAmount,
            int extractionAmount,
            int specialAmount)
        {
            generator.ModuleAmount = moduleAmount;
            if (DeadEndAmountRef != null && ExtractionAmountRef != null && SpecialAmountRef != null)
            {
                DeadEndAmountRef(generator) = deadEndAmount;
                ExtractionAmountRef(generator) = extractionAmount;
                SpecialAmountRef(generator) = specialAmount;
            }
        }

        // ---- grid helpers -------------------------------------------------

        private static LevelGenerator.Tile[,] AllocateModeGrid(LevelGenerator generator, int levelWidth, int levelHeight)
        {
            // Replaces the generator's LevelGrid with a fresh grid of inactive tiles. Callers set
            // LevelWidth and LevelHeight to the same size, because GridCheckActive checks bounds
            // against those fields rather than the array.
            LevelGenerator.Tile[,] grid = new LevelGenerator.Tile[levelWidth, levelHeight];
            for (int i = 0; i < levelWidth; i++)
            {
                for (int j = 0; j < levelHeight; j++)
                {
                    LevelGenerator.Tile tile = new LevelGenerator.Tile();
                    tile.x = i;
                    tile.y = j;
                    tile.active = false;
                    grid[i, j] = tile;
                }
            }
            LevelGridRef(generator) = grid;
            return grid;
        }

        /// <summary>
        /// Returns null outside the array, so neighbour checks at the edges need no separate bounds
        /// test.
        /// </summary>
        private static LevelGenerator.Tile ModeGridGetTile(LevelGenerator.Tile[,] levelGrid, int x, int y)
        {
            if (levelGrid == null)
            {
                return null;
            }
            if (x < 0 || y < 0 || x >= levelGrid.GetLength(0) || y >= levelGrid.GetLength(1))
            {
                return null;
            }
            return levelGrid[x, y];
        }

        /// <summary>
        /// Activates the tile with its type and moves it from the candidate list to the placed
        /// list. It then removes every remaining candidate next to it, so no two side rooms touch.
        /// The scan restarts after each removal, because removing an item shifts the indexes being
        /// iterated.
        /// </summary>
        private static void ModeSetExtractionTile(
            SVMapPlan plan,
            LevelGenerator.Tile[,] levelGrid,
            Module.Type type,
            LevelGenerator.Tile tile,
            List<LevelGenerator.Tile> extractionTiles,
            List<LevelGenerator.Tile> possibleExtractionTiles)
        {
            tile.type = type;
            tile.active = true;
            extractionTiles.Add(tile);
            possibleExtractionTiles.Remove(tile);
            bool done = false;
            while (!done)
            {
                done = true;
                for (int i = 0; i < possibleExtractionTiles.Count; i++)
                {
                    LevelGenerator.Tile possibleExtractionTile = possibleExtractionTiles[i];
                    if (ModeGridGetTile(levelGrid, possibleExtractionTile.x, possibleExtractionTile.y - 1) == tile
                        || ModeGridGetTile(levelGrid, possibleExtractionTile.x + 1, possibleExtractionTile.y) == tile
                        || ModeGridGetTile(levelGrid, possibleExtractionTile.x, possibleExtractionTile.y + 1) == tile
                        || ModeGridGetTile(levelGrid, possibleExtractionTile.x - 1, possibleExtractionTile.y) == tile)
                    {
                        possibleExtractionTiles.Remove(possibleExtractionTile);
                        done = false;
                        break;
                    }
                }
            }

            // A new tile has no zone yet: adopt the zone of its first active neighbour,
            // or -1 when that neighbour has none.
            if (plan == null || plan.ZoneCells == null)
            {
                return;
            }
            int inherit = -1;
            int[] dx = { 0, 1, 0, -1 };
            int[] dy = { 1, 0, -1, 0 };

            // Neighbours are read in the order up, right, down, left, and only the first active
            // one counts. A first active neighbour in zone 2 gives the tile zone 2. A bridge
            // neighbour (-1) or one with no zone leaves the tile at -1, so it draws from the
            // session pools.
            for (int k = 0; k < dx.Length; k++)
            {
                LevelGenerator.Tile n = ModeGridGetTile(levelGrid, tile.x + dx[k], tile.y + dy[k]);
                if (n != null && n.active)
                {
                    inherit = plan.GetZone(tile.x + dx[k], tile.y + dy[k]);
                    if (inherit != -2)
                    {
                        break;
                    }

                    inherit = -1;
                    break;
                }
            }
            if (inherit < 0)
            {
                inherit = -1;
            }
            plan.SetZone(tile.x, tile.y, inherit);
        }

        // True when the cell is a straight vertical or horizontal corridor, as the vanilla
        // passage rule requires.
        private static bool VanillaPassageTopologyHolds(LevelGenerator generator, LevelGenerator.Tile[,] levelGrid, int x, int y)
        {
            // Applies the same rule as ResolveTargetModuleType. Vertical needs an active cell
            // above and one below, where the first cell counts as having one below, and nothing
            // left or right. Horizontal needs both sides active and nothing above or below, and
            // never applies to the first cell.
            if (generator == null || levelGrid == null || x < 0 || y < 0
                || x >= generator.LevelWidth || y >= generator.LevelHeight)
            {
                return false;
            }
            bool first = levelGrid[x, y] != null && levelGrid[x, y].first;
            bool vertical = GridCheckActive(generator, levelGrid, x, y + 1)
                    && (GridCheckActive(generator, levelGrid, x, y - 1) || first)
                    && !GridCheckActive(generator, levelGrid, x + 1, y)
                    && !GridCheckActive(generator, levelGrid, x - 1, y);
            bool horizontal = !first
                    && GridCheckActive(generator, levelGrid, x + 1, y)
                    && GridCheckActive(generator, levelGrid, x - 1, y)
                    && !GridCheckActive(generator, levelGrid, x, y + 1)
                    && !GridCheckActive(generator, levelGrid, x, y - 1);
            return vertical || horizontal;
        }

        // Removes every valuable and item volume from a spawned room.
        private static void StripItemSpawnSpots(GameObject roomObject)
        {
            // Destroys the ValuableVolume and ItemVolume components, including those on inactive
            // children, and leaves the room's geometry alone. Unity's Destroy takes effect at the
            // end of the frame, so the counts are of components queued for removal.
            if (roomObject == null)
            {
                return;
            }
            ValuableVolume[] volumes = roomObject.GetComponentsInChildren<ValuableVolume>(true);
            int removedValuable = 0;
            if (volumes != null)
            {
                for (int i = 0; i < volumes.Length; i++)
                {
                    UnityEngine.Object.Destroy(volumes[i]);
                    removedValuable++;
                }
            }
            ItemVolume[] itemVolumes = roomObject.GetComponentsInChildren<ItemVolume>(true);
            int removedItem = 0;
            if (itemVolumes != null)
            {
                for (int i = 0; i < itemVolumes.Length; i++)
                {
                    UnityEngine.Object.Destroy(itemVolumes[i]);
                    removedItem++;
                }
            }
            if (DebugLog != null && DebugLog.Value && LogSource != null && (removedValuable > 0 || removedItem > 0))
            {
                LogSource.LogInfo("[PrivoNex] Maps: connector emptied (valuable spots removed: "
                    + removedValuable + ", item spots removed: " + removedItem + ")");
            }
        }

        /// <summary>
        /// Lowercases the text and turns underscores, hyphens, dots and commas into spaces. Slashes
        /// stay, so "Rooms/Tall_Cafe" becomes "rooms/tall cafe".
        /// </summary>
        private static string NormalizeRoomName(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            return text.ToLowerInvariant().Replace('_', ' ').Replace('-', ' ').Replace('.', ' ').Replace(',', ' ').Trim();
        }

        /// <summary>
        /// Substring match on normalized text, then again with all spaces removed. "Long Stairs"
        /// fails against a path normalized to "longstairs" on the first test but matches on the
        /// second.
        /// </summary>
        private static bool MatchesCuratedRoomName(string resourcePath, string curatedName)
        {
            if (string.IsNullOrEmpty(resourcePath) || string.IsNullOrEmpty(curatedName))
            {
                return false;
            }

            string pathName = NormalizeRoomName(resourcePath);
            string normalizedCuratedName = NormalizeRoomName(curatedName);
            if (pathName.Contains(normalizedCuratedName))
            {
                return true;
            }

            string pathNameNoSpaces = pathName.Replace(" ", string.Empty);
            string curatedNoSpaces = normalizedCuratedName.Replace(" ", string.Empty);
            return pathNameNoSpaces.Contains(curatedNoSpaces);
        }

        /// <summary>
        /// A null name list accepts every valid prefab. Unlike AddListToCategoryPool, this skips
        /// neither excluded paths nor paths already in the pool, so a prefab listed in two module
        /// lists is added twice.
        /// </summary>
        private static void FillCuratedCategoryPool(CategoryPool pool, Level sourceLevel, List<PrefabRef> sourceList, string[] curatedNames)
        {
            if (pool == null || sourceLevel == null || sourceList == null)
            {
                return;
            }

            for (int i = 0; i < sourceList.Count; i++)
            {
                PrefabRef prefabRef = sourceList[i];
                if (!IsValidPrefabRef(prefabRef) || prefabRef.ResourcePath == null)
                {
                    continue;
                }

                if (curatedNames != null)
                {
                    bool matched = false;
                    for (int n = 0; n < curatedNames.Length; n++)
                    {
                        if (MatchesCuratedRoomName(prefabRef.ResourcePath, curatedNames[n]))
                        {
                            matched = true;
                            break;
                        }
                    }
                    if (!matched)
                    {
                        continue;
                    }
                }

                pool.Add(new RoomEntry(prefabRef, sourceLevel));
            }
        }

        /// <summary>
        /// Tokens are compared with the default case-sensitive comparer. IsStairsKeywordRoom
        /// lowercases text before the lookup, so entries here must stay lowercase.
        /// </summary>
        private static readonly HashSet<string> StairsKeywordTokens = new HashSet<string>(
            new string[]
            {
                "stair", "stairs", "staircase", "staircases", "stairway", "stairways",
                "pit", "pits", "hole", "holes", "shaft", "shafts",
                "basement", "basements", "loft", "lofts",
                "balcony", "balconies", "catwalk", "catwalks", "upstairs", "downstairs",
                "elevator", "mezzanine", "canyon", "chasm", "gorge"
            });

        /// <summary>
        /// Whole-token match after splitting on spaces: "Stair Passage" yields "stair" and matches,
        /// while a token such as "stairwell" does not. Slashes are not separators, so a folder
        /// prefix fuses with the first word of the room name.
        /// </summary>
        private static bool IsStairsKeywordRoom(string resourcePath)
        {
            if (string.IsNullOrEmpty(resourcePath))
            {
                return false;
            }
            string normalized = NormalizeRoomName(resourcePath);
            if (normalized.Length == 0)
            {
                return false;
            }
            string[] tokens = normalized.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                if (StairsKeywordTokens.Contains(tokens[i]))
                {
                    return true;
                }
            }
            return false;
        }

        // Adds keyword-matched rooms for Stairs mode from every source map.
        private static int AddStairsKeywordRooms(MergedPools pools, List<Level> sources)
        {
            // Returns how many rooms the sweep added across all categories. Start and special
            // rooms are not swept.
            int added = 0;
            for (int i = 0; i < sources.Count; i++)
            {
                Level source = sources[i];
                if (source == null || IsAlwaysExcludedLevel(source))
                {
                    continue;
                }
                added += AddStairsKeywordCategory(pools.NormalRooms, source, source.ModulesNormal1);
                added += AddStairsKeywordCategory(pools.NormalRooms, source, source.ModulesNormal2);
                added += AddStairsKeywordCategory(pools.NormalRooms, source, source.ModulesNormal3);
                added += AddStairsKeywordCategory(pools.PassageRooms, source, source.ModulesPassage1);
                added += AddStairsKeywordCategory(pools.PassageRooms, source, source.ModulesPassage2);
                added += AddStairsKeywordCategory(pools.PassageRooms, source, source.ModulesPassage3);
                added += AddStairsKeywordCategory(pools.DeadEndRooms, source, source.ModulesDeadEnd1);
                added += AddStairsKeywordCategory(pools.DeadEndRooms, source, source.ModulesDeadEnd2);
                added += AddStairsKeywordCategory(pools.DeadEndRooms, source, source.ModulesDeadEnd3);
                added += AddStairsKeywordCategory(pools.ExtractionRooms, source, source.ModulesExtraction1);
                added += AddStairsKeywordCategory(pools.ExtractionRooms, source, source.ModulesExtraction2);
                added += AddStairsKeywordCategory(pools.ExtractionRooms, source, source.ModulesExtraction3);
            }
            return added;
        }

        private static int AddStairsKeywordCategory(CategoryPool pool, Level sourceLevel, List<PrefabRef> sourceList)
        {
            if (pool == null || sourceLevel == null || sourceList == null)
            {
                return 0;
            }
            int added = 0;
            for (int i = 0; i < sourceList.Count; i++)
            {
                PrefabRef prefabRef = sourceList[i];
                if (!IsValidPrefabRef(prefabRef) || prefabRef.ResourcePath == null)
                {
                    continue;
                }
                if (!IsStairsKeywordRoom(prefabRef.ResourcePath))
                {
                    continue;
                }
                // Paths already matched by curated name are skipped here, so a room found both by
                // name and by keyword enters the pool through this sweep no more than once.
                if (pool.ContainsResourcePath(prefabRef.ResourcePath))
                {
                    continue;
                }
                pool.Add(new RoomEntry(prefabRef, sourceLevel));
                added++;
            }
            return added;
        }

        private static void FillCuratedPoolFromLevels(MergedPools pools, List<Level> sources, string[] normalNames, string[] passageNames, string[] deadEndNames, string[] extractionNames)
        {
            // Start rooms come from every source unfiltered, while the four module categories go
            // through the curated lists. Each non-excluded source is appended to SourceLevels.
            HashSet<string> excludedPaths = ParseExcludedPaths();
            for (int i = 0; i < sources.Count; i++)
            {
                Level sourceLevel = sources[i];
                if (sourceLevel == null || IsAlwaysExcludedLevel(sourceLevel))
                {
                    continue;
                }

                pools.SourceLevels.Add(sourceLevel);

                FillCuratedCategoryPool(pools.NormalRooms, sourceLevel, sourceLevel.ModulesNormal1, normalNames);
                FillCuratedCategoryPool(pools.NormalRooms, sourceLevel, sourceLevel.ModulesNormal2, normalNames);
                FillCuratedCategoryPool(pools.NormalRooms, sourceLevel, sourceLevel.ModulesNormal3, normalNames);

                FillCuratedCategoryPool(pools.PassageRooms, sourceLevel, sourceLevel.ModulesPassage1, passageNames);
                FillCuratedCategoryPool(pools.PassageRooms, sourceLevel, sourceLevel.ModulesPassage2, passageNames);
                FillCuratedCategoryPool(pools.PassageRooms, sourceLevel, sourceLevel.ModulesPassage3, passageNames);

                FillCuratedCategoryPool(pools.DeadEndRooms, sourceLevel, sourceLevel.ModulesDeadEnd1, deadEndNames);
                FillCuratedCategoryPool(pools.DeadEndRooms, sourceLevel, sourceLevel.ModulesDeadEnd2, deadEndNames);
                FillCuratedCategoryPool(pools.DeadEndRooms, sourceLevel, sourceLevel.ModulesDeadEnd3, deadEndNames);

                FillCuratedCategoryPool(pools.ExtractionRooms, sourceLevel, sourceLevel.ModulesExtraction1, extractionNames);
                FillCuratedCategoryPool(pools.ExtractionRooms, sourceLevel, sourceLevel.ModulesExtraction2, extractionNames);
                FillCuratedCategoryPool(pools.ExtractionRooms, sourceLevel, sourceLevel.ModulesExtraction3, extractionNames);

                AddListToCategoryPool(pools.StartRooms, sourceLevel, sourceLevel.StartRooms, excludedPaths, false);
            }
        }

        private static MergedPools BuildCuratedPools(SVMapMode mode, Level baseLevel)
        {
            // A null name array leaves that category unfiltered, so Districts curates only normal
            // rooms and Long Run only normal and dead-end rooms. Without a RunManager or level
            // list this returns null, which sends BuildSessionPools to the plain merged pools.
            string[] normalNames = null;
            string[] passageNames = null;
            string[] deadEndNames = null;
            string[] extractionNames = null;
            string modeTag = "curated";

            switch (mode)
            {
                case SVMapMode.Districts:
                    normalNames = DistrictsNormalRooms;
                    modeTag = "districts";
                    break;
                case SVMapMode.LongRun:
                    normalNames = LongRunNormalRooms;
                    deadEndNames = LongRunDeadEndRooms;
                    modeTag = "long run";
                    break;
                case SVMapMode.Stairs:
                    normalNames = StairsNormalRooms;
                    passageNames = StairsPassageRooms;
                    deadEndNames = StairsDeadEndRooms;
                    extractionNames = StairsExtractionRooms;
                    modeTag = "stairs & holes";
                    break;
            }

            MergedPools curatedPools = new MergedPools();

            if (RunManager.instance == null || RunManager.instance.levels == null)
            {
                return null;
            }

            List<Level> sources = CollectSourceLevels(baseLevel);
            FillCuratedPoolFromLevels(curatedPools, sources, normalNames, passageNames, deadEndNames, extractionNames);

            if (mode == SVMapMode.Stairs)
            {
                int keywordAdded = AddStairsKeywordRooms(curatedPools, sources);
                if (keywordAdded > 0)
                {
                    LogSource.LogInfo("[MivaLia][" + modeTag + "] keyword sweep added " + keywordAdded + " rooms from newer maps.");
                }
            }

            // The full merged pools are built on every call. They are copied from only for
            // categories whose curated list was given but matched nothing.
            MergedPools fallbackPools = BuildMergedPools(baseLevel);

            if (normalNames != null && curatedPools.NormalRooms.Entries.Count == 0)
            {
                CopyCategoryEntries(fallbackPools.NormalRooms, curatedPools.NormalRooms);
                LogSource.LogWarning("[MivaLia][" + modeTag + "] no curated normal rooms matched; falling back to the full merged normal pool.");
            }
            if (passageNames != null && curatedPools.PassageRooms.Entries.Count == 0)
            {
                CopyCategoryEntries(fallbackPools.PassageRooms, curatedPools.PassageRooms);
                LogSource.LogWarning("[MivaLia][" + modeTag + "] no curated passage rooms matched; falling back to the full merged passage pool.");
            }
            if (deadEndNames != null && curatedPools.DeadEndRooms.Entries.Count == 0)
            {
                CopyCategoryEntries(fallbackPools.DeadEndRooms, curatedPools.DeadEndRooms);
                LogSource.LogWarning("[MivaLia][" + modeTag + "] no curated dead-end rooms matched; falling back to the full merged dead-end pool.");
            }
            if (extractionNames != null && curatedPools.ExtractionRooms.Entries.Count == 0)
            {
                CopyCategoryEntries(fallbackPools.ExtractionRooms, curatedPools.ExtractionRooms);
                LogSource.LogWarning("[MivaLia][" + modeTag + "] no curated extraction rooms matched; falling back to the full merged extraction pool.");
            }

            return curatedPools;
        }

        /// <summary>
        /// Copies entries whose path the target lacks. The entries are shared, not cloned.
        /// </summary>
        private static void CopyCategoryEntries(CategoryPool fromPool, CategoryPool toPool)
        {
            if (fromPool == null || toPool == null || fromPool.Entries == null)
            {
                return;
            }

            for (int i = 0; i < fromPool.Entries.Count; i++)
            {
                RoomEntry entry = fromPool.Entries[i];
                if (entry == null || entry.PrefabRef == null)
                {
                    continue;
                }

                if (!toPool.ContainsResourcePath(entry.PrefabRef.ResourcePath))
                {
                    toPool.Add(entry);
                }
            }
        }

        // Districts, Long Run and Stairs use curated pools.
        // AllRandom and any other mode use the merged pools.
        private static MergedPools BuildSessionPools(Level level)
        {
            // Pools are rebuilt on every call with no caching. The start-room pass and the module
            // pass each build their own set.
            SVMapMode mode = GetModeForLevel(level);
            if (mode == SVMapMode.Districts || mode == SVMapMode.LongRun || mode == SVMapMode.Stairs)
            {
                MergedPools curated = BuildCuratedPools(mode, level);
                if (curated != null)
                {
                    return curated;
                }
            }

            return BuildMergedPools(level);
        }

        /// <summary>
        /// Prefers zone 0's start rooms when the plan has zones, because the start cell is always
        /// zone 0. Falls back to the session pools when that zone has none.
        /// </summary>
        private static MergedPools ResolveStartRoomPools(LevelGenerator generator, Level level)
        {
            MergedPools globalPools = BuildSessionPools(level);
            SVMapPlan plan = GetPlanForGenerator(generator);
            if (plan != null && plan.ZoneCount > 0)
            {
                MergedPools zonePools = plan.GetZonePools(0);
                if (zonePools != null && zonePools.StartRooms.UniqueCount > 0)
                {
                    return zonePools;
                }
            }
            return globalPools;
        }

        // ---------------------------------------------------------------------
        // Map modes (Districts / Long Run / Stairs)

        internal static IEnumerator TileGenerationOverride(LevelGenerator generator)
        {
            // Setting waitingForSubCoroutine first makes the generator wait on this coroutine. The
            // finally clears it on every exit, including the early break below and disposal of the
            // enumerator.
            SetWaitingForSubCoroutine(generator, true);
            try
            {
                if (generator == null || generator.Level == null)
                {
                    yield return null;
                    yield break;
                }

                generator.State = LevelGenerator.LevelState.Tile;
                Level level = generator.Level;
                SVMapMode mode = GetModeForLevel(level);

                int deadEndAmount;
                int extractionAmount;
                int specialAmount;
                // Vanilla amounts come first and escalation builds on them, so the escalated
                // budget never undercuts the vanilla one.
                int moduleAmount = ComputeVanillaModuleAmounts(generator, out deadEndAmount, out extractionAmount, out specialAmount);
                EscalateModuleBudget(generator, mode, ref moduleAmount, ref deadEndAmount, ref extractionAmount, ref specialAmount);

                bool longRunMode = mode == SVMapMode.LongRun;
                bool districtsMode = mode == SVMapMode.Districts;
                SVMapPlan plan = new SVMapPlan();
                plan.Generator = generator;
                plan.Level = level;
                plan.OptimizeAllowed = true;

                // The grid starts at the generator's width and height scaled by DebugLevelSize, at
                // least 2 each. Both branches below can enlarge it.
                int levelWidth = Mathf.Max(2, Mathf.CeilToInt(generator.LevelWidth * generator.DebugLevelSize));
                int levelHeight = Mathf.Max(2, Mathf.CeilToInt(generator.LevelHeight * generator.DebugLevelSize));

                LevelGenerator.Tile[,] levelGrid;

                if (longRunMode)
                {
                    if (!LongRunAllowDeadEndsValue)
                    {
                        deadEndAmount = 0;
                    }
                    if (!LongRunAllowSpecialRoomsValue)
                    {
                        specialAmount = 0;
                    }
                    // Three columns keep a free column on each side of the path for extraction
                    // rooms. The extra two rows leave room above the path, which fills rows
                    // 0..moduleAmount-1. 18 rooms need a height of 20.
                    levelWidth = Mathf.Max(3, levelWidth);
                    levelHeight = Mathf.Max(levelHeight, moduleAmount + 2);
                    // Kept in step with the allocated grid, because GridCheckActive and the module
                    // pass read these fields.
                    generator.LevelWidth = levelWidth;
                    generator.LevelHeight = levelHeight;

                    levelGrid = AllocateModeGrid(generator, levelWidth, levelHeight);

                    // The path runs straight up the middle column. With width 3, pathX is 1,
                    // leaving columns 0 and 2 free for extraction rooms; row 0 is marked first,
                    // which later gives its module an open bottom.
                    int pathX = levelWidth / 2;
                    levelGrid[pathX, 0].active = true;
                    levelGrid[pathX, 0].first = true;
                    for (int i = 1; i < moduleAmount; i++)
                    {
                        levelGrid[pathX, i].active = true;
                    }
                }
                else
                {
                    int bridgeBandTarget = DistrictConnectorHallwaysValue;
                    // Shuffling assigns maps to zones in a new order each districts round. Zone 0,
                    // which holds the start, gets the first map.
                    List<Level> orderedSources = CollectSourceLevels(level);
                    ListExtension.Shuffle<Level>(orderedSources);
                    int zoneTargetCount = districtsMode ? orderedSources.Count : 1;
                    // Bridges need at least four modules and two zones. The loop shortens the
                    // bands until zones plus bands fit: with 4 zones, 10 modules keep length 2,
                    // since 4 + 2 × 3 = 10, while 9 modules drop to length 1.
                    bool bridgeBandsActive = moduleAmount >= 4 && zoneTargetCount >= 2;
                    while (bridgeBandsActive && bridgeBandTarget > 0 && moduleAmount < zoneTargetCount + bridgeBandTarget * (zoneTargetCount - 1))
                    {
                        bridgeBandTarget--;
                    }
                    if (bridgeBandTarget <= 0)
                    {
                        bridgeBandsActive = false;
                    }

                    int zoneCellTotal = 0;
                    int bridgeBandCells;
                    if (bridgeBandsActive)
                    {
                        // Bridge cells come out of the budget first and the rest is split among
                        // zones. The bands are abandoned if that leaves fewer cells than zones.
                        bridgeBandCells = bridgeBandTarget * (zoneTargetCount - 1);
                        zoneCellTotal = moduleAmount - bridgeBandCells;
                        if (zoneCellTotal < zoneTargetCount)
                        {
                            bridgeBandsActive = false;
                        }
                    }
                    else
                    {
                        bridgeBandCells = 0;
                    }

                    // Enlarges the grid for big budgets: 16 modules need a height of at least 10
                    // and a width of at least 8.
                    levelHeight = Mathf.Max(levelHeight, Mathf.CeilToInt(moduleAmount / 2f) + 2);
                    levelWidth = generator.LevelWidth = Mathf.Max(levelWidth, Mathf.CeilToInt(moduleAmount / 3f) + 2);
                    generator.LevelHeight = levelHeight;

                    levelGrid = AllocateModeGrid(generator, levelWidth, levelHeight);

                    int startX = levelWidth / 2;
                    int startY = 0;
                    levelGrid[startX, startY].active = true;
                    levelGrid[startX, startY].first = true;

                    // The start cell is already placed and counts toward zone 0, hence one less
                    // remaining and zoneCell starting at 1.
                    int remaining = moduleAmount - 1;
                    int zoneIndex = 0;      // starting zone
                    int zoneCell = 1;       // cells already placed in the current zone
                    int[] zoneQuota = null; // per-zone cell quota (districts)
                    int zoneCount = 1;       // participating levels (>= 2 in districts mode)
                    if (bridgeBandsActive)
                    {
                        // ZoneCells starts at -2 everywhere. Only generated cells later receive a
                        // zone index or -1.
                        plan.ZoneSources = orderedSources.GetRange(0, zoneTargetCount);
                        plan.ZoneCells = new int[levelWidth, levelHeight];
                        for (int i = 0; i < levelWidth; i++)
                        {
                            for (int j = 0; j < levelHeight; j++)
                            {
                                plan.ZoneCells[i, j] = -2;
                            }
                        }
                        plan.ZoneCells[startX, startY] = 0;       // starting cell belongs to zone 0
                        plan.ForcedPassage = new bool[levelWidth, levelHeight];
                        plan.ItemFreeCells = new bool[levelWidth, levelHeight];
                        plan.OptimizeAllowed = false; // the whole map is planned; vanilla optimize would rewrite it
                        zoneCount = plan.ZoneCount;

                        // Quotas split the zone cells as evenly as possible, with earlier zones
                        // taking the remainder: 10 cells over 4 zones gives 3, 3, 2, 2.
                        int quotaBase = zoneCellTotal / zoneCount;
                        int quotaExtra = zoneCellTotal - quotaBase * zoneCount;
                        zoneQuota = new int[zoneCount];
                        for (int z = 0; z < zoneCount; z++)
                        {
                            zoneQuota[z] = quotaBase + (z < quotaExtra ? 1 : 0);
                        }
                    }
                    int generateX = startX;
                    int generateY = startY;
                    // Bridge cells not yet spent. Each band consumes bridgeBandTarget of them.
                    int bridgeCellsLeft = bridgeBandsActive ? bridgeBandCells : 0;

                    while (remaining > 0)
                    {
                        // A bridge is attempted only when the current zone has met its quota, it
                        // is not the last zone, and enough bridge cells remain for a full band.
                        if (bridgeBandsActive && zoneIndex < zoneCount - 1 && zoneCell >= zoneQuota[zoneIndex] && bridgeCellsLeft >= bridgeBandTarget)
                        {
                            bool bridgeSpawned = false;
                            int dx = 0;
                            int dy = 0;
                            // Up to 24 random directions are tried for a straight band of free,
                            // in-bounds cells. If every try fails, the walk below adds another
                            // cell to the current zone and the bridge is attempted again on the
                            // next iteration.
                            for (int attempt = 0; attempt < 24; attempt++)
                            {
                                if (bridgeSpawned)
                                {
                                    break;
                                }
                                dx = 0;
                                dy = 0;
                                int direction = UnityEngine.Random.Range(0, 4);
                                switch (direction)
                                {
                                    case 0: dx = -1; break;
                                    case 1: dx = 1; break;
                                    case 2: dy = 1; break;
                                    default: dy = -1; break;
                                }

                                int testX = generateX;
                                int testY = generateY;
                                bool valid = true;
                                for (int step = 0; step < bridgeBandTarget; step++)
                                {
                                    testX += dx;
                                    testY += dy;
                                    if (testX < 0 || testX >= levelWidth || testY < 0 || testY >= levelHeight || levelGrid[testX, testY].active)
                                    {
                                        valid = false;
                                        break;
                                    }
                                }

                                if (valid)
                                {
                                    for (int step = 0; step < bridgeBandTarget; step++)
                                    {
                                        generateX += dx;
                                        generateY += dy;
                                        levelGrid[generateX, generateY].active = true;
                                        // Bridge cells belong to no zone, are marked item-free for
                                        // the spawn stage and are planned as passages.
                                        plan.ZoneCells[generateX, generateY] = -1;
                                        plan.ItemFreeCells[generateX, generateY] = true;
                                        plan.ForcedPassage[generateX, generateY] = true;
                                        remaining--;
                                    }
                                    bridgeSpawned = true;
                                }
                            }

                            if (bridgeSpawned)
                            {
                                zoneIndex++;
                                zoneCell = 0;
                                bridgeCellsLeft -= bridgeBandTarget;

                                // The cell just past the band, in the same direction, opens the
                                // next zone when it is free. Otherwise the next zone starts
                                // wherever the walk goes next.
                                int zNextX = generateX + dx;
                                int zNextY = generateY + dy;
                                if (remaining > 0 && zNextX >= 0 && zNextX < levelWidth && zNextY >= 0 && zNextY < levelHeight && !levelGrid[zNextX, zNextY].active)
                                {
                                    generateX = zNextX;
                                    generateY = zNextY;
                                    levelGrid[generateX, generateY].active = true;
                                    plan.ZoneCells[generateX, generateY] = zoneIndex;
                                    zoneCell++;
                                    remaining--;
                                }

                                continue;
                            }
                        }

                        // The -999 sentinel forces at least one draw, and directions are redrawn
                        // until the step stays inside the grid. From row 1 the walk cannot choose
                        // down, so it never steps back into row 0 from above.
                        int stepX = -999;
                        int stepY = -999;
                        while (generateX + stepX < 0 || generateX + stepX >= levelWidth || generateY + stepY < 0 || generateY + stepY >= levelHeight)
                        {
                            stepX = 0;
                            stepY = 0;
                            int candidateDirection = UnityEngine.Random.Range(0, 4);
                            if (generateY == 1)
                            {
                                candidateDirection = UnityEngine.Random.Range(0, 3);
                            }
                            switch (candidateDirection)
                            {
                                case 0:
                                    stepX--;
                                    break;
                                case 1:
                                    stepX++;
                                    break;
                                case 2:
                                    stepY++;
                                    break;
                                default:
                                    stepY--;
                                    break;
                            }
                        }

                        generateX += stepX;
                        generateY += stepY;

                        // Stepping onto an active cell moves the cursor without placing anything.
                        // The walk keeps wandering until remaining reaches zero.
                        if (levelGrid[generateX, generateY].active)
                        {
                            continue;
                        }

                        levelGrid[generateX, generateY].active = true;
                        // Districts: every sequential cell joins the zone being generated.
                        if (bridgeBandsActive)
                        {
                            plan.ZoneCells[generateX, generateY] = zoneIndex;
                        }
                        zoneCell++;
                        remaining--;
                    }

                    if (DebugLog != null && DebugLog.Value && LogSource != null && bridgeBandsActive)
                    {
                        LogSource.LogInfo("[PrivoNex] Maps: districts planned (zones=" + zoneCount
                            + ", connector = " + DistrictConnectorHallwaysValue + " hallways)");
                    }
                }

                // The plan is published before the first yield, so the later start-room and module
                // passes of the same generator can find it through GetPlanForGenerator.
                ActivePlan = plan;
                yield return null;

                // Side-room candidates are inactive cells with exactly one active neighbour, so
                // every extraction, special or dead-end room gets a single doorway.
                List<LevelGenerator.Tile> possibleExtractionTiles = new List<LevelGenerator.Tile>();
                for (int i = 0; i < levelWidth; i++)
                {
                    for (int j = 0; j < levelHeight; j++)
                    {
                        if (levelGrid[i, j].active)
                        {
                            continue;
                        }
                        int neighbourCount = 0;
                        LevelGenerator.Tile neighbour = ModeGridGetTile(levelGrid, i, j + 1);
                        if (neighbour != null && neighbour.active)
                        {
                            neighbourCount++;
                        }
                        neighbour = ModeGridGetTile(levelGrid, i + 1, j);
                        if (neighbour != null && neighbour.active)
                        {
                            neighbourCount++;
                        }
                        neighbour = ModeGridGetTile(levelGrid, i, j - 1);
                        if (neighbour != null && neighbour.active)
                        {
                            neighbourCount++;
                        }
                        neighbour = ModeGridGetTile(levelGrid, i - 1, j);
                        if (neighbour != null && neighbour.active)
                        {
                            neighbourCount++;
                        }
                        if (neighbourCount == 1)
                        {
                            possibleExtractionTiles.Add(levelGrid[i, j]);
                        }
                    }
                }
                yield return null;

                int extractionAmountLeft = extractionAmount;
                // A virtual tile at y = -1, below the start cell, seeds the placed list and pushes
                // the first extraction away from the start.
                LevelGenerator.Tile truckTile = new LevelGenerator.Tile();
                truckTile.x = levelWidth / 2;
                truckTile.y = -1;
                List<LevelGenerator.Tile> extractionTiles = new List<LevelGenerator.Tile>();
                extractionTiles.Add(truckTile);

                if (longRunMode)
                {
                    int border = levelWidth / 2;
                    // The first min(5, moduleAmount/3) and last min(3, moduleAmount/4) rows are kept
                    // free of extractions. When the remaining span is shorter than the number of
                    // rooms, both margins drop to 1.
                    int rawStartY = Mathf.Min(5, moduleAmount / 3);
                    int rawEndY = Mathf.Min(3, moduleAmount / 4);
                    if (moduleAmount - rawStartY - rawEndY < extractionAmountLeft)
                    {
                        rawStartY = 1;
                        rawEndY = 1;
                    }
                    // Example with 18 rooms and 3 extractions: the start margin is 5, the end
                    // margin 3 and the span 10. The first extraction goes to row 5 + round(0.5 ×
                    // 11 / 3) = 7 in the left column, and the third to row 5 + round(2.5 × 11 / 3)
                    // = 14, again on the left.
                    int spanY = moduleAmount - rawStartY - rawEndY;
                    for (int i = 1; i <= extractionAmountLeft; i++)
                    {
                        int targetY = rawStartY
                            + Mathf.Clamp(Mathf.RoundToInt((i - 0.5f) * (spanY + 1) / extractionAmountLeft), 0, spanY);
                        // Alternate sides so the extraction rooms don't all sit on one side of the line.
                        int markerX = (i % 2 == 1) ? border - 1 : border + 1;
                        LevelGenerator.Tile extractionTile = ModeGridGetTile(levelGrid, markerX, targetY);
                        // Cells that are already active or outside the grid are skipped, so fewer
                        // extractions than budgeted can appear.
                        if (extractionTile != null && !extractionTile.active)
                            ModeSetExtractionTile(plan, levelGrid, Module.Type.Extraction, extractionTile, extractionTiles, possibleExtractionTiles);
                    }
                }
                else
                {
                    // Extraction tiles first: each one as far as possible from those already placed.
                    while (extractionAmountLeft > 0 && possibleExtractionTiles.Count > 0)
                    {
                        // Each candidate is scored by its distance to the nearest placed tile, the
                        // virtual start tile included, and the highest score wins. On a tie the
                        // earlier candidate is kept.
                        LevelGenerator.Tile bestTile = null;
                        float bestDistance = 0f;
                        foreach (LevelGenerator.Tile candidate in possibleExtractionTiles)
                        {
                            float nearest = 9999999f;
                            foreach (LevelGenerator.Tile placed in extractionTiles)
                            {
                                float dist = Vector2.Distance(new Vector2(placed.x, placed.y), new Vector2(candidate.x, candidate.y));
                                if (dist < nearest)
                                {
                                    nearest = dist;
                                }
                            }
                            if (nearest > bestDistance)
                            {
                                bestDistance = nearest;
                                bestTile = candidate;
                            }
                        }
                        ModeSetExtractionTile(plan, levelGrid, Module.Type.Extraction, bestTile, extractionTiles, possibleExtractionTiles);
                        extractionAmountLeft--;
                    }
                }
                yield return null;

                int specialAmountLeft = specialAmount;
                // Special and dead-end rooms go to random remaining candidates. Each placement
                // removes its neighbours from the list, so part of a budget can go unfilled when
                // candidates run out.
                while (specialAmountLeft > 0 && possibleExtractionTiles.Count > 0)
                {
                    LevelGenerator.Tile specialTile = possibleExtractionTiles[UnityEngine.Random.Range(0, possibleExtractionTiles.Count)];
                    ModeSetExtractionTile(plan, levelGrid, Module.Type.Special, specialTile, extractionTiles, possibleExtractionTiles);
                    specialAmountLeft--;
                }
                yield return null;

                int deadEndAmountLeft = deadEndAmount;
                while (deadEndAmountLeft > 0 && possibleExtractionTiles.Count > 0)
                {
                    LevelGenerator.Tile deadEndTile = possibleExtractionTiles[UnityEngine.Random.Range(0, possibleExtractionTiles.Count)];
                    ModeSetExtractionTile(plan, levelGrid, Module.Type.DeadEnd, deadEndTile, extractionTiles, possibleExtractionTiles);
                    deadEndAmountLeft--;
                }
                yield return null;
            }
            finally
            {
                SetWaitingForSubCoroutine(generator, false);
            }
        }

        // Start rooms come from the session's room pool, falling back to the level's own start rooms.
        internal static IEnumerator StartRoomGenerationOverride(LevelGenerator generator)
        {
            // Order of preference: the debug start room, then the zone or session start pool, then
            // the level's own start pool, then the session normal rooms, and last a shuffled copy
            // of Level.StartRooms. The chosen room spawns at the origin under LevelParent.
            SetWaitingForSubCoroutine(generator, true);
            try
            {
                if (generator == null || generator.Level == null)
                {
                    yield return null;
                    yield break;
                }

                generator.State = LevelGenerator.LevelState.StartRoom;
                Level level = generator.Level;
                MergedPools mergedPools = ResolveStartRoomPools(generator, level);
                RoomEntry chosenEntry = null;
                PrefabRef debugStartRoom = GetDebugStartRoom(generator);

                if (IsValidPrefabRef(debugStartRoom))
                {
                    chosenEntry = new RoomEntry(debugStartRoom, level);
                }
                else
                {
                    // Built first, but replaced whenever the session pools have start rooms.
                    CategoryPool preferred = BuildCurrentLevelStartPool(level);
                    if (mergedPools != null && mergedPools.StartRooms != null && mergedPools.StartRooms.Entries.Count > 0)
                    {
                        preferred = mergedPools.StartRooms;
                    }

                    if (preferred == null || preferred.Entries.Count <= 0)
                    {
                        if (mergedPools != null && mergedPools.NormalRooms != null && mergedPools.NormalRooms.Entries.Count > 0)
                        {
                            preferred = mergedPools.NormalRooms;
                        }
                    }

                    if (preferred != null && preferred.Entries.Count > 0)
                    {
                        // An empty avoid set and fresh usage make this a plain uniform pick.
                        chosenEntry = preferred.ChoosePreferDifferentSource(new HashSet<Level>(), new CategoryUsage(), null);
                    }
                }

                PrefabRef chosenPrefab = chosenEntry != null ? chosenEntry.PrefabRef : null;

                if (!IsValidPrefabRef(chosenPrefab))
                {
                    // The shuffled pick is validated below; if it fails, no start room is spawned.
                    if (level.StartRooms != null && level.StartRooms.Count > 0)
                    {
                        List<PrefabRef> fallbackStarts = new List<PrefabRef>(level.StartRooms);
                        ListExtension.Shuffle<PrefabRef>(fallbackStarts);
                        chosenPrefab = fallbackStarts[0];
                    }
                }

                if (IsValidPrefabRef(chosenPrefab))
                {
                    GameObject startRoom = SpawnRoomObject(chosenPrefab, Vector3.zero, Quaternion.identity);
                    if (startRoom != null && generator.LevelParent != null)
                    {
                        startRoom.transform.parent = generator.LevelParent.transform;
                    }

                    if (LogSource != null && DebugLog != null && DebugLog.Value)
                    {
                        LogSource.LogInfo("Merged start room: " + chosenPrefab.ResourcePath
                            + " / SourceLevel=" + SafeLevelName(chosenEntry != null ? chosenEntry.SourceLevel : null));
                    }
                }

                yield return null;
            }
            finally
            {
                SetWaitingForSubCoroutine(generator, false);
            }
        }

        internal static IEnumerator ModuleGenerationOverride(LevelGenerator generator)
        {
            // Works in three stages: plan a type and a room for every active cell, optionally swap
            // rooms that share a source level with a neighbour, then spawn every planned cell.
            // Without a usable normal pool and without a debug module it exits before touching the
            // grid, and the finally still releases the generator.
            SetWaitingForSubCoroutine(generator, true);
            try
            {
                if (generator == null || generator.Level == null)
                {
                    yield return null;
                    yield break;
                }

                generator.State = LevelGenerator.LevelState.ModuleSpawn;
                Level level = generator.Level;
                LevelGenerator.Tile[,] levelGrid = LevelGridRef != null ? LevelGridRef(generator) : null;
                int levelWidth = generator.LevelWidth;
                int levelHeight = generator.LevelHeight;
                PrefabRef debugModule = GetDebugModule(generator);
                bool debugForced = IsValidPrefabRef(debugModule);
                SVMapPlan plan = GetPlanForGenerator(generator);
                MergedPools pools = BuildSessionPools(level);
                bool modeUsable = pools != null && pools.NormalRooms != null
                    && pools.NormalRooms.Entries.Count > 0;

                if (levelGrid == null || levelWidth <= 0 || levelHeight <= 0 || (!debugForced && !modeUsable))
                {
                    yield break;
                }

                // Every cell that draws from the session pools shares these per-type usage sets.
                // District cells use the plan's per-zone sets instead.
                CategoryUsage normalUsage = new CategoryUsage();
                CategoryUsage passageUsage = new CategoryUsage();
                CategoryUsage deadEndUsage = new CategoryUsage();
                CategoryUsage extractionUsage = new CategoryUsage();
                CategoryUsage specialUsage = new CategoryUsage();

                // Entries and types are kept per cell, so the optimizer can compare neighbours
                // before anything is spawned.
                RoomEntry[,] plannedEntries = new RoomEntry[levelWidth, levelHeight];
                Module.Type[,] plannedTypes = new Module.Type[levelWidth, levelHeight];

                for (int x = 0; x < levelWidth; x++)
                {
                    for (int y = 0; y < levelHeight; y++)
                    {
                        LevelGenerator.Tile tile = levelGrid[x, y];
                        if (tile == null || !tile.active)
                        {
                            continue;
                        }

                        // Called exactly once per active cell, because it increments the
                        // generator's passage counter for every passage it returns.
                        Module.Type targetType = ResolveTargetModuleType(generator, levelGrid, x, y);
                        // Planned bridge cells become passages only while they are still straight
                        // corridors. This upgrade does not count toward PassageMaxAmount.
                        if (plan != null && targetType == Module.Type.Normal && plan.IsForcedPassage(generator, levelGrid, x, y))
                        {
                            targetType = Module.Type.Passage;
                        }
                        plannedTypes[x, y] = targetType;

                        RoomEntry chosenEntry;
                        if (debugForced)
                        {
                            chosenEntry = new RoomEntry(debugModule, level);
                            plannedEntries[x, y] = chosenEntry;
                            // A debug module fills every cell and bypasses zone and pool
                            // selection.
                            yield return null;
                            continue;
                        }

                        // Per-zone pools: a map only supplies modules to its own cells.
                        MergedPools cellPools = pools;
                        CategoryUsage cellUsage = GetUsageForType(targetType, normalUsage, passageUsage, deadEndUsage, extractionUsage, specialUsage);
                        // A zone pool is used only when it has entries for this type. Bridge
                        // cells, and cells whose zone pool lacks the type, draw from the session
                        // pools with the shared usage sets.
                        if (plan != null && plan.ZoneCells != null)
                        {
                            int zone = plan.GetZone(x, y);
                            MergedPools zonePools = zone >= 0 ? plan.GetZonePools(zone) : null;
                            bool hasZonePool = false;
                            if (zonePools != null)
                            {
                                CategoryPool zonePool = GetPoolForType(zonePools, targetType);
                                hasZonePool = zonePool != null && zonePool.Entries != null && zonePool.Entries.Count > 0;
                            }
                            if (hasZonePool)
                            {
                                cellPools = zonePools;
                                cellUsage = plan.GetUsage(targetType, zone);
                            }
                        }

                        // No avoid set is passed, so this first pick ignores neighbours. Clashes
                        // are left to the optimizer.
                        chosenEntry = ChooseRoomEntry(
                            GetPoolForType(cellPools, targetType),
                            cellPools,
                            targetType,
                            null,
                            cellUsage);
                        plannedEntries[x, y] = chosenEntry;
                        yield return null;
                    }
                }
                yield return null;

                if (!debugForced)
                {
                    // Only district plans with active bridge bands turn optimization off. Runs
                    // with no plan, and every other plan, go through OptimizePlannedEntries.
                    if (plan == null || plan.OptimizeAllowed)
                    {
                        OptimizePlannedEntries(levelGrid, plannedEntries, plannedTypes, pools, levelWidth, levelHeight);
                    }
                }
                yield return null;

                for (int x = 0; x < levelWidth; x++)
                {
                    for (int y = 0; y < levelHeight; y++)
                    {
                        LevelGenerator.Tile tile = levelGrid[x, y];
                        if (tile == null || !tile.active)
                        {
                            continue;
                        }

                        Module.Type targetType = plannedTypes[x, y];
                        RoomEntry entry = plannedEntries[x, y];

                        // A yield before each spawn spreads instantiation over frames.
                        yield return null;

                        // Cells are laid out around x = 0. With width 5 and module span T, column
                        // 0 sits at -2T and column 2 at 0, while row 0 is centred at z = T/2.
                        float tileSizeF = LevelGenerator.ModuleWidth * LevelGenerator.TileSize;
                        Vector3 position = new Vector3(
                            x * tileSizeF - (levelWidth / 2) * tileSizeF,
                            0f,
                            y * tileSizeF + tileSizeF / 2f);

                        Vector3 rotation = ResolveRotation(generator, levelGrid, x, y, targetType);
                        GameObject spawned = SpawnMergedModule(generator, levelGrid, x, y, position, rotation, targetType, entry);

                        // Bridge cells are item-free.
                        if (spawned != null && plan != null && plan.IsItemFree(x, y))
                        {
                            StripItemSpawnSpots(spawned);
                        }
                    }
                }
                yield return null;
            }
            finally
            {
                SetWaitingForSubCoroutine(generator, false);
            }
        }

        /// <summary>
        /// Writes the generator's private wait flag when its ref resolved; otherwise it does
        /// nothing.
        /// </summary>
        private static void SetWaitingForSubCoroutine(LevelGenerator generator, bool value)
        {
            if (generator != null && WaitingForSubCoroutineRef != null)
            {
                WaitingForSubCoroutineRef(generator) = value;
            }
        }

        /// <summary>
        /// This getter and the four below return null or false when the generator or the matching
        /// ref is missing.
        /// </summary>
        private static PrefabRef GetDebugStartRoom(LevelGenerator generator)
        {
            if (generator == null || DebugStartRoomRef == null)
            {
                return null;
            }
            return DebugStartRoomRef(generator);
        }

        private static PrefabRef GetDebugModule(LevelGenerator generator)
        {
            if (generator == null || DebugModuleRef == null)
            {
                return null;
            }
            return DebugModuleRef(generator);
        }

        private static bool GetDebugNormal(LevelGenerator generator)
        {
            if (generator == null || DebugNormalRef == null)
            {
                return false;
            }
            return DebugNormalRef(generator);
        }

        private static bool GetDebugPassage(LevelGenerator generator)
        {
            if (generator == null || DebugPassageRef == null)
            {
                return false;
            }
            return DebugPassageRef(generator);
        }

        private static bool GetDebugDeadEnd(LevelGenerator generator)
        {
            if (generator == null || DebugDeadEndRef == null)
            {
                return false;
            }
            return DebugDeadEndRef(generator);
        }

        private static void OptimizePlannedEntries(
            LevelGenerator.Tile[,] levelGrid,
            RoomEntry[,] plannedEntries,
            Module.Type[,] plannedTypes,
            MergedPools pools,
            int width,
            int height)
        {
            // At most two passes, and a pass with no swap ends the loop early. Example: a cell
            // from level A with neighbours from A and B avoids {A, B}, so only a candidate from
            // another level such as C can replace it.
            const int conflictImprovePasses = 2;

            for (int pass = 0; pass < conflictImprovePasses; pass++)
            {
                bool changed = false;
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        LevelGenerator.Tile tile = levelGrid[x, y];
                        if (tile == null || !tile.active)
                        {
                            continue;
                        }

                        RoomEntry currentEntry = plannedEntries[x, y];
                        if (currentEntry == null)
                        {
                            continue;
                        }

                        HashSet<Level> avoidSources = CollectAdjacentSourceLevels(plannedEntries, width, height, x, y);
                        if (avoidSources.Count <= 0)
                        {
                            continue;
                        }

                        // Cells whose level differs from every neighbour's are left alone. Entries
                        // with no source level still go on to the pick.
                        if (currentEntry.SourceLevel != null && !avoidSources.Contains(currentEntry.SourceLevel))
                        {
                            continue;
                        }

                        // Uses the session pools for the cell's planned type, never a zone pool.
                        CategoryPool pool = GetPoolForType(pools, plannedTypes[x, y]);
                        RoomEntry candidate = pool != null
                            ? pool.ChoosePreferDifferentSource(avoidSources, null, currentEntry)
                            : null;

                        if (candidate == null || !IsValidPrefabRef(candidate.PrefabRef) || candidate == currentEntry)
                        {
                            continue;
                        }

                        // A replacement from the same level would not resolve the clash, so it is
                        // skipped.
                        if (currentEntry.SourceLevel == candidate.SourceLevel)
                        {
                            continue;
                        }

                        plannedEntries[x, y] = candidate;
                        changed = true;
                    }
                }

                if (!changed)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Collects the source levels of the four orthogonal neighbours that already have a planned
        /// entry.
        /// </summary>
        private static HashSet<Level> CollectAdjacentSourceLevels(RoomEntry[,] plannedEntries, int width, int height, int x, int y)
        {
            HashSet<Level> result = new HashSet<Level>();

            AddPlannedNeighborSourceLevel(plannedEntries, width, height, x, y - 1, result);
            AddPlannedNeighborSourceLevel(plannedEntries, width, height, x - 1, y, result);
            AddPlannedNeighborSourceLevel(plannedEntries, width, height, x + 1, y, result);
            AddPlannedNeighborSourceLevel(plannedEntries, width, height, x, y + 1, result);

            return result;
        }

        private static void AddPlannedNeighborSourceLevel(RoomEntry[,] plannedEntries, int width, int height, int x, int y, HashSet<Level> result)
        {
            if (plannedEntries == null || result == null)
            {
                return;
            }

            if (x < 0 || x >= width || y < 0 || y >= height)
            {
                return;
            }

            RoomEntry entry = plannedEntries[x, y];
            if (entry == null || entry.SourceLevel == null)
            {
                return;
            }

            result.Add(entry.SourceLevel);
        }

        /// <summary>
        /// Normal, and any type without its own case, maps to NormalRooms.
        /// </summary>
        private static CategoryPool GetPoolForType(MergedPools pools, Module.Type targetType)
        {
            if (pools == null)
            {
                return null;
            }

            switch (targetType)
            {
                case Module.Type.Passage:
                    return pools.PassageRooms;
                case Module.Type.DeadEnd:
                    return pools.DeadEndRooms;
                case Module.Type.Extraction:
                    return pools.ExtractionRooms;
                case Module.Type.Special:
                    return pools.SpecialRooms;
                default:
                    return pools.NormalRooms;
            }
        }

        private static CategoryUsage GetUsageForType(
            Module.Type targetType,
            CategoryUsage normalUsage,
            CategoryUsage passageUsage,
            CategoryUsage deadEndUsage,
            CategoryUsage extractionUsage,
            CategoryUsage specialUsage)
        {
            switch (targetType)
            {
                case Module.Type.Passage:
                    return passageUsage;
                case Module.Type.DeadEnd:
                    return deadEndUsage;
                case Module.Type.Extraction:
                    return extractionUsage;
                case Module.Type.Special:
                    return specialUsage;
                default:
                    return normalUsage;
            }
        }

        /// <summary>
        /// Types set by the tile pass (extraction, dead end, special) win unless a debug type flag
        /// is set. After that, the debug dead-end flag makes the cell a dead end. Otherwise, unless
        /// debug-normal is on, a straight corridor becomes a passage while the passage count is
        /// below Level.PassageMaxAmount, and everything else is normal.
        /// </summary>
        private static Module.Type ResolveTargetModuleType(LevelGenerator generator, LevelGenerator.Tile[,] levelGrid, int x, int y)
        {
            LevelGenerator.Tile tile = levelGrid[x, y];
            if (tile == null)
            {
                return Module.Type.Normal;
            }

            bool debugModeActive = GetDebugNormal(generator) || GetDebugPassage(generator) || GetDebugDeadEnd(generator);

            if (!debugModeActive)
            {
                if (tile.type == Module.Type.Extraction)
                {
                    return Module.Type.Extraction;
                }

                if (tile.type == Module.Type.DeadEnd)
                {
                    return Module.Type.DeadEnd;
                }

                if (tile.type == Module.Type.Special)
                {
                    return Module.Type.Special;
                }
            }

            if (GetDebugDeadEnd(generator))
            {
                return Module.Type.DeadEnd;
            }

            if (!GetDebugNormal(generator))
            {
                if (GetDebugPassage(generator) || PassageAmountRef(generator) < generator.Level.PassageMaxAmount)
                {
                    // The debug passage flag counts as vertical for any cell and bypasses the
                    // passage limit.
                    bool isPassageVertical = GetDebugPassage(generator)
                        || (GridCheckActive(generator, levelGrid, x, y + 1)
                        && (GridCheckActive(generator, levelGrid, x, y - 1) || tile.first)
                        && !GridCheckActive(generator, levelGrid, x + 1, y)
                        && !GridCheckActive(generator, levelGrid, x - 1, y));

                    bool isPassageHorizontal =
                        !tile.first
                        && GridCheckActive(generator, levelGrid, x + 1, y)
                        && GridCheckActive(generator, levelGrid, x - 1, y)
                        && !GridCheckActive(generator, levelGrid, x, y + 1)
                        && !GridCheckActive(generator, levelGrid, x, y - 1);

                    if (isPassageVertical || isPassageHorizontal)
                    {
                        PassageAmountRef(generator)++;
                        return Module.Type.Passage;
                    }
                }
            }

            return Module.Type.Normal;
        }

        private static Vector3 ResolveRotation(
            LevelGenerator generator,
            LevelGenerator.Tile[,] levelGrid,
            int x,
            int y,
            Module.Type targetType)
        {
            // Side rooms face their only doorway: the first active neighbour, checked in the order
            // below, left, above, right, selects 0, 90, 180 or -90 degrees.
            if (targetType == Module.Type.Extraction || targetType == Module.Type.DeadEnd || targetType == Module.Type.Special)
            {
                if (GridCheckActive(generator, levelGrid, x, y - 1))
                {
                    return Vector3.zero;
                }
                else if (GridCheckActive(generator, levelGrid, x - 1, y))
                {
                    return new Vector3(0f, 90f, 0f);
                }
                else if (GridCheckActive(generator, levelGrid, x, y + 1))
                {
                    return new Vector3(0f, 180f, 0f);
                }
                else if (GridCheckActive(generator, levelGrid, x + 1, y))
                {
                    return new Vector3(0f, -90f, 0f);
                }
                return Vector3.zero;
            }

            if (targetType == Module.Type.Passage)
            {
                // Passages get one of their two valid orientations at random, with even odds. A
                // passage whose neighbours no longer form a corridor falls through to the general
                // rotations.
                bool isVertical =
                    GridCheckActive(generator, levelGrid, x, y + 1)
                    && (GridCheckActive(generator, levelGrid, x, y - 1) || levelGrid[x, y].first)
                    && !GridCheckActive(generator, levelGrid, x + 1, y)
                    && !GridCheckActive(generator, levelGrid, x - 1, y);

                bool isHorizontal =
                    !levelGrid[x, y].first
                    && GridCheckActive(generator, levelGrid, x + 1, y)
                    && GridCheckActive(generator, levelGrid, x - 1, y)
                    && !GridCheckActive(generator, levelGrid, x, y + 1)
                    && !GridCheckActive(generator, levelGrid, x, y - 1);

                if (isVertical)
                {
                    if (UnityEngine.Random.Range(0, 100) >= 50)
                    {
                        return Vector3.zero;
                    }
                    return new Vector3(0f, 180f, 0f);
                }

                if (isHorizontal)
                {
                    if (UnityEngine.Random.Range(0, 100) >= 50)
                    {
                        return new Vector3(0f, 90f, 0f);
                    }
                    return new Vector3(0f, -90f, 0f);
                }
            }

            // Normal rooms take a random rotation from the generator's list, or no rotation when
            // the list is empty.
            Vector3[] rotations = ModuleRotationsRef(generator);
            if (rotations != null && rotations.Length > 0)
            {
                return rotations[UnityEngine.Random.Range(0, rotations.Length)];
            }

            return Vector3.zero;
        }

        /// <summary>
        /// When the category pool yields nothing, the session's normal pool is tried instead, so a
        /// special cell in a map without special rooms gets a normal room.
        /// </summary>
        private static RoomEntry ChooseRoomEntry(
            CategoryPool targetPool,
            MergedPools pools,
            Module.Type targetType,
            HashSet<Level> avoidSources,
            CategoryUsage usage)
        {
            RoomEntry chosen = targetPool != null ? targetPool.ChoosePreferDifferentSource(avoidSources, usage, null) : null;
            if (chosen != null)
            {
                return chosen;
            }

            if (pools != null && pools.NormalRooms != null && pools.NormalRooms.UniqueCount > 0)
            {
                return pools.NormalRooms.ChoosePreferDifferentSource(avoidSources, usage, null);
            }

            return null;
        }

        private static GameObject SpawnMergedModule(
            LevelGenerator generator,
            LevelGenerator.Tile[,] levelGrid,
            int x,
            int y,
            Vector3 position,
            Vector3 rotation,
            Module.Type targetType,
            RoomEntry entry)
        {
            // Grid coordinates are written before ModuleConnectionSet, so later readers of GridX
            // and GridY, such as EnsureClosedSideBlocker, find the module's tile.
            GameObject spawned = null;
            if (entry != null && IsValidPrefabRef(entry.PrefabRef))
            {
                // Per-cell debug override (DebugModule) always wins; otherwise the room was
                // already chosen from the cell's own generation session / map.
                PrefabRef debugModule = GetDebugModule(generator);
                PrefabRef chosenPrefab = IsValidPrefabRef(debugModule) ? debugModule : entry.PrefabRef;

                spawned = SpawnRoomObject(chosenPrefab, position, Quaternion.Euler(rotation));
                if (spawned != null)
                {
                    if (generator.LevelParent != null)
                    {
                        spawned.transform.parent = generator.LevelParent.transform;
                    }

                    Module module = spawned.GetComponent<Module>();
                    if (module == null)
                    {
                        if (DebugLog != null && DebugLog.Value && LogSource != null)
                        {
                            LogSource.LogWarning("Spawned merged room has no Module component: " + chosenPrefab.ResourcePath);
                        }
                    }
                    else
                    {
                        GridXRef(module) = x;
                        GridYRef(module) = y;
                        // The tile's type is updated to the type that was actually spawned.
                        levelGrid[x, y].type = targetType;

                        bool isFirst = levelGrid[x, y].first;
                        bool hasTop = GridCheckActive(generator, levelGrid, x, y + 1);
                        // The first cell always reports an open bottom, matching the rule the
                        // passage checks use for it.
                        bool hasBottom = GridCheckActive(generator, levelGrid, x, y - 1) || isFirst;
                        bool hasRight = GridCheckActive(generator, levelGrid, x + 1, y);
                        bool hasLeft = GridCheckActive(generator, levelGrid, x - 1, y);

                        module.ModuleConnectionSet(hasTop, hasBottom, hasRight, hasLeft, isFirst);
                        if (DebugLog != null && DebugLog.Value && LogSource != null)
                        {
                            LogSource.LogInfo("Merged room selected: " + chosenPrefab.ResourcePath
                                + " / SourceLevel=" + SafeLevelName(entry.SourceLevel)
                                + " / Type=" + targetType.ToString()
                                + " / Grid=(" + x + "," + y + ")");
                        }
                    }
                }
            }
            return spawned;
        }

        /// <summary>
        /// With no GameManager, or with gameMode 0, the prefab is instantiated locally. Any other
        /// mode spawns it by resource path as a Photon room object.
        /// </summary>
        private static GameObject SpawnRoomObject(PrefabRef prefabRef, Vector3 position, Quaternion rotation)
        {
            if (!IsValidPrefabRef(prefabRef))
            {
                return null;
            }

            if (GameManager.instance == null || GameManager.instance.gameMode == 0)
            {
                GameObject localPrefab = prefabRef.Prefab;
                if (localPrefab == null)
                {
                    return null;
                }

                return UnityEngine.Object.Instantiate<GameObject>(localPrefab, position, rotation);
            }

            return PhotonNetwork.InstantiateRoomObject(prefabRef.ResourcePath, position, rotation, 0, null);
        }

        /// <summary>
        /// Bounds come from generator.LevelWidth and LevelHeight rather than the array, and null
        /// tiles read as inactive.
        /// </summary>
        private static bool GridCheckActive(LevelGenerator generator, LevelGenerator.Tile[,] levelGrid, int x, int y)
        {
            if (generator == null || levelGrid == null)
            {
                return false;
            }

            if (x < 0 || x >= generator.LevelWidth || y < 0 || y >= generator.LevelHeight)
            {
                return false;
            }

            return levelGrid[x, y]?.active ?? false;
        }
        /// <summary>
        /// Holds one level's start rooms only. StartRoomGenerationOverride uses it when the session
        /// pools have no start rooms.
        /// </summary>
        private static CategoryPool BuildCurrentLevelStartPool(Level level)
        {
            CategoryPool pool = new CategoryPool();
            HashSet<string> excludedPaths = ParseExcludedPaths();

            AddListToCategoryPool(
                pool,
                level,
                level != null ? level.StartRooms : null,
                excludedPaths,
                false);

            return pool;
        }

        // One district's own rooms for a single map (per-zone pools).
        private static MergedPools BuildZonePools(Level level)
        {
            MergedPools pools = new MergedPools();
            HashSet<string> excludedPaths = ParseExcludedPaths();
            if (level == null)
            {
                return pools;
            }
            pools.SourceLevels.Add(level);

            AddListToCategoryPool(pools.StartRooms, level, level.StartRooms, excludedPaths, false);

            // Districts normals: the curated halls this map has; the map's full normal rooms when none match.
            FillCuratedCategoryPool(pools.NormalRooms, level, level.ModulesNormal1, DistrictsNormalRooms);
            FillCuratedCategoryPool(pools.NormalRooms, level, level.ModulesNormal2, DistrictsNormalRooms);
            FillCuratedCategoryPool(pools.NormalRooms, level, level.ModulesNormal3, DistrictsNormalRooms);
            if (pools.NormalRooms.Entries.Count == 0)
            {
                AddListToCategoryPool(pools.NormalRooms, level, level.ModulesNormal1, excludedPaths, false);
                AddListToCategoryPool(pools.NormalRooms, level, level.ModulesNormal2, excludedPaths, false);
                AddListToCategoryPool(pools.NormalRooms, level, level.ModulesNormal3, excludedPaths, false);
                if (DebugLog != null && DebugLog.Value && LogSource != null)
                {
                    LogSource.LogInfo("[PrivoNex] Maps: districts zone " + SafeLevelName(level)
                        + " matched no curated hall; using the map's full normal rooms.");
                }
            }

            // Passage, dead-end, extraction and special rooms come from the map's own lists,
            // without curation.
            AddListToCategoryPool(pools.PassageRooms, level, level.ModulesPassage1, excludedPaths, false);
            AddListToCategoryPool(pools.PassageRooms, level, level.ModulesPassage2, excludedPaths, false);
            AddListToCategoryPool(pools.PassageRooms, level, level.ModulesPassage3, excludedPaths, false);

            AddListToCategoryPool(pools.DeadEndRooms, level, level.ModulesDeadEnd1, excludedPaths, false);
            AddListToCategoryPool(pools.DeadEndRooms, level, level.ModulesDeadEnd2, excludedPaths, false);
            AddListToCategoryPool(pools.DeadEndRooms, level, level.ModulesDeadEnd3, excludedPaths, false);

            AddListToCategoryPool(pools.ExtractionRooms, level, level.ModulesExtraction1, excludedPaths, false);
            AddListToCategoryPool(pools.ExtractionRooms, level, level.ModulesExtraction2, excludedPaths, false);
            AddListToCategoryPool(pools.ExtractionRooms, level, level.ModulesExtraction3, excludedPaths, false);

            AddListToCategoryPool(pools.SpecialRooms, level, level.ModulesSpecial, excludedPaths, false);
            return pools;
        }

        private static HashSet<string> ParseExcludedPaths()
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            return result;
        }

        /// <summary>
        /// Null-safe level name for log lines.
        /// </summary>
        private static string SafeLevelName(Level level)
        {
            if (level == null)
            {
                return "null";
            }
            return level.name;
        }

        private static void RemoveOuterDoorObjectsFromModule(Module module)
        {
            // Runs for every module after its connection RPC, on each machine where merged visuals
            // apply. Blockers are ensured on closed sides, door-like objects under each closed
            // side's NotConnectedParent are destroyed, and the blockers are ensured again.
            // HasNearbyBlocker keeps these repeated calls from stacking duplicates.
            if (RemoveOuterDoorObjects == null || !RemoveOuterDoorObjects.Value)
            {
                return;
            }

            if (module == null || !ShouldApplyClientVisuals(RunManager.instance != null ? RunManager.instance.levelCurrent : null))
            {
                return;
            }

            EnsureClosedSideBlockers(module);

            ModulePropSwitch[] propSwitches = module.GetComponentsInChildren<ModulePropSwitch>(true);
            if (propSwitches == null || propSwitches.Length <= 0)
            {
                EnsureClosedSideBlockers(module);
                return;
            }

            for (int i = 0; i < propSwitches.Length; i++)
            {
                ModulePropSwitch propSwitch = propSwitches[i];
                if (propSwitch == null)
                {
                    continue;
                }

                // Open sides keep their door objects; only sides without a connection are swept.
                if (IsConnectionSideOpen(module, propSwitch.ConnectionSide))
                {
                    continue;
                }

                DestroyOuterDoorObjects(propSwitch.NotConnectedParent, module, propSwitch.ConnectionSide);
            }

            EnsureClosedSideBlockers(module);
        }

        /// <summary>
        /// Checks all four sides. A null connection ref makes that side count as closed.
        /// </summary>
        private static void EnsureClosedSideBlockers(Module module)
        {
            if (module == null)
            {
                return;
            }

            if (!GetModuleConnectingTop(module))
            {
                EnsureClosedSideBlocker(module, ModulePropSwitch.Connection.Top);
            }

            if (!GetModuleConnectingRight(module))
            {
                EnsureClosedSideBlocker(module, ModulePropSwitch.Connection.Right);
            }

            if (!GetModuleConnectingBottom(module))
            {
                EnsureClosedSideBlocker(module, ModulePropSwitch.Connection.Bottom);
            }

            if (!GetModuleConnectingLeft(module))
            {
                EnsureClosedSideBlocker(module, ModulePropSwitch.Connection.Left);
            }
        }

        private static bool IsConnectionSideOpen(Module module, ModulePropSwitch.Connection side)
        {
            if (module == null)
            {
                return false;
            }

            switch (side)
            {
                case ModulePropSwitch.Connection.Top:
                    return GetModuleConnectingTop(module);
                case ModulePropSwitch.Connection.Right:
                    return GetModuleConnectingRight(module);
                case ModulePropSwitch.Connection.Bottom:
                    return GetModuleConnectingBottom(module);
                case ModulePropSwitch.Connection.Left:
                    return GetModuleConnectingLeft(module);
                default:
                    return false;
            }
        }

        private static bool GetModuleConnectingTop(Module module)
        {
            return module != null && ConnectingTopRef != null && ConnectingTopRef(module);
        }

        private static bool GetModuleConnectingRight(Module module)
        {
            return module != null && ConnectingRightRef != null && ConnectingRightRef(module);
        }

        private static bool GetModuleConnectingBottom(Module module)
        {
            return module != null && ConnectingBottomRef != null && ConnectingBottomRef(module);
        }

        private static bool GetModuleConnectingLeft(Module module)
        {
            return module != null && ConnectingLeftRef != null && ConnectingLeftRef(module);
        }

        private static bool GetModuleFirst(Module module)
        {
            return module != null && FirstRef != null && FirstRef(module);
        }

        /// <summary>
        /// Places the level's BlockObject half a module span from the module's position, on the
        /// given side. The first module's bottom stays open. In multiplayer only the master client
        /// spawns, as a room object; other clients spawn nothing.
        /// </summary>
        private static void EnsureClosedSideBlocker(Module module, ModulePropSwitch.Connection side)
        {
            if (module == null)
            {
                return;
            }

            LevelGenerator generator = LevelGenerator.Instance;
            if (generator == null)
            {
                return;
            }

            Level level = generator.Level != null ? generator.Level : (RunManager.instance != null ? RunManager.instance.levelCurrent : null);
            if (level == null || !IsValidPrefabRef(level.BlockObject))
            {
                return;
            }

            LevelGenerator.Tile[,] levelGrid = LevelGridRef(generator);
            if (levelGrid == null)
            {
                return;
            }

            // Modules whose stored grid position is out of range, or has no tile, get no blocker.
            int gridX = GridXRef(module);
            int gridY = GridYRef(module);
            if (gridX < 0 || gridX >= generator.LevelWidth || gridY < 0 || gridY >= generator.LevelHeight || levelGrid[gridX, gridY] == null)
            {
                return;
            }

            int tileSize = LevelGenerator.ModuleWidth * LevelGenerator.TileSize;
            Vector3 blockerPosition = module.transform.position;
            Vector3 blockerRotation = Vector3.zero;

            switch (side)
            {
                case ModulePropSwitch.Connection.Top:
                    blockerPosition += new Vector3(0f, 0f, tileSize / 2f);
                    blockerRotation = new Vector3(0f, 180f, 0f);
                    break;
                case ModulePropSwitch.Connection.Right:
                    blockerPosition += new Vector3(tileSize / 2f, 0f, 0f);
                    blockerRotation = new Vector3(0f, -90f, 0f);
                    break;
                case ModulePropSwitch.Connection.Bottom:
                    if (GetModuleFirst(module))
                    {
                        return;
                    }
                    blockerPosition += new Vector3(0f, 0f, -tileSize / 2f);
                    blockerRotation = Vector3.zero;
                    break;
                case ModulePropSwitch.Connection.Left:
                    blockerPosition += new Vector3(-tileSize / 2f, 0f, 0f);
                    blockerRotation = new Vector3(0f, 90f, 0f);
                    break;
                default:
                    return;
            }

            // A matching blocker already within 0.2 units prevents a second one.
            if (HasNearbyBlocker(generator, blockerPosition, level.BlockObject.PrefabName))
            {
                return;
            }

            GameObject blocker = null;
            if (GameManager.instance == null || GameManager.instance.gameMode == 0)
            {
                GameObject localBlockPrefab = level.BlockObject.Prefab;
                if (localBlockPrefab != null)
                {
                    blocker = UnityEngine.Object.Instantiate<GameObject>(localBlockPrefab, blockerPosition, Quaternion.Euler(blockerRotation));
                }
            }
            else if (PhotonNetwork.IsMasterClient)
            {
                blocker = PhotonNetwork.InstantiateRoomObject(level.BlockObject.ResourcePath, blockerPosition, Quaternion.Euler(blockerRotation), 0, null);
            }

            if (blocker != null && generator.LevelParent != null)
            {
                blocker.transform.parent = generator.LevelParent.transform;
            }
        }

        /// <summary>
        /// Looks only at direct children of LevelParent within 0.2 units, skips connect objects and
        /// compares normalized names case-insensitively. An empty block name never matches.
        /// </summary>
        private static bool HasNearbyBlocker(LevelGenerator generator, Vector3 position, string blockObjectName)
        {
            if (generator == null || generator.LevelParent == null)
            {
                return false;
            }

            string normalizedBlockName = NormalizePrefabName(blockObjectName);
            Transform levelParent = generator.LevelParent.transform;
            for (int i = 0; i < levelParent.childCount; i++)
            {
                Transform child = levelParent.GetChild(i);
                if (child == null || Vector3.Distance(child.position, position) > 0.2f)
                {
                    continue;
                }

                if (child.GetComponent<ModuleConnectObject>() != null)
                {
                    continue;
                }

                string normalizedChildName = NormalizePrefabName(child.name ?? string.Empty);
                if (!string.IsNullOrEmpty(normalizedBlockName)
                    && string.Equals(normalizedChildName, normalizedBlockName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Trims the name and cuts it at "(Clone)", so "Block (Clone)" becomes "Block".
        /// </summary>
        private static string NormalizePrefabName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
            {
                return string.Empty;
            }

            string trimmed = objectName.Trim();
            int cloneIndex = trimmed.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
            if (cloneIndex >= 0)
            {
                trimmed = trimmed.Substring(0, cloneIndex).TrimEnd();
            }

            return trimmed;
        }

        /// <summary>
        /// Runs on any machine where merged visuals apply, right after each connect object spawns,
        /// and cleans only the connect object found at the spawn position.
        /// </summary>
        private static void SanitizeSpawnedConnectObject(LevelGenerator generator, Vector3 position)
        {
            if (generator == null || generator.LevelParent == null)
            {
                return;
            }

            ModuleConnectObject connectObject = FindNearestConnectObject(generator.LevelParent.transform, position);
            if (connectObject == null)
            {
                return;
            }

            RemoveDoorObjectsFromConnectObject(connectObject.gameObject);
        }

        /// <summary>
        /// Returns the nearest connect object within 0.2 units (squared distance 0.04), or null
        /// when none is that close.
        /// </summary>
        private static ModuleConnectObject FindNearestConnectObject(Transform root, Vector3 position)
        {
            if (root == null)
            {
                return null;
            }

            ModuleConnectObject[] connectObjects = root.GetComponentsInChildren<ModuleConnectObject>(true);
            if (connectObjects == null || connectObjects.Length <= 0)
            {
                return null;
            }

            ModuleConnectObject nearest = null;
            float nearestSqrDistance = float.MaxValue;
            for (int i = 0; i < connectObjects.Length; i++)
            {
                ModuleConnectObject connectObject = connectObjects[i];
                if (connectObject == null)
                {
                    continue;
                }

                float sqrDistance = (connectObject.transform.position - position).sqrMagnitude;
                if (sqrDistance > 0.04f)
                {
                    continue;
                }

                if (sqrDistance < nearestSqrDistance)
                {
                    nearestSqrDistance = sqrDistance;
                    nearest = connectObject;
                }
            }

            return nearest;
        }

        /// <summary>
        /// For each door-like descendant, destroys the highest door-marked ancestor below the root.
        /// Instance IDs make sure each target is destroyed only once, and the root itself is never
        /// destroyed.
        /// </summary>
        private static void RemoveDoorObjectsFromConnectObject(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            HashSet<int> removedTargets = new HashSet<int>();
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform candidateTransform = transforms[i];
                if (candidateTransform == null)
                {
                    continue;
                }

                GameObject candidate = candidateTransform.gameObject;
                if (candidate == null || candidate == root || !IsLikelyDoorObject(candidate))
                {
                    continue;
                }

                GameObject target = GetConnectDoorDestroyTarget(candidate, root.transform);
                if (target == null || target == root)
                {
                    continue;
                }

                int targetId = target.GetInstanceID();
                if (removedTargets.Contains(targetId))
                {
                    continue;
                }

                removedTargets.Add(targetId);
                GameObject.Destroy(target);
            }
        }

        /// <summary>
        /// Climbs while the parent carries a direct door marker, stopping at the boundary or at a
        /// parent that holds a ModuleConnectObject.
        /// </summary>
        private static GameObject GetConnectDoorDestroyTarget(GameObject candidate, Transform boundary)
        {
            if (candidate == null)
            {
                return null;
            }

            Transform current = candidate.transform;
            while (current.parent != null && current.parent != boundary)
            {
                GameObject parent = current.parent.gameObject;
                if (parent == null)
                {
                    break;
                }

                // Stop before destroying shared connect-object helpers.
                if (parent.GetComponent<ModuleConnectObject>() != null)
                {
                    break;
                }

                if (!HasDirectDoorMarker(parent))
                {
                    break;
                }

                current = current.parent;
            }

            return current != null ? current.gameObject : candidate;
        }
        /// <summary>
        /// Applies the same sweep as for connect objects to a closed side's NotConnectedParent.
        /// </summary>
        private static void DestroyOuterDoorObjects(GameObject root, Module module, ModulePropSwitch.Connection side)
        {
            if (root == null)
            {
                return;
            }

            HashSet<int> destroyedTargets = new HashSet<int>();
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform candidateTransform = transforms[i];
                if (candidateTransform == null)
                {
                    continue;
                }

                GameObject candidate = candidateTransform.gameObject;
                if (candidate == null || !IsLikelyDoorObject(candidate))
                {
                    continue;
                }

                GameObject target = GetDoorDestroyTarget(candidate, root.transform);
                if (target == null)
                {
                    continue;
                }

                int targetId = target.GetInstanceID();
                if (destroyedTargets.Contains(targetId))
                {
                    continue;
                }

                destroyedTargets.Add(targetId);
                GameObject.Destroy(target);
            }
        }

        /// <summary>
        /// Same climb as GetConnectDoorDestroyTarget, but without the ModuleConnectObject stop.
        /// </summary>
        private static GameObject GetDoorDestroyTarget(GameObject candidate, Transform boundary)
        {
            if (candidate == null)
            {
                return null;
            }

            Transform current = candidate.transform;
            while (current.parent != null && current.parent != boundary)
            {
                GameObject parent = current.parent.gameObject;
                if (parent == null)
                {
                    break;
                }

                if (!HasDirectDoorMarker(parent))
                {
                    break;
                }

                current = current.parent;
            }

            return current != null ? current.gameObject : candidate;
        }

        /// <summary>
        /// Looser than IsLikelyDoorObject: any grab, hinge, map-door, impact or joint component, or
        /// a keyword in the name, marks a parent as part of the door.
        /// </summary>
        private static bool HasDirectDoorMarker(GameObject gameObject)
        {
            if (gameObject == null)
            {
                return false;
            }

            if (gameObject.GetComponent<PhysGrabHinge>() != null
                || gameObject.GetComponent<DirtFinderMapDoor>() != null
                || gameObject.GetComponent<DirtFinderMapDoorTarget>() != null)
            {
                return true;
            }

            if (gameObject.GetComponent<PhysGrabObject>() != null
                || gameObject.GetComponent<PhysGrabObjectImpactDetector>() != null)
            {
                return true;
            }

            if (gameObject.GetComponent<HingeJoint>() != null
                || gameObject.GetComponent<ConfigurableJoint>() != null
                || gameObject.GetComponent<CharacterJoint>() != null
                || gameObject.GetComponent<SpringJoint>() != null)
            {
                return true;
            }

            string lowerName = (gameObject.name ?? string.Empty).ToLowerInvariant();
            string[] outerDoorKeywords = GetOuterDoorKeywords();
            for (int i = 0; i < outerDoorKeywords.Length; i++)
            {
                string keyword = outerDoorKeywords[i];
                if (!string.IsNullOrEmpty(keyword) && lowerName.Contains(keyword))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A keyword alone is not enough; it needs a Rigidbody, a Collider or a PhysGrabObject
        /// alongside it. A PhysGrabObject without a keyword does not count either, but any joint
        /// does. An object named "Gate" with no collider, rigidbody, grab object or joint is kept.
        /// </summary>
        private static bool IsLikelyDoorObject(GameObject gameObject)
        {
            if (gameObject == null)
            {
                return false;
            }

            if (gameObject.GetComponent<PhysGrabHinge>() != null
                || gameObject.GetComponent<DirtFinderMapDoor>() != null
                || gameObject.GetComponent<DirtFinderMapDoorTarget>() != null
                || gameObject.GetComponent<PhysGrabObjectImpactDetector>() != null)
            {
                return true;
            }

            string lowerName = (gameObject.name ?? string.Empty).ToLowerInvariant();
            string[] outerDoorKeywords = GetOuterDoorKeywords();
            bool hasDoorKeyword = false;
            for (int i = 0; i < outerDoorKeywords.Length; i++)
            {
                string keyword = outerDoorKeywords[i];
                if (!string.IsNullOrEmpty(keyword) && lowerName.Contains(keyword))
                {
                    hasDoorKeyword = true;
                    break;
                }
            }

            bool hasJoint = gameObject.GetComponent<HingeJoint>() != null
                || gameObject.GetComponent<ConfigurableJoint>() != null
                || gameObject.GetComponent<CharacterJoint>() != null
                || gameObject.GetComponent<SpringJoint>() != null;

            bool hasRigidbody = gameObject.GetComponent<Rigidbody>() != null;
            bool hasCollider = gameObject.GetComponent<Collider>() != null;
            bool hasPhysGrabObject = gameObject.GetComponent<PhysGrabObject>() != null;

            if (hasJoint)
            {
                return true;
            }

            if (hasPhysGrabObject && hasDoorKeyword)
            {
                return true;
            }

            if (hasDoorKeyword && hasRigidbody)
            {
                return true;
            }

            if (hasDoorKeyword && hasCollider)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// The current constant yields "door", "gate" and "hatch". Semicolons and line or tab
        /// characters also act as separators.
        /// </summary>
        private static string[] GetOuterDoorKeywords()
        {
            string raw = OuterDoorNameKeywordsValue;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new string[0];
            }

            string[] parts = raw.Split(new char[] { ',', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = parts[i].Trim().ToLowerInvariant();
            }

            return parts;
        }

        // ---- LoadingUI image names -----------------------------------------

        private static string GetLevelLoadingTextureName(Level level, int slot)
        {
            // Reads slots 1 to 3 by reflection. The value may be a Sprite, whose name is used, or
            // any object with a public string ResourcePath, whose last path segment is used;
            // "UI/Level Arctic 01.png" becomes "level arctic 01". Failures return null and are
            // logged only when debug logging is on.
            if (level == null)
            {
                return null;
            }

            FieldInfo field = null;
            switch (slot)
            {
                case 1:
                    field = LevelLoadingGraphic01Field;
                    break;
                case 2:
                    field = LevelLoadingGraphic02Field;
                    break;
                case 3:
                    field = LevelLoadingGraphic03Field;
                    break;
            }

            if (field == null)
            {
                return null;
            }

            try
            {
                object value = field.GetValue(level);
                if (value == null)
                {
                    return null;
                }

                Sprite sprite = value as Sprite;
                if (sprite != null)
                {
                    return NormalizeTextureName(sprite.name);
                }

                PropertyInfo resourcePathProperty = value.GetType().GetProperty("ResourcePath", BindingFlags.Public | BindingFlags.Instance);
                if (resourcePathProperty != null)
                {
                    string resourcePath = resourcePathProperty.GetValue(value) as string;
                    if (string.IsNullOrEmpty(resourcePath))
                    {
                        return null;
                    }

                    int slash = resourcePath.LastIndexOf('/');
                    return NormalizeTextureName(slash >= 0 ? resourcePath.Substring(slash + 1) : resourcePath);
                }
            }
            catch (Exception ex)
            {
                if (LogSource != null && DebugLog != null && DebugLog.Value)
                {
                    LogSource.LogWarning("GetLevelLoadingTextureName failed slot=" + slot + "\n" + ex);
                }
            }

            return null;
        }

        // True for any of the target image names.
        internal static bool IsTargetLoadingTextureName(string textureName)
        {
            // Both sides are normalized, so letter case and a .png suffix do not matter.
            if (string.IsNullOrWhiteSpace(textureName))
            {
                return false;
            }

            string normalized = NormalizeTextureName(textureName);
            for (int i = 0; i < TargetLoadingTextureNames.Length; i++)
            {
                if (string.Equals(NormalizeTextureName(TargetLoadingTextureNames[i]), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        internal static string NormalizeTextureName(string textureName)
        {
            if (string.IsNullOrWhiteSpace(textureName))
            {
                return string.Empty;
            }

            string normalized = textureName.Trim();
            if (normalized.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(0, normalized.Length - 4);
            }

            return normalized.ToLowerInvariant();
        }

        [HarmonyPatch(typeof(RunManager), "SetRunLevel")]
        private static class Patch_RunManager_SetRunLevel
        {
            // Pick the round mode then the destination level.
            // Vanilla -> a random vanilla level other than the previous one (no custom generation).
            // Any other mode -> the museum level as the base of the merged map.
            private static bool Prefix(RunManager __instance)
            {
                try
                {
                    if (__instance == null || __instance.levels == null || __instance.levels.Count == 0)
                    {
                        return true; // let vanilla handle empty/odd lists
                    }

                    // The mode is rolled once for the whole round and stored against the chosen
                    // level before vanilla SetRunLevel is skipped. When no museum base exists, the
                    // rolled mode is dropped and vanilla picks the level.
                    SVMapMode roundMode = PickModeForRound();

                    if (roundMode == SVMapMode.Vanilla)
                    {
                        Level vanillaPick = null;
                        List<Level> candidates = new List<Level>();
                        for (int i = 0; i < __instance.levels.Count; i++)
                        {
                            Level lv = __instance.levels[i];
                            // Leaving out previousRunLevel avoids repeating the last map. When no
                            // other non-null level exists, the previous one is reused.
                            if (lv != null && lv != __instance.previousRunLevel)
                            {
                                candidates.Add(lv);
                            }
                        }
                        if (candidates.Count > 0)
                        {
                            vanillaPick = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                        }
                        else
                        {
                            vanillaPick = __instance.previousRunLevel;
                        }
                        // The chosen level is marked Vanilla, so the generation patches leave it
                        // alone this round.
                        __instance.levelCurrent = vanillaPick;
                        ModesByLevel[__instance.levelCurrent] = SVMapMode.Vanilla;
                        if (DebugLog != null && DebugLog.Value && LogSource != null)
                        {
                            LogSource.LogInfo("[PrivoNex] Maps: round = default vanilla (vanilla level " + SafeLevelName(vanillaPick) + ").");
                        }
                        return false;
                    }

                    // All merged maps are hosted on the vanilla museum base.
                    Level museumBase = FindMuseumBaseLevel();
                    if (museumBase == null)
                    {
                        return true;
                    }

                    __instance.levelCurrent = museumBase;
                    // Every merged round overwrites the museum base's entry, so its mode always
                    // reflects the latest roll.
                    ModesByLevel[museumBase] = roundMode;
                    if (DebugLog != null && DebugLog.Value && LogSource != null)
                    {
                        LogSource.LogInfo("[PrivoNex] Maps: round = " + ModeToString(roundMode)
                            + " (museum base " + SafeLevelName(museumBase) + ").");
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    if (LogSource != null)
                    {
                        LogSource.LogError("SetRunLevel round decision failed\n" + ex);
                    }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(LevelGenerator), "StartRoomGeneration")]
        private static class Patch_LevelGenerator_StartRoomGeneration
        {
            private static bool Prefix(LevelGenerator __instance, ref IEnumerator __result)
            {
                try
                {
                    // The room property is published here on each start-room pass, true or false,
                    // so clients see the state of the current generation.
                    bool customMapActive = __instance != null && Plugin.ShouldApply(__instance.Level);
                    Plugin.SetRoomMergedMapActiveProperty(customMapActive);
                    if (!customMapActive)
                    {
                        return true;
                    }
                    __result = Plugin.StartRoomGenerationOverride(__instance);
                    return false;
                }
                catch (Exception ex)
                {
                    if (LogSource != null)
                    {
                        LogSource.LogError("StartRoomGeneration Prefix failed\n" + ex);
                    }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(LevelGenerator), "ModuleGeneration")]
        private static class Patch_LevelGenerator_ModuleGeneration
        {
            private static bool Prefix(LevelGenerator __instance, ref IEnumerator __result)
            {
                try
                {
                    if (__instance == null || !Plugin.ShouldApply(__instance.Level))
                    {
                        return true;
                    }
                    __result = Plugin.ModuleGenerationOverride(__instance);
                    return false;
                }
                catch (Exception ex)
                {
                    if (LogSource != null)
                    {
                        LogSource.LogError("ModuleGeneration Prefix failed\n" + ex);
                    }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(LevelGenerator), "TileGeneration")]
        private static class Patch_LevelGenerator_TileGeneration
        {
            private static bool Prefix(LevelGenerator __instance, ref IEnumerator __result)
            {
                try
                {
                    if (__instance == null || !Plugin.ShouldApply(__instance.Level))
                    {
                        return true; // not a merged round, vanilla tile pass
                    }

                    // Districts and Long Run always replace the vanilla layout, because their
                    // zones and straight path exist only in the override.
                    SVMapMode mode = Plugin.GetModeForLevel(__instance.Level);
                    if (mode != SVMapMode.Districts && mode != SVMapMode.LongRun)
                    {
                        // Other modes keep the vanilla layout while five or fewer levels are completed.
                        if (RunManager.instance == null || RunManager.instance.levelsCompleted <= 5)
                        {
                            return true;
                        }
                        __result = Plugin.TileGenerationOverride(__instance);
                        return false;
                    }

                    __result = Plugin.TileGenerationOverride(__instance);
                    return false;
                }
                catch (Exception ex)
                {
                    if (LogSource != null)
                    {
                        LogSource.LogError("TileGeneration Prefix failed\n" + ex);
                    }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(ValuableDirector), "SetupHost")]
        private static class Patch_ValuableDirector_SetupHost
        {
            /// <summary>
            /// Presets are swapped or restored first, then the caps are scaled to the generator's
            /// module count.
            /// </summary>
            private static void Prefix()
            {
                try
                {
                    PrepareMergedValuablePresets(LevelGenerator.Instance != null ? LevelGenerator.Instance.Level : null);
                    ScaleValuableSpawnLimits();
                }
                catch (Exception ex)
                {
                    if (LogSource != null)
                    {
                        LogSource.LogError("PrepareMergedValuablePresets failed\n" + ex);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(RunManager), "UpdateSteamRichPresence")]
        private static class Patch_RunManager_UpdateSteamRichPresence
        {
            /// <summary>
            /// Re-syncs the room property with the current level's mode after each rich-presence
            /// update.
            /// </summary>
            private static void Postfix(RunManager __instance)
            {
                Plugin.UpdateRoomMergedMapActiveProperty();
            }
        }
        [HarmonyPatch(typeof(LevelGenerator), "SpawnConnectObject")]
        private static class Patch_LevelGenerator_SpawnConnectObject
        {
            /// <summary>
            /// Only position is used, to find the freshly spawned connect object.
            /// </summary>
            private static void Postfix(LevelGenerator __instance, Vector3 position, Vector3 rotation)
            {
                try
                {
                    if (Plugin.ShouldSanitizeMergedConnectObjects(__instance))
                    {
                        Plugin.SanitizeSpawnedConnectObject(__instance, position);
                    }
                }
                catch (Exception ex)
                {
                    if (LogSource != null)
                    {
                        LogSource.LogError("SpawnConnectObject sanitize failed\n" + ex);
                    }
                }
            }
        }

        // Announces the level number and map mode on the truck screen after a level scene loads.
        private static class MapAnnounce
        {
            /// <summary>
            /// Limits in seconds: how long to wait for the truck screen, how long to pause once it
            /// exists, and how long to wait for its current typing to finish.
            /// </summary>
            private const float ScreenWaitMax = 15f;
            private const float SettleSeconds = 1f;
            private const float TypingWaitMax = 5f;

            internal static void Install()
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            }

            /// <summary>
            /// Only single scene loads start the announcement; additive loads are ignored.
            /// </summary>
            private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
            {
                if (mode != UnityEngine.SceneManagement.LoadSceneMode.Single)
                {
                    return;
                }
                if (Plugin.Instance == null)
                {
                    return;
                }
                // The coroutine runs on the plugin's DontDestroyOnLoad object, so it keeps running
                // after this load callback returns.
                Plugin.Instance.StartCoroutine(Post());
            }

            private static IEnumerator Post()
            {
                // Arenas and shops skip the main rotation; announce only in the main dungeon.
                RunManager manager = null;
                try { manager = RunManager.instance; } catch (Exception) { }
                // Only the generation authority announces.
                if (manager == null || !Plugin.IsGenerationAuthority())
                {
                    yield break;
                }
                Level level = manager.levelCurrent;
                if (level == null || !SemiFunc.RunIsLevel(level))
                {
                    yield break;
                }

                // Wait for the truck screen prefab this scene.
                float waited = 0f;
                // Time.deltaTime is summed frame by frame, so the limit counts game-time seconds.
                while (TruckScreenText.instance == null && waited < ScreenWaitMax)
                {
                    waited += Time.deltaTime;
                    yield return null;
                }
                if (TruckScreenText.instance == null)
                {
                    yield break;
                }

                yield return new WaitForSeconds(SettleSeconds);
                waited = 0f;
                // Stops waiting early once TaxmanQuietStart.SuppressActive() reports true.
                while (TruckScreenText.instance != null && TruckScreenText.instance.isTyping && !TaxmanQuietStart.SuppressActive() && waited < TypingWaitMax)
                {
                    waited += Time.deltaTime;
                    yield return null;
                }

                // Named mode, big and green.
                string modeName = Plugin.ModeToString(Plugin.GetModeForLevel(level));
                // "all random" becomes "All random". levelsCompleted counts from zero, so the
                // first level is announced as 1.
                string titleCase = char.ToUpper(modeName[0]) + modeName.Substring(1);
                int levelNumber = manager.levelsCompleted + 1;
                Say("<b>==========  LEVEL " + levelNumber + "  ==========</b>\n<color=#00FF00>» " + titleCase + "</color>");
                if (Plugin.DebugLog != null && Plugin.DebugLog.Value && Plugin.LogSource != null)
                {
                    Plugin.LogSource.LogInfo("[PrivoNex] Maps: announced level " + levelNumber + ": " + titleCase);
                }
            }

            /// <summary>
            /// Sends one custom page to the truck screen and logs its first line; any exception is
            /// caught here.
            /// </summary>
            private static void Say(string text)
            {
                try
                {
                    TruckScreenText screen = TruckScreenText.instance;
                    if (screen != null)
                    {
                        screen.MessageSendCustom(string.Empty, text, 0);
                        Plugin.LogSource.LogInfo("[PrivoNex] Maps: truck screen page sent (" + text.Split('\n')[0] + ")");
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        [HarmonyPatch(typeof(Module), "ModuleConnectionSetRPC")]
        private static class Patch_Module_ModuleConnectionSetRPC
        {
            /// <summary>
            /// Every module's connection RPC triggers outer-door removal through this postfix.
            /// </summary>
            private static void Postfix(Module __instance)
            {
                try
                {
                    Plugin.RemoveOuterDoorObjectsFromModule(__instance);
                }
                catch (Exception ex)
                {
                    if (LogSource != null)
                    {
                        LogSource.LogError("RemoveOuterDoorObjects failed\n" + ex);
                    }
                }
            }
        }

        /// <summary>
        /// Set once the dump has run, so it happens at most once per process. It runs only when
        /// DebugLog is on during a RunManager Awake.
        /// </summary>
        private static bool poolDumpDone;

        [HarmonyPatch(typeof(RunManager), "Awake")]
        private static class Patch_RunManager_Awake
        {
            private static void Postfix(RunManager __instance)
            {
                try
                {
                    if (__instance == null || poolDumpDone)
                    {
                        return;
                    }
                    if (DebugLog == null || !DebugLog.Value || LogSource == null)
                    {
                        return;
                    }

                    poolDumpDone = true;

                    // Dumps the rotation, shop and arena levels, then the Photon prefab pool keys.
                    DumpLevelPools("RUN-ROTATION", __instance.levels);
                    DumpLevelPools("SHOP", __instance.levelShop);
                    DumpLevelPools("ARENA", __instance.levelArena);
                    DumpPhotonPrefabPool();

                    LogSource.LogInfo("[MivaLia][Dump] module pool dump complete.");
                }
                catch (Exception ex)
                {
                    if (LogSource != null)
                    {
                        LogSource.LogError("Module pool dump failed\n" + ex);
                    }
                }
            }
        }
    }
}
