// Stand-in for the game's ValuableDirector: spawns valuables from the level's presets into its valuable volumes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;

    private int totalMaxAmount = 40;
    // Each size has a curve for the first ten levels (1) and one for the levels after (2), giving
    // the most valuables of that size by levels completed.
    public AnimationCurve tinyMaxAmountCurve1 = Curve(6f, 10f);
    public AnimationCurve tinyMaxAmountCurve2 = Curve(10f, 14f);
    public AnimationCurve smallMaxAmountCurve1 = Curve(5f, 8f);
    public AnimationCurve smallMaxAmountCurve2 = Curve(8f, 12f);
    public AnimationCurve mediumMaxAmountCurve1 = Curve(4f, 6f);
    public AnimationCurve mediumMaxAmountCurve2 = Curve(6f, 9f);
    public AnimationCurve bigMaxAmountCurve1 = Curve(2f, 4f);
    public AnimationCurve bigMaxAmountCurve2 = Curve(4f, 6f);
    public AnimationCurve wideMaxAmountCurve1 = Curve(1f, 3f);
    public AnimationCurve wideMaxAmountCurve2 = Curve(3f, 5f);
    public AnimationCurve tallMaxAmountCurve1 = Curve(1f, 3f);
    public AnimationCurve tallMaxAmountCurve2 = Curve(3f, 5f);
    public AnimationCurve veryTallMaxAmountCurve1 = Curve(1f, 2f);
    public AnimationCurve veryTallMaxAmountCurve2 = Curve(2f, 4f);
    // What SetupHost spawned, with the preset each valuable came from.
    public readonly List<KeyValuePair<LevelValuables, GameObject>> spawned = new List<KeyValuePair<LevelValuables, GameObject>>();

    private static AnimationCurve Curve(float start, float end)
    {
        return new AnimationCurve(new Keyframe(0f, start), new Keyframe(20f, end));
    }

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupHost()
    {
        LevelGenerator generator = LevelGenerator.Instance;
        List<LevelValuables> presets = generator.Level.ValuablePresets;
        int levelsCompleted = RunManager.instance.levelsCompleted;
        AnimationCurve[] curves = levelsCompleted < 10
            ? new AnimationCurve[] { tinyMaxAmountCurve1, smallMaxAmountCurve1, mediumMaxAmountCurve1, bigMaxAmountCurve1, wideMaxAmountCurve1, tallMaxAmountCurve1, veryTallMaxAmountCurve1 }
            : new AnimationCurve[] { tinyMaxAmountCurve2, smallMaxAmountCurve2, mediumMaxAmountCurve2, bigMaxAmountCurve2, wideMaxAmountCurve2, tallMaxAmountCurve2, veryTallMaxAmountCurve2 };
        int[] left = new int[curves.Length];
        for (int i = 0; i < curves.Length; i++)
        {
            left[i] = Mathf.RoundToInt(curves[i].Evaluate(levelsCompleted));
        }
        List<ValuableVolume> volumes = new List<ValuableVolume>(generator.LevelParent.GetComponentsInChildren<ValuableVolume>(true));
        volumes.Shuffle();
        foreach (ValuableVolume volume in volumes)
        {
            int size = (int)volume.VolumeType;
            List<LevelValuables> fitting = presets.FindAll(p => p != null && p.ForVolume(volume.VolumeType).Count > 0);
            if (spawned.Count >= totalMaxAmount || left[size] <= 0 || fitting.Count == 0)
            {
                continue;
            }
            LevelValuables preset = fitting[Random.Range(0, fitting.Count)];
            List<GameObject> prefabs = preset.ForVolume(volume.VolumeType);
            GameObject valuable = Object.Instantiate(prefabs[Random.Range(0, prefabs.Count)], volume.transform.position, Quaternion.identity);
            valuable.transform.parent = generator.LevelParent.transform;
            spawned.Add(new KeyValuePair<LevelValuables, GameObject>(preset, valuable));
            left[size]--;
        }
    }
}
