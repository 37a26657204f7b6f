/*
 * Plays rounds in chosen map modes and checks the level played, its mode label, the generator's
 * grid and budget, and layout rules per module read through World. Host's fixed seed makes the
 * draws repeat. Some tests edit the levels text before loading to change a level's kind or its
 * passage budget. The districts test reads the plug-in's active plan by reflection, and the
 * private Vector2Int keys cells for neighbour lookups.
 */
using System.Collections.Generic;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Jobs 2 to 7: the round's mode and level, the map modes and the module budget.
    public class RoundTests : Host
    {
        /// <summary>
        /// The rotation levels that a vanilla round may pick.
        /// </summary>
        private static readonly string[] Rotation = { "Level - Arctic", "Level - Wizard", "Level - Museum", "Level - Manor" };

        [Fact]
        public void VanillaRoundsPlayAnotherRotationLevelOnTheGamesGeneration()
        {
            Modes("Vanilla");
            NewWorld();
            for (int round = 0; round < 6; round++)
            {
                world.PlayRound(1f);
                Assert.Contains(world.Run.levelCurrent.name, Rotation);
                // Every one of the six rounds must differ from the level before it.
                Assert.NotEqual(world.Run.previousRunLevel, world.Run.levelCurrent);
                Assert.Equal("Vanilla", World.ModeOf(world.Run.levelCurrent));
                Assert.Equal(5, Generator.LevelWidth);
            }
        }

        [Fact]
        public void MergedRoundsPlayOnTheMuseumInAModeDrawnAmongTheEnabled()
        {
            Modes("Districts", "Stairs");
            NewWorld();
            HashSet<string> seen = new HashSet<string>();
            for (int round = 0; round < 10; round++)
            {
                world.PlayRound(1f);
                // With Districts and Stairs on, the round always runs on the Museum.
                Assert.Same(Level("Museum"), world.Run.levelCurrent);
                seen.Add(World.ModeOf(world.Run.levelCurrent));
            }
            // Both enabled modes must be drawn at least once across ten rounds.
            Assert.Equal(new HashSet<string> { "Districts", "Stairs" }, seen);
        }

        [Fact]
        public void WithoutAMuseumTheGameChoosesTheLevel()
        {
            Modes("LongRun");
            // Turning the Museum's kind into arena leaves no rotation Museum, so the level must be
            // one of the run's own.
            NewWorld(LevelsText.Replace("level Level - Museum\nkind rotation", "level Level - Museum\nkind arena"));
            world.PlayRound(1f);
            Assert.Contains(world.Run.levelCurrent, world.Run.levels);
        }

        [Fact]
        public void AllRandomKeepsTheGamesLayoutThenUsesItsOwnWithRoomsFromEveryMap()
        {
            Modes("AllRandom");
            NewWorld(0);
            HashSet<string> maps = new HashSet<string>();
            for (int round = 0; round < 3; round++)
            {
                world.PlayRound(1f);
                // The game's layout keeps width 5 in the first three rounds.
                Assert.Equal(5, Generator.LevelWidth);
                foreach (Module module in world.Modules())
                {
                    maps.Add(SourceOf(module));
                }
            }
            // Rooms from all four maps appeared over those rounds.
            Assert.Equal(4, maps.Count);

            world.Run.levelsCompleted = 5;
            world.PlayRound(1f);
            // Six completed levels: 10 modules grown by two, on the plug-in's wider grid.
            Assert.Equal(12, Generator.ModuleAmount);
            Assert.Equal(6, Generator.LevelWidth);
            int core = 0;
            int sameMapNeighbours = 0;
            Dictionary<Vector2Int, Module> byCell = new Dictionary<Vector2Int, Module>();
            foreach (Module module in world.Modules())
            {
                Module.Type type = World.TypeOf(module);
                core += type == Module.Type.Normal || type == Module.Type.Passage ? 1 : 0;
                // Grid cells are unique, so each module gets its own key.
                byCell[new Vector2Int(module.GridX, module.GridY)] = module;
            }
            foreach (KeyValuePair<Vector2Int, Module> cell in byCell)
            {
                Module right;
                Module above;
                // Only right and upper neighbours are checked, so each adjacent pair is counted
                // once.
                if (byCell.TryGetValue(new Vector2Int(cell.Key.X + 1, cell.Key.Y), out right) && SourceOf(right) == SourceOf(cell.Value))
                {
                    sameMapNeighbours++;
                }
                if (byCell.TryGetValue(new Vector2Int(cell.Key.X, cell.Key.Y + 1), out above) && SourceOf(above) == SourceOf(cell.Value))
                {
                    sameMapNeighbours++;
                }
            }
            Assert.Equal(12, core);
            // At most one adjacent pair may come from the same map.
            Assert.True(sameMapNeighbours <= 1, sameMapNeighbours + " neighbours share a map");
        }

        [Fact]
        public void DistrictsGiveEachMapAZoneJoinedByEmptyStraightBridges()
        {
            Modes("Districts");
            // With no passages of the level's own, only the bridges' planned passages remain.
            NewWorld(LevelsText.Replace("PassageMaxAmount 2", "PassageMaxAmount 0"));
            world.Run.levelsCompleted = 8;
            world.PlayRound(1f);
            // ZoneSources lists the source level of each zone. ZoneCells holds a zone index per
            // cell, or a negative value outside every zone. ItemFreeCells marks the bridge cells.
            object plan = Get(Plugin, "ActivePlan");
            List<Level> sources = (List<Level>)Get(plan, "ZoneSources");
            int[,] zones = (int[,])Get(plan, "ZoneCells");
            bool[,] bridges = (bool[,])Get(plan, "ItemFreeCells");
            Assert.Equal(4, sources.Count);
            int bridgeCells = 0;
            int passages = 0;
            foreach (Module module in world.Modules())
            {
                int zone = zones[module.GridX, module.GridY];
                if (zone >= 0)
                {
                    Assert.Equal(sources[zone].NarrativeName, SourceOf(module));
                }
                if (bridges[module.GridX, module.GridY])
                {
                    bridgeCells++;
                    // Bridge cells carry no valuable or item volumes.
                    Assert.Empty(module.GetComponentsInChildren<ValuableVolume>(true));
                    Assert.Empty(module.GetComponentsInChildren<ItemVolume>(true));
                    bool straight = (module.ConnectingTop && module.ConnectingBottom && !module.ConnectingLeft && !module.ConnectingRight)
                        || (module.ConnectingLeft && module.ConnectingRight && !module.ConnectingTop && !module.ConnectingBottom);
                    // A bridge is a passage exactly when it connects straight across, top to
                    // bottom or left to right only.
                    Assert.Equal(straight, World.TypeOf(module) == Module.Type.Passage);
                    passages += straight ? 1 : 0;
                }
            }
            // Sixteen modules over four zones: three bridges of two cells.
            Assert.Equal(6, bridgeCells);
            Assert.True(passages > 0);
        }

        [Fact]
        public void LongRunIsOneColumnWithExtractionsAlternatingSides()
        {
            Modes("LongRun");
            NewWorld(4).PlayRound(1f);
            // Integer division picks the middle column, for example 2 when the width is 5.
            int column = Generator.LevelWidth / 2;
            List<string> extractions = new List<string>();
            int columnCells = 0;
            string[] notCurated = { "Ice Hall", "Frozen Lab", "The Pit", "Long Stairs", "Potion Lab", "Pitch Room", "Big Cauldron", "Magic Plant School", "Pillars", "Gallery Hall", "Grand Staircase", "Dining Room" };
            foreach (Module module in world.Modules())
            {
                Module.Type type = World.TypeOf(module);
                Assert.NotEqual(Module.Type.DeadEnd, type);
                Assert.NotEqual(Module.Type.Special, type);
                if (type == Module.Type.Extraction)
                {
                    // Recorded as the offset from the column, then "@", then the row, for example
                    // "-1@7" for a cell one column left at row 7.
                    extractions.Add((module.GridX - column) + "@" + module.GridY);
                    continue;
                }
                Assert.Equal(column, module.GridX);
                columnCells++;
                foreach (string room in notCurated)
                {
                    Assert.DoesNotContain(room, World.PathOf(module.gameObject));
                }
            }
            Assert.Equal(18, columnCells);
            // Sorts by the row as a number, so "11" comes after "7".
            extractions.Sort((a, b) => int.Parse(a.Split('@')[1]).CompareTo(int.Parse(b.Split('@')[1])));
            Assert.Equal(new[] { "-1@7", "1@11", "-1@14" }, extractions);
        }

        [Fact]
        public void StairsTakesOnlyStairsRooms()
        {
            Modes("Stairs");
            NewWorld(6).PlayRound(1f);
            string[] stairs =
            {
                "Long Stairs", "The Pit", "Tall Cafe", "Pillars", "Balconies", "Big Cauldron", "Thinking Chamber", "Magic Plant School",
                "Grand Staircase", "Stair Passage", "Bridge", "Tower", "Side Abyss", "Two Ways", "Catwalk LS", "Ground Floor Attic",
                "Downhell", "Death Pit", "Dormitory with Hole", "Basement Deep", "Stairs into Hell", "Stair Extract 1", "Class Stair",
                "Wide Hole", "Perilous Staircase"
            };
            int checkedRooms = 0;
            foreach (Module module in world.Modules())
            {
                if (World.TypeOf(module) != Module.Type.Special)
                {
                    string path = World.PathOf(module.gameObject);
                    // "Museum/Module - Grand Staircase" becomes "Grand Staircase" after the first
                    // " - ".
                    Assert.Contains(path.Substring(path.IndexOf(" - ") + 3), stairs);
                    checkedRooms++;
                }
            }
            Assert.True(checkedRooms >= 12);
        }

        [Fact]
        public void TheBudgetIsWrittenIntoTheGeneratorAndGrowsWithLevelsCompleted()
        {
            Modes("Districts");
            NewWorld(8).PlayRound(1f);
            // Module, dead-end, extraction and special amounts, in that order.
            Assert.Equal(new[] { 16, 6, 3, 1 }, new[] { Generator.ModuleAmount, Generator.DeadEndAmount, Generator.ExtractionAmount, Generator.SpecialAmount });
            Modes("LongRun");
            world.Run.levelsCompleted = 3;
            world.PlayRound(1f);
            Assert.Equal(new[] { 18, 0, 3, 0 }, new[] { Generator.ModuleAmount, Generator.DeadEndAmount, Generator.ExtractionAmount, Generator.SpecialAmount });
        }

        /// <summary>
        /// Shadows UnityEngine's Vector2Int inside this class. The dictionary compares keys by the
        /// default field equality of the struct.
        /// </summary>
        private struct Vector2Int
        {
            public readonly int X;
            public readonly int Y;

            public Vector2Int(int x, int y)
            {
                X = x;
                Y = y;
            }
        }
    }
}
