/*
 * Tests the mod's map-building rules by reaching its internal types and methods through
 * reflection, because the tests only know them by name. The rules covered are how a room pool
 * rotates and avoids neighbouring maps, which levels may be merged into a dungeon, how room names
 * and keywords match, and how module budgets grow with levels completed. Most tests call NewWorld
 * first so that the Level lookups and world.Run refer to a fresh run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Xunit;

namespace Tests
{
    // The rules the map jobs rest on: room rotation, the level whitelist, name matching, budgets.
    public class RuleTests : Host
    {
        /// <summary>
        /// Builds the mod's room pool with its non-public constructor, then adds each entry in the
        /// order given through the pool's Add method.
        /// </summary>
        private static object Pool(params object[] entries)
        {
            object pool = Activator.CreateInstance(ModType("CategoryPool"), true);
            foreach (object entry in entries)
            {
                pool.GetType().GetMethod("Add").Invoke(pool, new[] { entry });
            }
            return pool;
        }

        /// <summary>
        /// Wraps a resource path and the level it came from in the mod's room entry. Pools and
        /// choices compare entries as objects, so two entries with equal paths are still different
        /// objects.
        /// </summary>
        private static object Entry(string path, Level source)
        {
            PrefabRef prefabRef = new PrefabRef();
            prefabRef.ResourcePath = path;
            return Activator.CreateInstance(ModType("RoomEntry"), prefabRef, source);
        }

        /// <summary>
        /// Reflection hands back whatever the chooser returns: the chosen entry, or possibly the
        /// current entry passed in.
        /// </summary>
        private static object Choose(object pool, HashSet<Level> avoid, object usage, object current)
        {
            return pool.GetType().GetMethod("ChoosePreferDifferentSource").Invoke(pool, new[] { avoid, usage, current });
        }

        private static Level SourceOf(object entry)
        {
            return (Level)Get(entry, "SourceLevel");
        }

        [Fact]
        public void ChoosingRotatesRoomsAndAvoidsNeighbourMapsWherePossible()
        {
            NewWorld();
            Level arctic = Level("Arctic");
            Level wizard = Level("Wizard");
            object pool = Pool(Entry("A/1", arctic), Entry("A/2", arctic), Entry("W/1", wizard));
            // A single usage object is shared by all the picks in the first cycle, which lets the
            // pool remember which rooms it has already handed out.
            object usage = Activator.CreateInstance(ModType("CategoryUsage"), true);
            // Every distinct room comes out once before any repeats.
            HashSet<object> firstCycle = new HashSet<object>();
            // Three picks from a pool of three entries are expected to produce three different
            // entries while usage is tracked.
            for (int i = 0; i < 3; i++)
            {
                firstCycle.Add(Choose(pool, new HashSet<Level>(), usage, null));
            }
            Assert.Equal(3, firstCycle.Count);
            // The fourth pick has to go beyond the first cycle, and it is still expected to return
            // a room.
            Assert.NotNull(Choose(pool, new HashSet<Level>(), usage, null));

            HashSet<Level> avoidArctic = new HashSet<Level> { arctic };
            // No usage object is passed here, so rotation plays no part. Every one of the five
            // picks must come from the only map that is not avoided.
            for (int i = 0; i < 5; i++)
            {
                Assert.Same(wizard, SourceOf(Choose(pool, avoidArctic, null, null)));
            }
            // With every map avoided, a room still comes out.
            Assert.NotNull(Choose(pool, new HashSet<Level> { arctic, wizard }, null, null));
            // Optimizing keeps a room that no other map beats, and swaps one that another beats.
            object arcticRoom = Entry("A/1", arctic);
            // arcticRoom is a new entry and is not in the pool. Assert.Same therefore shows that
            // the current room itself is kept when every map is avoided.
            Assert.Same(arcticRoom, Choose(pool, new HashSet<Level> { arctic, wizard }, null, arcticRoom));
            Assert.Same(wizard, SourceOf(Choose(pool, avoidArctic, null, arcticRoom)));
        }

        /// <summary>
        /// Creates a throwaway Level. It can carry a loading-graphic sprite name, which is another
        /// way to identify the map, and a single normal room, so that each input to eligibility can
        /// be set on its own.
        /// </summary>
        private Level NewLevel(string name, string image, bool withRoom)
        {
            Level level = UnityEngine.ScriptableObject.CreateInstance<Level>();
            level.name = name;
            if (image != null)
            {
                level.LoadingGraphic01 = new UnityEngine.Sprite();
                level.LoadingGraphic01.name = image;
            }
            if (withRoom)
            {
                PrefabRef room = new PrefabRef();
                room.ResourcePath = name + "/Room";
                level.ModulesNormal1.Add(room);
            }
            return level;
        }

        [Fact]
        public void OnlyKnownMapsWithRoomsAndNoSpecialLevelsAreMerged()
        {
            NewWorld();
            Func<Level, bool> eligible = level => (bool)Call("IsEligibleMergedSourceLevel", level);
            Assert.True(eligible(Level("Manor")));
            Level museum2 = NewLevel("Level - Museum 02", null, true);
            // The name "Custom" alone would not identify this map, so it counts as eligible
            // through the name of its loading graphic.
            Level sunstone = NewLevel("Custom", "Level Sunstone 01.png", true);
            Assert.True(eligible(museum2));
            Assert.True(eligible(sunstone));
            Level swamp = NewLevel("Level - Swamp", "level swamp 01", true);
            Level empty = NewLevel("Level - Arctic", null, false);
            // Swamp has a room and a recognisable name, yet it is still rejected. Empty is
            // rejected because it has no room at all.
            Assert.False(eligible(swamp));
            Assert.False(eligible(empty));
            Assert.False(eligible(Level("Shop")));
            // A map placed in the shop list is treated as special and is refused. It is removed
            // again straight away so the following collection sees the normal rotation.
            world.Run.levelShop.Add(Level("Wizard"));
            Assert.False(eligible(Level("Wizard")));
            world.Run.levelShop.Remove(Level("Wizard"));

            // The rotation comes first in its order, then other loaded maps; special levels never.
            Level extra = NewLevel("Level - Manor 02", null, true);
            // The Museum is passed in as the current level. Swamp and empty do not appear in the
            // expected list because they are not eligible.
            List<Level> sources = (List<Level>)Call("CollectSourceLevels", Level("Museum"));
            Assert.Equal(new[] { Level("Arctic"), Level("Wizard"), Level("Museum"), Level("Manor"), museum2, sunstone, extra }, sources);
            // Destroys every level made in this test so that none of them stays loaded into later
            // collections.
            foreach (Level made in new[] { museum2, sunstone, swamp, empty, extra })
            {
                UnityEngine.Object.Destroy(made);
            }
        }

        [Fact]
        public void CuratedNamesMatchInsideAndAcrossSpacesAndKeywordsMatchWholeWords()
        {
            Func<string, string, bool> curated = (path, name) => (bool)Call("MatchesCuratedRoomName", path, name);
            // Underscores, missing spaces and a curated name that appears only partly inside the
            // path all count as matches. "Cafeteria Hall" fails because "Tall Cafe" never appears
            // inside it.
            Assert.True(curated("Museum/Module - Tall_Cafe", "Tall Cafe"));
            Assert.True(curated("Museum/TallCafe", "Tall Cafe"));
            Assert.True(curated("Museum/Module - Tall Cafe", "Cafe"));
            Assert.False(curated("Museum/Module - Cafeteria Hall", "Tall Cafe"));

            Func<string, bool> keyword = path => (bool)Call("IsStairsKeywordRoom", path);
            // The keyword must be a whole word. "Pit" matches "The Pit" but not "Pitch", and
            // "Staircase" counts as a stairs room.
            Assert.True(keyword("Manor/Module - Grand Staircase"));
            Assert.True(keyword("Arctic/Module - The Pit"));
            Assert.False(keyword("Wizard/Module - Pitch Room"));
            // The word right after a folder separator belongs to the folder's token.
            Assert.False(keyword("Arctic/Stairs Hall"));
        }

        [Fact]
        public void AStairsCategoryThatMatchesNothingTakesTheFullPool()
        {
            // Renames the four stairs-named rooms in the level data so that no room name matches
            // the Stairs category any more.
            NewWorld(LevelsText.Replace("Stair Extract 1", "Loading Dock").Replace("Class Stair", "Loading Bay")
                .Replace("Wide Hole", "Freight Door").Replace("Perilous Staircase", "Porch"));
            object stairs = Enum.Parse(ModType("SVMapMode"), "Stairs");
            object pools = Call("BuildCuratedPools", stairs, Level("Museum"));
            // No extraction room names stairs any more, so all eight are there; normal rooms stay curated.
            Assert.Equal(8, (int)Get(Get(pools, "ExtractionRooms"), "UniqueCount"));
            Assert.Equal(9, (int)Get(Get(pools, "NormalRooms"), "UniqueCount"));
        }

        /// <summary>
        /// Gives the module, dead-end, extraction and special counts that one generator reaches for
        /// a mode and a count of completed levels. Shop=true puts the Shop level on the generator
        /// instead of the Museum.
        /// </summary>
        private int[] Budget(string mode, int levelsCompleted, bool shop = false)
        {
            LevelGenerator generator = new UnityEngine.GameObject("Generator").AddComponent<LevelGenerator>();
            generator.Level = shop ? Level("Shop") : Level("Museum");
            world.Run.levelsCompleted = levelsCompleted;
            // After the vanilla computation, args[1] to args[3] are read back, so they rely on the
            // reflective call writing the method's out or ref results into this same array.
            object[] args = { generator, 0, 0, 0 };
            int num = (int)Call("ComputeVanillaModuleAmounts", args);
            Call("EscalateModuleBudget", generator, Enum.Parse(ModType("SVMapMode"), mode), num, args[1], args[2], args[3]);
            // The order of the result array matters: module, dead end, extraction, special. Every
            // expected array below uses this order.
            int[] result = { generator.ModuleAmount, generator.DeadEndAmount, generator.ExtractionAmount, generator.SpecialAmount };
            UnityEngine.Object.Destroy(generator.gameObject);
            return result;
        }

        [Fact]
        public void BudgetsFollowLevelsCompletedWithinTheirBounds()
        {
            NewWorld();
            Assert.Equal(new[] { 5, 2, 0, 1 }, Budget("Vanilla", 0));
            Assert.Equal(new[] { 8, 3, 2, 1 }, Budget("Vanilla", 3));
            Assert.Equal(new[] { 13, 5, 3, 1 }, Budget("Vanilla", 12));
            Assert.Equal(new[] { 27, 9, 3, 1 }, Budget("AllRandom", 12));
            // At 40 completed levels, Stairs and LongRun both reach 60 modules and 6 extractions.
            // LongRun never gets dead ends or special rooms.
            Assert.Equal(new[] { 60, 20, 6, 1 }, Budget("Stairs", 40));
            Assert.Equal(new[] { 38, 0, 5, 0 }, Budget("LongRun", 12));
            Assert.Equal(new[] { 60, 0, 6, 0 }, Budget("LongRun", 40));
            // A shop always gets a single dead end.
            Assert.Equal(1, Budget("Vanilla", 3, true)[1]);
        }
    }
}
