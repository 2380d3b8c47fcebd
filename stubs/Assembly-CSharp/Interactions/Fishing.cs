// Stand-in for the game's fishing spot (Interaction_Fishing) and the fish in it (Fishable), made for two players: only the members the plug-ins use.
using System.Collections;
using UnityEngine;

public class Interaction_Fishing : Interaction
{
    public Fishable fishable;
    private bool[] playerFishing = new bool[2];

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        StartCoroutine(WaitForPlayersToArriveIE());
    }

    // Every player present comes to the spot and fishes.
    private IEnumerator WaitForPlayersToArriveIE()
    {
        for (int i = 0; i < PlayerFarming.players.Count; i++)
            playerFishing[i] = true;
        yield return null;
        StartCoroutine(BeganFishingIE());
    }

    private IEnumerator BeganFishingIE()
    {
        yield return null;
        StartCoroutine(CastLineIE());
    }

    // Each fishing player's hook lands near the fish.
    private IEnumerator CastLineIE()
    {
        yield return null;
        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            if (playerFishing[i] && fishable != null)
                fishable.HookLanded(PlayerFarming.players[i]);
        }
    }

    private void Update()
    {
        for (int i = 0; i < PlayerFarming.players.Count; i++)
            UpdatePlayer(i);
    }

    // A player stops fishing once the fish is caught: with it when it took their hook, without it otherwise.
    private void UpdatePlayer(int playerIndex)
    {
        if (playerIndex >= PlayerFarming.players.Count || !playerFishing[playerIndex])
            return;
        if (fishable == null || fishable.CaughtBy == null)
            return;
        playerFishing[playerIndex] = false;
        if (fishable.CaughtBy == PlayerFarming.players[playerIndex])
            StartCoroutine(FishCaughtIE(playerIndex));
        else
            StartCoroutine(NoCatch(playerIndex));
    }

    private IEnumerator FishCaughtIE(int playerIndex)
    {
        yield return null;
        Debug.Log("Fish caught by player " + playerIndex + " of " + PlayerFarming.players.Count);
    }

    private IEnumerator NoCatch(int playerIndex)
    {
        yield return null;
        Debug.Log("No catch for player " + playerIndex + " of " + PlayerFarming.players.Count);
    }
}

public class Fishable : MonoBehaviour
{
    public PlayerFarming CaughtBy;
    private bool[] hookInWater = new bool[2];

    public void HookLanded(PlayerFarming playerFarming)
    {
        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            if (PlayerFarming.players[i] == playerFarming)
                hookInWater[i] = true;
        }
    }

    // The fish takes the first hook in the water.
    private void Update()
    {
        if (CaughtBy != null)
            return;
        for (int i = 0; i < PlayerFarming.playersCount; i++)
        {
            if (hookInWater[i])
            {
                hookInWater[i] = false;
                CaughtBy = PlayerFarming.players[i];
                return;
            }
        }
    }
}
