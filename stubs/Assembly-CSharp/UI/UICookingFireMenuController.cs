// Stand-in for the game's cooking-fire menu: the menu type only, as the plug-ins use it.
namespace Lamb.UI.KitchenMenu;

public class UICookingFireMenuController : UIMenuBase
{
}
