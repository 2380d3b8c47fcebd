// Stand-in for the game's Interaction_WeaponSelectionPodium (a podium offering a weapon or a curse at a run's start): only the members the plug-ins use.
using System.Collections.Generic;
using UnityEngine;

public class Interaction_WeaponSelectionPodium : Interaction
{
    public enum Types
    {
        Weapon,
        Curse
    }

    public static List<Interaction_WeaponSelectionPodium> Podiums = new List<Interaction_WeaponSelectionPodium>();

    public Types Type;
    public EquipmentType TypeOfWeapon;
    public int WeaponLevel;
    public bool IncreaseWeaponLevel;
    public bool LambOnly;
    public bool GoatOnly;
    public bool DestroyOtherWeaponInCoop;
    public bool DoorsOpen;
    public bool Used;
    private bool activated;
    private bool isCoopPodium;
    private Interaction_WeaponSelectionPodium CoopPodium;
    private Interaction_WeaponSelectionPodium TwinPodium;
    private bool initialDungeonEnter;
    private bool coopInitialDungeonEnterSet;
    private Interaction_WeaponSelectionPodium[] otherWeaponOptions = new Interaction_WeaponSelectionPodium[0];

    public bool WeaponTaken { get; private set; }

    private void OnEnable()
    {
        if (!Podiums.Contains(this))
            Podiums.Add(this);
    }

    private void OnDisable()
    {
        Podiums.Remove(this);
    }

    public void SetWeapon(int level)
    {
        Type = Types.Weapon;
        if (TypeOfWeapon == EquipmentType.None)
            TypeOfWeapon = EquipmentType.Sword;
        WeaponLevel = level;
        HasChanged = true;
    }

    public void SetCurse(int level)
    {
        Type = Types.Curse;
        WeaponLevel = level;
        HasChanged = true;
    }

    // The player takes the offered weapon or curse; the podium's twin in co-op loses its own.
    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        PlayerFarming player = playerFarming;
        if (player == null || WeaponTaken || activated || !Interactable)
            return;
        if ((LambOnly && !player.isLamb) || (GoatOnly && player.isLamb))
            return;
        activated = true;
        int level = IncreaseWeaponLevel ? WeaponLevel + 1 : WeaponLevel;
        if (Type == Types.Weapon)
            player.playerWeapon.SetWeapon(TypeOfWeapon, level);
        else
            player.playerSpells.SetSpell(TypeOfWeapon, level);
        Used = true;
        SetWeaponInactive();
        if (isCoopPodium || DestroyOtherWeaponInCoop)
        {
            foreach (Interaction_WeaponSelectionPodium other in otherWeaponOptions)
            {
                if (other != null && other != this)
                    other.SetWeaponInactive();
            }
            if (DestroyOtherWeaponInCoop && TwinPodium != null)
                TwinPodium.SetWeaponInactive();
        }
        TryToOpenDoors();
    }

    public void SetWeaponInactive()
    {
        WeaponTaken = true;
        Interactable = false;
        SecondaryInteractable = false;
        HasChanged = true;
    }

    // The room's doors open once every podium has given out its item.
    private void TryToOpenDoors()
    {
        foreach (Interaction_WeaponSelectionPodium podium in Podiums)
        {
            if (podium != null && !podium.WeaponTaken)
                return;
        }
        DoorsOpen = true;
    }
}
