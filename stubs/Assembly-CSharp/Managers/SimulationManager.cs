// Stand-in for the game's SimulationManager (pauses the world simulation): only the members the plug-ins use.
public static class SimulationManager
{
    public static bool IsPaused { get; private set; }

    public static void Pause()
    {
        IsPaused = true;
    }

    public static void UnPause()
    {
        IsPaused = false;
    }
}
