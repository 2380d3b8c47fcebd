// Stand-in for the game's Unify.Input.RewiredInputManager (the Rewired player of each player slot): only the members the plug-ins use.
using Rewired;

namespace Unify.Input;

public static class RewiredInputManager
{
    public static Player GetPlayer(int playerId)
    {
        return ReInput.players.GetPlayer(playerId);
    }
}
