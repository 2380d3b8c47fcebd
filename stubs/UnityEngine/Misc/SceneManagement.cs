// Stand-in for the engine's UnityEngine.SceneManagement: the active scene and its name.
namespace UnityEngine.SceneManagement;

public struct Scene
{
    public string name { get; internal set; }
}

public static class SceneManager
{
    private static Scene _active = new Scene { name = string.Empty };

    public static Scene GetActiveScene() => _active;

    // Replaces the current scene's objects (those marked DontDestroyOnLoad stay) and makes the named scene active.
    public static void LoadScene(string sceneName)
    {
        FrameLoop.ClearScene(true);
        _active = new Scene { name = sceneName };
    }
}
