// Stand-in for the game's player interactor (PlayerFarming.interactor): holds the interaction the player is at.
using UnityEngine;

public class Interactor : MonoBehaviour
{
    public Interaction CurrentInteraction;

    // Pressing interact starts the current interaction; holding it on keeps the hold progress going.
    private void Update()
    {
        PlayerFarming player = GetComponent<PlayerFarming>();
        if (CurrentInteraction == null || !CurrentInteraction.Interactable || player == null)
            return;
        if (InputManager.Gameplay.GetInteractButtonDown(player))
            CurrentInteraction.OnInteract(player.state);
        else if (InputManager.Gameplay.GetInteractButtonHeld(player))
            CurrentInteraction.OnHoldProgressDown(null, player);
    }
}
