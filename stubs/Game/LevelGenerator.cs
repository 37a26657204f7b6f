// Stand-in for the game's LevelGenerator: a plain generation of tiles, start room, rooms, connect objects and valuables.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public enum LevelState
    {
        Start,
        Tile,
        StartRoom,
        ModuleSpawn,
        ConnectObject,
        Valuable,
        Done
    }

    public class Tile
    {
        public int x;
        public int y;
        public bool active;
        public bool first;
        public Module.Type type;
    }

    public const int ModuleWidth = 3;
    public const int TileSize = 5;

    public static LevelGenerator Instance;

    public Level Level;
    public LevelState State;
    public GameObject LevelParent;
    public bool Generated;
    public int ModuleAmount = 6;
    public int DeadEndAmount = 1;
    public int ExtractionAmount = 1;
    public int SpecialAmount;
    public int PassageAmount;
    public int LevelWidth = 5;
    public int LevelHeight = 6;
    public float DebugLevelSize = 1f;
    public Tile[,] LevelGrid;
    public Vector3[] ModuleRotations = { new Vector3(0f, 0f, 0f), new Vector3(0f, 90f, 0f), new Vector3(0f, 180f, 0f), new Vector3(0f, -90f, 0f) };
    public PrefabRef DebugStartRoom;
    public PrefabRef DebugModule;
    public bool DebugNormal;
    public bool DebugPassage;
    public bool DebugDeadEnd;
    private bool waitingForSubCoroutine;

    private void Awake()
    {
        Instance = this;
        LevelParent = new GameObject("Level Generator Parent");
    }

    private void Start()
    {
        StartCoroutine(Generate());
    }

    private IEnumerator Generate()
    {
        yield return Await(TileGeneration());
        yield return Await(StartRoomGeneration());
        yield return Await(ModuleGeneration());
        State = LevelState.ConnectObject;
        float half = ModuleWidth * TileSize / 2f;
        for (int x = 0; x < LevelWidth; x++)
        {
            for (int y = 0; y < LevelHeight; y++)
            {
                if (!IsActive(x, y))
                {
                    continue;
                }
                if (IsActive(x, y + 1))
                {
                    SpawnConnectObject(CellPosition(x, y) + new Vector3(0f, 0f, half), Vector3.zero);
                }
                if (IsActive(x + 1, y))
                {
                    SpawnConnectObject(CellPosition(x, y) + new Vector3(half, 0f, 0f), new Vector3(0f, 90f, 0f));
                }
            }
        }
        yield return null;
        State = LevelState.Valuable;
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
        {
            ValuableDirector.instance.SetupHost();
        }
        State = LevelState.Done;
        Generated = true;
    }

    // Each stage is a sub-coroutine that clears waitingForSubCoroutine when it ends.
    private IEnumerator Await(IEnumerator stage)
    {
        waitingForSubCoroutine = true;
        StartCoroutine(stage);
        while (waitingForSubCoroutine)
        {
            yield return null;
        }
    }

    // A random walk of ModuleAmount cells up from the start cell, then the side rooms.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator TileGeneration()
    {
        State = LevelState.Tile;
        LevelGrid = new Tile[LevelWidth, LevelHeight];
        for (int x = 0; x < LevelWidth; x++)
        {
            for (int y = 0; y < LevelHeight; y++)
            {
                LevelGrid[x, y] = new Tile { x = x, y = y };
            }
        }
        int walkX = LevelWidth / 2;
        int walkY = 0;
        LevelGrid[walkX, walkY].active = true;
        LevelGrid[walkX, walkY].first = true;
        int placed = 1;
        while (placed < Mathf.Min(ModuleAmount, LevelWidth * LevelHeight))
        {
            int direction = Random.Range(0, 4);
            int nextX = walkX + (direction == 0 ? -1 : (direction == 1 ? 1 : 0));
            int nextY = walkY + (direction == 2 ? 1 : (direction == 3 ? -1 : 0));
            if (nextX < 0 || nextY < 0 || nextX >= LevelWidth || nextY >= LevelHeight)
            {
                continue;
            }
            walkX = nextX;
            walkY = nextY;
            if (!LevelGrid[walkX, walkY].active)
            {
                LevelGrid[walkX, walkY].active = true;
                placed++;
            }
        }
        yield return null;
        PlaceSideRooms(Module.Type.Extraction, ExtractionAmount);
        PlaceSideRooms(Module.Type.Special, SpecialAmount);
        PlaceSideRooms(Module.Type.DeadEnd, DeadEndAmount);
        yield return null;
        waitingForSubCoroutine = false;
    }

    private void PlaceSideRooms(Module.Type type, int amount)
    {
        for (int i = 0; i < amount; i++)
        {
            List<Tile> candidates = new List<Tile>();
            foreach (Tile tile in LevelGrid)
            {
                int neighbours = (IsActive(tile.x, tile.y + 1) ? 1 : 0) + (IsActive(tile.x + 1, tile.y) ? 1 : 0)
                    + (IsActive(tile.x, tile.y - 1) ? 1 : 0) + (IsActive(tile.x - 1, tile.y) ? 1 : 0);
                if (!tile.active && neighbours == 1)
                {
                    candidates.Add(tile);
                }
            }
            if (candidates.Count == 0)
            {
                return;
            }
            Tile chosen = candidates[Random.Range(0, candidates.Count)];
            chosen.active = true;
            chosen.type = type;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator StartRoomGeneration()
    {
        State = LevelState.StartRoom;
        if (Level.StartRooms.Count > 0)
        {
            GameObject room = Spawn(Level.StartRooms[Random.Range(0, Level.StartRooms.Count)], Vector3.zero, Quaternion.identity);
            if (room != null)
            {
                room.transform.parent = LevelParent.transform;
            }
        }
        yield return null;
        waitingForSubCoroutine = false;
    }

    // A room of the tile's type on each active cell; straight corridors become passages while the
    // level allows more of them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator ModuleGeneration()
    {
        State = LevelState.ModuleSpawn;
        for (int x = 0; x < LevelWidth; x++)
        {
            for (int y = 0; y < LevelHeight; y++)
            {
                Tile tile = LevelGrid[x, y];
                if (!tile.active)
                {
                    continue;
                }
                bool vertical = IsActive(x, y + 1) && (IsActive(x, y - 1) || tile.first) && !IsActive(x + 1, y) && !IsActive(x - 1, y);
                bool horizontal = !tile.first && IsActive(x + 1, y) && IsActive(x - 1, y) && !IsActive(x, y + 1) && !IsActive(x, y - 1);
                if (tile.type == Module.Type.Normal && (vertical || horizontal) && PassageAmount < Level.PassageMaxAmount)
                {
                    tile.type = Module.Type.Passage;
                    PassageAmount++;
                }
                List<PrefabRef> rooms = RoomsOf(tile.type);
                if (rooms.Count == 0)
                {
                    rooms = RoomsOf(Module.Type.Normal);
                }
                if (rooms.Count > 0)
                {
                    Vector3 rotation = ModuleRotations[Random.Range(0, ModuleRotations.Length)];
                    GameObject room = Spawn(rooms[Random.Range(0, rooms.Count)], CellPosition(x, y), Quaternion.Euler(rotation));
                    if (room != null)
                    {
                        room.transform.parent = LevelParent.transform;
                        Module module = room.GetComponent<Module>();
                        module.GridX = x;
                        module.GridY = y;
                        module.ModuleConnectionSet(IsActive(x, y + 1), IsActive(x, y - 1) || tile.first, IsActive(x + 1, y), IsActive(x - 1, y), tile.first);
                    }
                }
                yield return null;
            }
        }
        waitingForSubCoroutine = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnConnectObject(Vector3 position, Vector3 rotation)
    {
        if (Level.ConnectObject == null)
        {
            return;
        }
        GameObject connectObject = Spawn(Level.ConnectObject, position, Quaternion.Euler(rotation));
        if (connectObject != null)
        {
            connectObject.transform.parent = LevelParent.transform;
        }
    }

    private List<PrefabRef> RoomsOf(Module.Type type)
    {
        List<PrefabRef> rooms = new List<PrefabRef>();
        switch (type)
        {
            case Module.Type.Passage:
                rooms.AddRange(Level.ModulesPassage1);
                rooms.AddRange(Level.ModulesPassage2);
                rooms.AddRange(Level.ModulesPassage3);
                break;
            case Module.Type.DeadEnd:
                rooms.AddRange(Level.ModulesDeadEnd1);
                rooms.AddRange(Level.ModulesDeadEnd2);
                rooms.AddRange(Level.ModulesDeadEnd3);
                break;
            case Module.Type.Extraction:
                rooms.AddRange(Level.ModulesExtraction1);
                rooms.AddRange(Level.ModulesExtraction2);
                rooms.AddRange(Level.ModulesExtraction3);
                break;
            case Module.Type.Special:
                rooms.AddRange(Level.ModulesSpecial);
                break;
            default:
                rooms.AddRange(Level.ModulesNormal1);
                rooms.AddRange(Level.ModulesNormal2);
                rooms.AddRange(Level.ModulesNormal3);
                break;
        }
        return rooms;
    }

    private bool IsActive(int x, int y)
    {
        return x >= 0 && y >= 0 && x < LevelWidth && y < LevelHeight && LevelGrid[x, y] != null && LevelGrid[x, y].active;
    }

    // Column LevelWidth/2 is centred on x = 0, and row 0 begins at z = 0.
    private Vector3 CellPosition(int x, int y)
    {
        float tile = ModuleWidth * TileSize;
        return new Vector3((x - LevelWidth / 2) * tile, 0f, y * tile + tile / 2f);
    }

    // In a room the master's spawns are room objects; a client gets the same objects from the
    // master, which this stand-in makes locally.
    private static GameObject Spawn(PrefabRef prefabRef, Vector3 position, Quaternion rotation)
    {
        if (GameManager.instance != null && GameManager.instance.gameMode != 0 && PhotonNetwork.IsMasterClient)
        {
            return PhotonNetwork.InstantiateRoomObject(prefabRef.ResourcePath, position, rotation, 0, null);
        }
        GameObject prefab = prefabRef.Prefab;
        return prefab == null ? null : Object.Instantiate(prefab, position, rotation);
    }
}
