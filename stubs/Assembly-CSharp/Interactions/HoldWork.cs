// Stand-in for the game's hold-to-work interactions (clearing rubble, woodcutting, berries, toxic waste): only the members the plug-ins use.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Rubble the players clear by holding interact; it is gone once Progress reaches 1 and its last worker has let go.
public class Interaction_PlayerClearRubble : Interaction
{
    public bool RequireUseOthersFirst;
    public float Progress;
    private bool[] buttonDown = new bool[2];
    private List<PlayerFarming> activatingPlayers = new List<PlayerFarming>();

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        if (RequireUseOthersFirst)
            return;
        PlayerFarming player = playerFarming;
        if (player == null || activatingPlayers.Contains(player))
            return;
        activatingPlayers.Add(player);
        StartCoroutine(DoBuild(player));
    }

    // A working player keeps the button down for as long as they stay in the work state and hold interact.
    private void Update()
    {
        for (int i = activatingPlayers.Count - 1; i >= 0; i--)
        {
            PlayerFarming player = activatingPlayers[i];
            buttonDown[PlayerFarming.players.IndexOf(player)] = player.state.CURRENT_STATE == StateMachine.State.Custom
                && InputManager.Gameplay.GetInteractButtonHeld(player);
        }
    }

    private IEnumerator DoBuild(PlayerFarming player)
    {
        player.state.CURRENT_STATE = StateMachine.State.Custom;
        buttonDown[PlayerFarming.players.IndexOf(player)] = true;
        while (buttonDown[PlayerFarming.players.IndexOf(player)] && Progress < 1f)
        {
            Progress += Time.deltaTime;
            yield return null;
        }
        buttonDown[PlayerFarming.players.IndexOf(player)] = false;
        activatingPlayers.Remove(player);
        if (player.state.CURRENT_STATE == StateMachine.State.Custom)
            player.state.CURRENT_STATE = StateMachine.State.Idle;
        if (Progress >= 1f && activatingPlayers.Count == 0)
            gameObject.SetActive(false);
    }
}

// A tree the players chop by holding interact; it is gone once Progress reaches 1 and its last worker has let go.
public class Interaction_Woodcutting : Interaction
{
    public float Progress;
    private bool[] buttonDown = new bool[2];
    private List<PlayerFarming> activatingPlayers = new List<PlayerFarming>();

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        PlayerFarming player = playerFarming;
        if (player == null || activatingPlayers.Contains(player))
            return;
        activatingPlayers.Add(player);
        StartCoroutine(DoWoodCutting(player));
    }

    // A working player keeps the button down for as long as they stay in the work state and hold interact.
    private void Update()
    {
        for (int i = activatingPlayers.Count - 1; i >= 0; i--)
        {
            PlayerFarming player = activatingPlayers[i];
            buttonDown[PlayerFarming.players.IndexOf(player)] = player.state.CURRENT_STATE == StateMachine.State.Custom
                && InputManager.Gameplay.GetInteractButtonHeld(player);
        }
    }

    private IEnumerator DoWoodCutting(PlayerFarming player)
    {
        player.state.CURRENT_STATE = StateMachine.State.Custom;
        buttonDown[PlayerFarming.players.IndexOf(player)] = true;
        while (buttonDown[PlayerFarming.players.IndexOf(player)] && Progress < 1f)
        {
            Progress += Time.deltaTime;
            yield return null;
        }
        buttonDown[PlayerFarming.players.IndexOf(player)] = false;
        activatingPlayers.Remove(player);
        if (player.state.CURRENT_STATE == StateMachine.State.Custom)
            player.state.CURRENT_STATE = StateMachine.State.Idle;
        if (Progress >= 1f && activatingPlayers.Count == 0)
            gameObject.SetActive(false);
    }
}

// Wooden rubble the players chop by holding interact; it is gone once Progress reaches 1 and its last worker has let go.
public class Interaction_WoodcuttingRubble : Interaction
{
    public float Progress;
    private bool[] buttonDown = new bool[2];
    private List<PlayerFarming> activatingPlayers = new List<PlayerFarming>();

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        PlayerFarming player = playerFarming;
        if (player == null || activatingPlayers.Contains(player))
            return;
        activatingPlayers.Add(player);
        StartCoroutine(DoWoodCutting(player));
    }

    // A working player keeps the button down for as long as they stay in the work state and hold interact.
    private void Update()
    {
        for (int i = activatingPlayers.Count - 1; i >= 0; i--)
        {
            PlayerFarming player = activatingPlayers[i];
            buttonDown[PlayerFarming.players.IndexOf(player)] = player.state.CURRENT_STATE == StateMachine.State.Custom
                && InputManager.Gameplay.GetInteractButtonHeld(player);
        }
    }

    private IEnumerator DoWoodCutting(PlayerFarming player)
    {
        player.state.CURRENT_STATE = StateMachine.State.Custom;
        buttonDown[PlayerFarming.players.IndexOf(player)] = true;
        while (buttonDown[PlayerFarming.players.IndexOf(player)] && Progress < 1f)
        {
            Progress += Time.deltaTime;
            yield return null;
        }
        buttonDown[PlayerFarming.players.IndexOf(player)] = false;
        activatingPlayers.Remove(player);
        if (player.state.CURRENT_STATE == StateMachine.State.Custom)
            player.state.CURRENT_STATE = StateMachine.State.Idle;
        if (Progress >= 1f && activatingPlayers.Count == 0)
            gameObject.SetActive(false);
    }
}

// A berry bush the players pick by holding interact; it is picked once Progress reaches 1 and its last picker has let go.
public class Interaction_Berries : Interaction
{
    public float Progress;
    private bool[] buttonDown = new bool[2];
    private List<PlayerFarming> activatingPlayers = new List<PlayerFarming>();

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        PlayerFarming player = playerFarming;
        if (player == null || activatingPlayers.Contains(player))
            return;
        activatingPlayers.Add(player);
        StartCoroutine(PickBerries(player));
    }

    // A working player keeps the button down for as long as they stay in the work state and hold interact.
    private void Update()
    {
        for (int i = activatingPlayers.Count - 1; i >= 0; i--)
        {
            PlayerFarming player = activatingPlayers[i];
            buttonDown[PlayerFarming.players.IndexOf(player)] = player.state.CURRENT_STATE == StateMachine.State.Custom
                && InputManager.Gameplay.GetInteractButtonHeld(player);
        }
    }

    private IEnumerator PickBerries(PlayerFarming player)
    {
        player.state.CURRENT_STATE = StateMachine.State.Custom;
        buttonDown[PlayerFarming.players.IndexOf(player)] = true;
        while (buttonDown[PlayerFarming.players.IndexOf(player)] && Progress < 1f)
        {
            Progress += Time.deltaTime;
            yield return null;
        }
        buttonDown[PlayerFarming.players.IndexOf(player)] = false;
        activatingPlayers.Remove(player);
        if (player.state.CURRENT_STATE == StateMachine.State.Custom)
            player.state.CURRENT_STATE = StateMachine.State.Idle;
        if (Progress >= 1f && activatingPlayers.Count == 0)
            gameObject.SetActive(false);
    }
}

// Toxic waste the players clean by holding interact; it is gone once Progress reaches 1 and its last worker has let go.
public class Interaction_ClearToxicWaste : Interaction
{
    public float Progress;
    private bool[] buttonDown = new bool[2];
    private List<PlayerFarming> activatingPlayers = new List<PlayerFarming>();

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        PlayerFarming player = playerFarming;
        if (player == null || activatingPlayers.Contains(player))
            return;
        activatingPlayers.Add(player);
        StartCoroutine(DoClean(player));
    }

    // A working player keeps the button down for as long as they stay in the work state and hold interact.
    private void Update()
    {
        for (int i = activatingPlayers.Count - 1; i >= 0; i--)
        {
            PlayerFarming player = activatingPlayers[i];
            buttonDown[PlayerFarming.players.IndexOf(player)] = player.state.CURRENT_STATE == StateMachine.State.Custom
                && InputManager.Gameplay.GetInteractButtonHeld(player);
        }
    }

    private IEnumerator DoClean(PlayerFarming player)
    {
        player.state.CURRENT_STATE = StateMachine.State.Custom;
        buttonDown[PlayerFarming.players.IndexOf(player)] = true;
        while (buttonDown[PlayerFarming.players.IndexOf(player)] && Progress < 1f)
        {
            Progress += Time.deltaTime;
            yield return null;
        }
        buttonDown[PlayerFarming.players.IndexOf(player)] = false;
        activatingPlayers.Remove(player);
        if (player.state.CURRENT_STATE == StateMachine.State.Custom)
            player.state.CURRENT_STATE = StateMachine.State.Idle;
        if (Progress >= 1f && activatingPlayers.Count == 0)
            gameObject.SetActive(false);
    }
}
