// Stand-in for the game's RunManager: the run's levels, and the host's way to play the next one.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    public Level previousRunLevel;
    public int levelsCompleted;
    public Level levelMainMenu;
    public Level levelSplashScreen;
    public Level levelTutorial;
    public Level levelLobbyMenu;
    public Level levelLobby;
    public Level levelRecording;
    public List<Level> levelShop = new List<Level>();
    public List<Level> levelArena = new List<Level>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    // Plain: a random level of the rotation.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunLevel()
    {
        levelCurrent = levels[Random.Range(0, levels.Count)];
    }

    // The stand-in has no rich presence to show; the call marks when the game would update it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSteamRichPresence()
    {
    }

    // The stand-in's own: counts the run level just done, chooses the next one and loads it.
    public void PlayNextLevel()
    {
        if (SemiFunc.RunIsLevel(levelCurrent))
        {
            levelsCompleted++;
            previousRunLevel = levelCurrent;
        }
        SetRunLevel();
        LoadLevel(levelCurrent);
    }

    // The stand-in's own: loads a level's scene and creates the objects each level has.
    public void LoadLevel(Level level)
    {
        levelCurrent = level;
        UpdateSteamRichPresence();
        SceneManager.LoadScene(level.name);
        if (GameManager.instance == null)
        {
            new GameObject("Game Manager").AddComponent<GameManager>();
        }
        GameManager.instance.gameMode = PhotonNetwork.InRoom ? 1 : 0;
        new GameObject("Valuable Director").AddComponent<ValuableDirector>();
        new GameObject("Truck Screen").AddComponent<TruckScreenText>();
        new GameObject("Level Generator").AddComponent<LevelGenerator>().Level = level;
    }
}
