// Stand-in for the game's kitchen menu: the menu type only, as the plug-ins use it.
namespace Lamb.UI.KitchenMenu;

public class UIKitchenMenuController : UIMenuBase
{
}
