// Stand-in for the game's ranch animals (Interaction_Ranchable), the DLC furnace they can be fed into and its drop-off point: only the members the plug-ins use.
using UnityEngine;

public class Interaction_DropOffItem : Interaction
{
    public bool IsOn;
    public bool InProximity;
    public bool WillAccept;

    public void SetOnState(bool on)
    {
        IsOn = on;
    }

    public void SetDropOffState(bool inProximity, bool willAccept)
    {
        InProximity = inProximity;
        WillAccept = willAccept;
    }
}

public class Interaction_DLCFurnace : Interaction
{
    public Interaction_DropOffItem dropOffAnimalFurnace;
    public float Fuel;
    public float FuelCapacity = 1f;

    public bool CanAddFuel()
    {
        return Fuel < FuelCapacity;
    }
}

public class Interaction_Ranchable : Interaction
{
    public enum State
    {
        Default,
        Following,
        TamperingWithFurnace
    }

    public StructuresData.Ranchable_Animal Animal;
    public Interaction_DLCFurnace furnace;
    private State currentState;

    // Tampering with the furnace lights its drop-off point while the furnace takes fuel.
    public State CurrentState
    {
        get { return currentState; }
        set
        {
            currentState = value;
            if (furnace != null)
            {
                bool on = value == State.TamperingWithFurnace && furnace.CanAddFuel();
                furnace.dropOffAnimalFurnace.SetOnState(on);
            }
        }
    }

    // A following animal's label names the player leading it; near the furnace the drop-off point shows whether it would be taken.
    public string GetLabel()
    {
        if (CurrentState != State.Following)
            return "Lead";
        string owner = " (P" + (playerFarming.playerID + 1) + ")";
        if (furnace != null)
        {
            bool accept = furnace.CanAddFuel();
            furnace.dropOffAnimalFurnace.SetDropOffState(true, accept);
            return (accept ? "Feed furnace" : "Release") + owner;
        }
        return "Release" + owner;
    }

    // Leads the animal, feeds it to a furnace that takes fuel, or lets it go.
    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        if (CurrentState != State.Following)
        {
            StartFollowingPlayer();
            return;
        }
        if (furnace != null)
        {
            bool accept = furnace.CanAddFuel();
            furnace.dropOffAnimalFurnace.SetDropOffState(false, accept);
            if (accept)
            {
                furnace.Fuel += 1f;
                EndFollowingPlayer();
                gameObject.SetActive(false);
                return;
            }
        }
        EndFollowingPlayer();
    }

    // The animal becomes this player's following animal (one slot per player).
    public void StartFollowingPlayer()
    {
        if (playerFarming == null)
            return;
        DataManager.Instance.FollowingPlayerAnimals[playerFarming.playerID] = Animal;
        CurrentState = State.Following;
    }

    public void EndFollowingPlayer()
    {
        if (playerFarming != null && DataManager.Instance.FollowingPlayerAnimals[playerFarming.playerID] == Animal)
            DataManager.Instance.FollowingPlayerAnimals[playerFarming.playerID] = null;
        CurrentState = State.Default;
    }

    // A following animal breaks loose when forced to, or when its player's slot no longer holds it.
    public void CheckBreakingOut(bool force)
    {
        if (CurrentState != State.Following || playerFarming == null)
            return;
        if (force || DataManager.Instance.FollowingPlayerAnimals[playerFarming.playerID] != Animal)
            EndFollowingPlayer();
    }
}
