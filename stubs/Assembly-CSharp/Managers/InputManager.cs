// Stand-in for the game's InputManager (each player's game and menu actions, read through Rewired): only the members the plug-ins use.
using Rewired;

public static class InputManager
{
    public static readonly RewiredGameplayInputSource Gameplay = new RewiredGameplayInputSource();
    public static readonly RewiredUIInputSource UI = new RewiredUIInputSource();

    // The Rewired player of a game player; no player means the Lamb.
    internal static Player RewiredPlayerOf(PlayerFarming playerFarming)
    {
        if (playerFarming == null)
            playerFarming = PlayerFarming.Instance;
        return playerFarming != null ? playerFarming.rewiredPlayer : null;
    }
}

// Action ids match the bindings the plug-in installs on vJoy pads (Patches.ControllersAndRespawn.cs, TransitionStabilizer.cs).
public class RewiredGameplayInputSource
{
    private const int InteractAction = 9;
    private const int HeavyAttackAction = 13;
    private const int AdvanceDialogueAction = 64;

    public bool GetInteractButtonDown(PlayerFarming playerFarming = null)
    {
        Player player = InputManager.RewiredPlayerOf(playerFarming);
        return player != null && player.GetButtonDown(InteractAction);
    }

    public bool GetInteractButtonHeld(PlayerFarming playerFarming = null)
    {
        Player player = InputManager.RewiredPlayerOf(playerFarming);
        return player != null && player.GetButton(InteractAction);
    }

    public bool GetAdvanceDialogueButtonDown(PlayerFarming playerFarming = null)
    {
        Player player = InputManager.RewiredPlayerOf(playerFarming);
        return player != null && player.GetButtonDown(AdvanceDialogueAction);
    }

    public bool GetHeavyAttackButtonDown(PlayerFarming playerFarming = null)
    {
        Player player = InputManager.RewiredPlayerOf(playerFarming);
        return player != null && player.GetButtonDown(HeavyAttackAction);
    }

    public bool GetHeavyAttackButtonHeld(PlayerFarming playerFarming = null)
    {
        Player player = InputManager.RewiredPlayerOf(playerFarming);
        return player != null && player.GetButton(HeavyAttackAction);
    }
}

public class RewiredUIInputSource
{
    private const int HorizontalAction = 35;
    private const int PageLeftAction = 43;
    private const int PageRightAction = 44;
    private const int CancelAction = 94;

    public bool GetCancelButtonDown(PlayerFarming playerFarming = null)
    {
        Player player = InputManager.RewiredPlayerOf(playerFarming);
        return player != null && player.GetButtonDown(CancelAction);
    }

    public float GetHorizontalAxis(PlayerFarming playerFarming = null)
    {
        Player player = InputManager.RewiredPlayerOf(playerFarming);
        return player != null ? player.GetAxis(HorizontalAction) : 0f;
    }

    public bool GetPageNavigateLeftDown(Joystick joystick)
    {
        return OwnerPressed(joystick, PageLeftAction);
    }

    public bool GetPageNavigateRightDown(Joystick joystick)
    {
        return OwnerPressed(joystick, PageRightAction);
    }

    // Whether a Rewired player that owns the pad pressed the action.
    private static bool OwnerPressed(Joystick joystick, int actionId)
    {
        for (int i = 0; i < ReInput.players.playerCount; i++)
        {
            Player player = ReInput.players.GetPlayer(i);
            if (player != null && player.controllers.ContainsController(joystick) && player.GetButtonDown(actionId))
                return true;
        }
        return false;
    }
}
