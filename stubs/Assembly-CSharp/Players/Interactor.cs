// Stand-in for the game's player interactor (PlayerFarming.interactor): holds the interaction the player is at.
using UnityEngine;

public class Interactor : MonoBehaviour
{
    public Interaction CurrentInteraction;
}
