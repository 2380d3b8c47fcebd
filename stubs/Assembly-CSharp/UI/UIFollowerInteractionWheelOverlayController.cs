// Stand-in for the game's follower interaction wheel overlay: only the members the plug-ins use.
using System.Collections.Generic;

namespace Lamb.UI.FollowerInteractionWheel;

public class UIFollowerInteractionWheelOverlayController : UIMenuBase
{
    private Follower _follower;
    private List<CommandItem> _commandItems;
    private bool _cancellable;
    private PlayerFarming _playerFarming;

    public void Show(Follower follower, List<CommandItem> commandItems, bool cancellable, bool instant, PlayerFarming playerFarming)
    {
        _follower = follower;
        _commandItems = commandItems;
        _cancellable = cancellable;
        _playerFarming = playerFarming;
        Show(instant);
    }

    public override void OnCancelButtonInput()
    {
        if (_cancellable)
            Hide(false);
    }
}
