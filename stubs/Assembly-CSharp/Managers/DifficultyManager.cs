// Stand-in for the game's DifficultyManager (applies the chosen difficulty): only the members the plug-ins use.
using UnityEngine;

public static class DifficultyManager
{
    public static int CurrentDifficulty;

    // Applies the difficulty the player saved.
    public static void LoadCurrentDifficulty()
    {
        CurrentDifficulty = PlayerPrefs.GetInt("Difficulty", 1);
    }
}
