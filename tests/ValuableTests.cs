/*
 * Checks that a merged round gives the current level valuable presets from every merged map and
 * scales the valuable caps and curves for a larger dungeon. It also checks that a vanilla round
 * gets the level's own presets and the cap of 40 back. Cap reads the director's private total
 * limit through reflection. Presets lists the preset names on a level.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Job 8: merged valuables.
    public class ValuableTests : Host
    {
        private static int Cap
        {
            get { return (int)Get(ValuableDirector.instance, "totalMaxAmount"); }
        }

        private List<string> Presets(string level)
        {
            return Level(level).ValuablePresets.ConvertAll(preset => preset.name);
        }

        [Fact]
        public void MergedRoundsTakeEveryMapsPresetsWithScaledCapsAndVanillaRoundsGetTheirOwnBack()
        {
            Modes("LongRun");
            NewWorld(4).PlayRound(1f);
            Assert.Equal(new[] { "Generic", "Arctic", "Generic", "Wizard", "Generic", "Museum", "Generic", "Manor" },
                Presets("Museum").ConvertAll(name => name.Replace("Valuables - ", string.Empty)));
            // Eighteen modules scale the cap of 40 by 18/15.
            Assert.Equal(48, Cap);
            HashSet<string> from = new HashSet<string>();
            // Spawned valuables have to come from at least three different presets, which shows
            // that the merged presets are really used.
            foreach (KeyValuePair<LevelValuables, GameObject> spawn in ValuableDirector.instance.spawned)
            {
                from.Add(spawn.Key.name);
            }
            Assert.True(from.Count >= 3);

            Modes("Vanilla");
            // The first loop plays up to 20 rounds to move away from the Museum, and the second
            // plays up to 20 more to come back to it. Only then is the Museum generated again in
            // Vanilla mode, so the restored presets and cap can be checked.
            for (int round = 0; round < 20 && world.Run.levelCurrent == Level("Museum"); round++)
            {
                world.PlayRound(1f);
            }
            for (int round = 0; round < 20 && world.Run.levelCurrent != Level("Museum"); round++)
            {
                world.PlayRound(1f);
            }
            Assert.Equal(new[] { "Valuables - Generic", "Valuables - Museum" }, Presets("Museum"));
            Assert.Equal(40, Cap);
        }

        [Fact]
        public void ScaledCurvesKeepTheirKeyTimesAndWrapModes()
        {
            Modes("LongRun");
            NewWorld(4).StartRound();
            AnimationCurve tiny = new AnimationCurve(new Keyframe(0f, 2f), new Keyframe(10f, 4f));
            tiny.preWrapMode = WrapMode.Loop;
            tiny.postWrapMode = WrapMode.PingPong;
            ValuableDirector.instance.tinyMaxAmountCurve1 = tiny;
            AnimationCurve medium = ValuableDirector.instance.mediumMaxAmountCurve1;
            // FinishGeneration applies the scaling after the test has placed its own tiny curve on
            // the director.
            Example.World.FinishGeneration();
            AnimationCurve scaledTiny = ValuableDirector.instance.tinyMaxAmountCurve1;
            Assert.Equal(new[] { 0f, 10f }, new[] { scaledTiny.keys[0].time, scaledTiny.keys[1].time });
            // Tiny valuables scale by the module factor of 1.2 times 1.5.
            Assert.Equal(3.6f, scaledTiny.keys[0].value, 3);
            // 4 times 1.8 gives 7.2. Medium valuables use only the module factor of 1.2.
            Assert.Equal(7.2f, scaledTiny.keys[1].value, 3);
            Assert.Equal(WrapMode.Loop, scaledTiny.preWrapMode);
            Assert.Equal(WrapMode.PingPong, scaledTiny.postWrapMode);
            Assert.Equal(medium.keys[1].value * 1.2f, ValuableDirector.instance.mediumMaxAmountCurve1.keys[1].value, 3);
            // The original tiny curve still has the value 2, so scaling builds a new curve instead
            // of editing the one that was assigned.
            Assert.Equal(2f, tiny.keys[0].value);
        }

        [Fact]
        public void SmallMergedMapsKeepTheirCaps()
        {
            Modes("AllRandom");
            NewWorld(0).StartRound();
            AnimationCurve tiny = ValuableDirector.instance.tinyMaxAmountCurve1;
            Example.World.FinishGeneration();
            // Zero completed levels in AllRandom still merge eight presets. Yet the cap stays at
            // 40 and the tiny curve remains the same object, so no scaling, not even a copy, is
            // applied.
            Assert.Equal(8, Presets("Museum").Count);
            Assert.Equal(40, Cap);
            Assert.Same(tiny, ValuableDirector.instance.tinyMaxAmountCurve1);
        }
    }
}
