// Stand-in for the game's death-screen overlay: only the members the plug-ins use.
namespace Lamb.UI.DeathScreen;

public class UIDeathScreenOverlayController : UIMenuBase
{
    public static UIDeathScreenOverlayController Instance;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}
