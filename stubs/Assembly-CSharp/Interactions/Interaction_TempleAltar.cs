// Stand-in for the game's Interaction_TempleAltar (the temple altar and its ritual/sermon menu): only the members the plug-ins use.
using System;
using System.Collections;
using UnityEngine;

public class Interaction_TempleAltar : Interaction
{
    public GameObject Menu;
    private bool Activated;
    private bool Activating;
    private bool CoopPlayerFrozen;
    private bool Interacted;
    private Collider2D Collider;
    private UpgradeSystem.Type ForceRitual;

    private void Awake()
    {
        Collider = GetComponent<Collider2D>();
    }

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        if (Activated || Activating)
            return;
        Activating = true;
        Interacted = true;
        if (Collider != null)
            Collider.enabled = false;
        if (state != null)
            state.CURRENT_STATE = StateMachine.State.InActive;
        // The other co-op players walk to their prayer spots.
        foreach (PlayerFarming other in PlayerFarming.players)
        {
            if (other == playerFarming || other.state == null)
                continue;
            other.GoToAndStopping = true;
            other.state.CURRENT_STATE = StateMachine.State.InGoToPrayer;
        }
        StartCoroutine(TryOnboardSin(() => StartCoroutine(DelayMenu())));
    }

    // The sin onboarding plays once, before the first menu; the callback then opens the menu.
    private IEnumerator TryOnboardSin(Action callback)
    {
        if (DataManager.Instance != null && !DataManager.Instance.PleasureRevealed)
        {
            yield return null;
            DataManager.Instance.PleasureRevealed = true;
        }
        callback?.Invoke();
    }

    // Opens the menu one frame later; the other co-op players, arrived, are held in prayer meanwhile.
    private IEnumerator DelayMenu()
    {
        yield return null;
        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            PlayerFarming other = PlayerFarming.players[i];
            if (other == playerFarming || other.state == null)
                continue;
            other.GoToAndStopping = false;
            other.state.CURRENT_STATE = StateMachine.State.InteractingPrayer;
            other.state.LockStateChanges = true;
            CoopPlayerFrozen = true;
        }
        Activating = false;
        Activated = true;
        if (Menu != null)
            Menu.SetActive(true);
    }

    public void DoCancel()
    {
        if (Menu != null)
            Menu.SetActive(false);
        if (CoopPlayerFrozen)
        {
            for (int i = 0; i < PlayerFarming.players.Count; i++)
            {
                PlayerFarming other = PlayerFarming.players[i];
                if (other == playerFarming || other.state == null)
                    continue;
                other.state.LockStateChanges = false;
                other.state.CURRENT_STATE = StateMachine.State.Idle;
            }
            CoopPlayerFrozen = false;
        }
        Activated = false;
        Activating = false;
        Interacted = false;
        if (Collider != null)
            Collider.enabled = true;
        if (state != null)
            state.CURRENT_STATE = StateMachine.State.Idle;
        ResetSprite(false);
    }

    // Runs the chosen (or forced) ritual: the menu closes and the ritual is logged.
    public void DoRitual()
    {
        if (Menu != null)
            Menu.SetActive(false);
        Activated = false;
        Debug.Log("Temple altar ritual: " + ForceRitual);
    }

    private void ResetSprite(bool activated)
    {
        HasChanged = true;
    }
}
