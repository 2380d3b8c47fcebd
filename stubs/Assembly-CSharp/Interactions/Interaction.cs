// Stand-in for the game's Interaction (base of every world interaction): only the members the plug-ins use.
using UnityEngine;

public class Interaction : MonoBehaviour
{
    public StateMachine state;
    public PlayerFarming playerFarming;
    public bool Interactable = true;
    public bool SecondaryInteractable = true;
    public bool HasChanged;
    public bool FreezeCoopPlayersOnHoldToInteract = true;
    public bool allowMultipleInteractors;

    public bool CanMultiplePlayersInteract
    {
        get { return allowMultipleInteractors; }
    }

    // Records who interacts: the interacting player's state machine and the player on it.
    public virtual void OnInteract(StateMachine state)
    {
        this.state = state;
        playerFarming = state != null ? state.GetComponent<PlayerFarming>() : null;
    }

    // While one player holds the interact button, the other co-op players are frozen unless the
    // interaction lets them go on.
    public virtual void OnHoldProgressDown(Indicator indicator, PlayerFarming playerFarming)
    {
        if (!FreezeCoopPlayersOnHoldToInteract || PlayerFarming.players == null)
            return;
        foreach (PlayerFarming other in PlayerFarming.players)
        {
            if (other != null && other != playerFarming && other.state != null)
                other.state.CURRENT_STATE = StateMachine.State.InActive;
        }
    }

    // The prompt stops showing for that player; HasChanged makes it redraw.
    public void EndIndicateHighlighted(PlayerFarming playerFarming)
    {
        HasChanged = true;
    }
}
