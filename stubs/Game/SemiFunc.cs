// Stand-in for the game's small helpers: SemiFunc's level checks, GameManager's game mode and list shuffling.
using System.Collections.Generic;
using UnityEngine;

public static class SemiFunc
{
    // A run level is one the run plays for loot: not a menu, lobby, shop, arena, tutorial or recording.
    public static bool RunIsLevel(Level level)
    {
        RunManager run = RunManager.instance;
        return level != null && run != null && !IsLevelShop(level) && !run.levelArena.Contains(level)
            && level != run.levelMainMenu && level != run.levelSplashScreen && level != run.levelTutorial
            && level != run.levelLobbyMenu && level != run.levelLobby && level != run.levelRecording;
    }

    public static bool IsLevelShop(Level level)
    {
        return level != null && RunManager.instance != null && RunManager.instance.levelShop.Contains(level);
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    // 0 plays offline; any other value plays in a room.
    public int gameMode;

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }
}

public static class ListExtension
{
    public static void Shuffle<T>(this IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            T swap = list[i];
            list[i] = list[j];
            list[j] = swap;
        }
    }
}
