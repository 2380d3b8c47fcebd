// Stand-in for the game's UINavigatorNew (routes menu input): only the members the plug-ins use.
namespace src.UINavigator;

public class UINavigatorNew : MonoSingleton<UINavigatorNew>
{
    public PlayerFarming AllowInputOnlyFromPlayer;
}
