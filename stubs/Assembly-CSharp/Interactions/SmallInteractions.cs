// Stand-in for the game's smaller interactions (building, revive, heart pickups, follower/cauldron/kitchen/repair, DLC shrine): only the members the plug-ins use.
using System.Collections.Generic;
using Lamb.UI;
using Lamb.UI.FollowerInteractionWheel;
using UnityEngine;

// A building site; several players may build at once only when the interaction allows it.
public class Interaction_PlayerBuild : Interaction
{
    public List<PlayerFarming> Builders = new List<PlayerFarming>();

    public override void OnInteract(StateMachine state)
    {
        PlayerFarming player = state != null ? state.GetComponent<PlayerFarming>() : null;
        if (player == null || Builders.Contains(player))
            return;
        if (Builders.Count > 0 && !CanMultiplePlayersInteract)
            return;
        base.OnInteract(state);
        Builders.Add(player);
    }
}

public class Interaction_PlayerBuildProject : Interaction
{
}

// Sits on a downed co-op player; enabled while that player waits to be revived.
public class Interaction_CoopRevive : Interaction
{
}

public class Interaction_HeartPickupBase : Interaction
{
    public enum HeartPickupType
    {
        SPIRIT_HEART
    }
}

// Opens the follower's command wheel for the interacting player.
public class interaction_FollowerInteraction : Interaction
{
    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        UIManager.Instance.ShowFollowerInteractionWheel(GetComponent<Follower>(), new List<CommandItem>(), playerFarming);
    }
}

// Cooking a meal plays the cooking timing minigame.
public class Interaction_Cauldron : Interaction
{
    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        GameObject minigame = new GameObject("CookingMinigame", typeof(RectTransform));
        minigame.transform.SetParent(UIManager.Instance.transform, false);
        minigame.AddComponent<UICookingMinigameOverlayController>().Initialise(new StructuresData(), this);
    }
}

// Repairing plays the repair timing minigame.
public class Interaction_RepairStructure : Interaction
{
    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        GameObject minigame = new GameObject("RepairMinigame", typeof(RectTransform));
        minigame.transform.SetParent(UIManager.Instance.transform, false);
        minigame.AddComponent<UIRebuildBedMinigameOverlayController>().Initialise(new StructuresData(), this);
    }
}

// The kitchen: ShowMenu opens its menu, CookAll cooks every queued meal for the main player.
public class Interaction_Kitchen : Interaction
{
    public int QueuedMeals;
    public int CookedMeals;
    public PlayerFarming CookedFor;

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        ShowMenu();
    }

    public void ShowMenu()
    {
        UIManager.Instance.ShowKitchenMenu();
    }

    public void CookAll()
    {
        PlayerFarming player = PlayerFarming.Instance;
        CookedMeals += QueuedMeals;
        QueuedMeals = 0;
        CookedFor = player;
    }
}

// The DLC shrine plays an animation on the player using it; playerAnimsSet marks, per player slot, who has it set.
public class Interaction_DLCShrine : Interaction
{
    private int[] playerAnimsSet = new int[2];

    private void Update()
    {
        for (int i = 0; i < PlayerFarming.players.Count; i++)
            playerAnimsSet[i] = PlayerFarming.players[i] == playerFarming ? 1 : 0;
    }

    private void OnDisable()
    {
        for (int i = 0; i < PlayerFarming.players.Count; i++)
            playerAnimsSet[i] = 0;
    }
}
