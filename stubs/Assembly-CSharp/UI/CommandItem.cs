// Stand-in for the game's CommandItem (one entry of the follower interaction wheel): the type only, as the plug-ins use it.
namespace Lamb.UI.FollowerInteractionWheel;

public class CommandItem
{
}
