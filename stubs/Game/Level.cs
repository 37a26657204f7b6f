// Stand-in for the game's Level asset, its prefab references and its valuable presets.
using System.Collections.Generic;
using UnityEngine;

public class Level : ScriptableObject
{
    public string NarrativeName;
    public Sprite LoadingGraphic01;
    public Sprite LoadingGraphic02;
    public Sprite LoadingGraphic03;
    public int PassageMaxAmount;
    public int ModulesSpecialAmount;
    public PrefabRef BlockObject;
    public PrefabRef ConnectObject;
    public List<PrefabRef> StartRooms = new List<PrefabRef>();
    public List<PrefabRef> ModulesNormal1 = new List<PrefabRef>();
    public List<PrefabRef> ModulesNormal2 = new List<PrefabRef>();
    public List<PrefabRef> ModulesNormal3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesPassage1 = new List<PrefabRef>();
    public List<PrefabRef> ModulesPassage2 = new List<PrefabRef>();
    public List<PrefabRef> ModulesPassage3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesDeadEnd1 = new List<PrefabRef>();
    public List<PrefabRef> ModulesDeadEnd2 = new List<PrefabRef>();
    public List<PrefabRef> ModulesDeadEnd3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesExtraction1 = new List<PrefabRef>();
    public List<PrefabRef> ModulesExtraction2 = new List<PrefabRef>();
    public List<PrefabRef> ModulesExtraction3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesSpecial = new List<PrefabRef>();
    public List<PrefabRef> ModulesMega1 = new List<PrefabRef>();
    public List<PrefabRef> ModulesMega2 = new List<PrefabRef>();
    public List<PrefabRef> ModulesMega3 = new List<PrefabRef>();
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public class PrefabRef
{
    public string ResourcePath;

    // The prefab's own name: the last part of its resource path.
    public string PrefabName
    {
        get { return ResourcePath == null ? string.Empty : ResourcePath.Substring(ResourcePath.LastIndexOf('/') + 1); }
    }

    public GameObject Prefab
    {
        get { return Resources.Load<GameObject>(ResourcePath); }
    }

    public bool IsValid()
    {
        return !string.IsNullOrEmpty(ResourcePath);
    }
}

// Valuable prefabs of one preset, by the size of volume they fit.
public class LevelValuables : ScriptableObject
{
    public List<GameObject> tiny = new List<GameObject>();
    public List<GameObject> small = new List<GameObject>();
    public List<GameObject> medium = new List<GameObject>();
    public List<GameObject> big = new List<GameObject>();
    public List<GameObject> wide = new List<GameObject>();
    public List<GameObject> tall = new List<GameObject>();
    public List<GameObject> veryTall = new List<GameObject>();

    public List<GameObject> ForVolume(ValuableVolume.Type type)
    {
        List<GameObject>[] lists = { tiny, small, medium, big, wide, tall, veryTall };
        return lists[(int)type];
    }
}
