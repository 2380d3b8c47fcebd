// Stand-in for the game's UnitObject (an enemy or other unit in a room): only the members the plug-ins use.
using UnityEngine;

public class UnitObject : MonoBehaviour
{
    // Which kind of enemy the unit is; the plug-ins match the name text ("Boss", "MiniBoss").
    public enum Enemy
    {
        None,
        Regular,
        MiniBoss,
        Boss
    }

    public Enemy EnemyType;
    public bool IsBoss;
    public bool CanHaveModifier = true;
    public GameObject orderIndicator;

    public Health health => GetComponent<Health>();

    // The stand-in hands out no modifiers, so a unit never carries one to remove.
    public void RemoveModifier()
    {
    }
}
