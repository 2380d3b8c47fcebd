// Stand-in for the game's PlayerWeapon (PlayerFarming.playerWeapon): equips the player's weapon.
using UnityEngine;

public class PlayerWeapon : MonoBehaviour
{
    public int WeaponLevel;

    public void SetWeapon(EquipmentType weapon, int level)
    {
        PlayerFarming player = GetComponent<PlayerFarming>();
        if (player != null)
            player.currentWeapon = weapon;
        WeaponLevel = level;
    }
}
