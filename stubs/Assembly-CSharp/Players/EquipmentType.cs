// Stand-in for the game's EquipmentType (weapon and curse kinds): only the values the plug-ins use.
public enum EquipmentType
{
    None,
    Sword
}
