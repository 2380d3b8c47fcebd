// Stand-in for the game's DataManager (the save data of the current game): only the members the plug-ins use.
using System.Collections.Generic;

public class DataManager
{
    public static DataManager Instance = new DataManager();
    public static int StartingEquipmentLevel;

    public int CurrentRunWeaponLevel;
    public int CurrentRunCurseLevel;
    public int PlayerFleece;
    public bool PleasureRevealed;
    public bool PleasureDoctrineEnabled;
    public List<FollowerLocation> BossesCompleted = new List<FollowerLocation>();
    // One following ranch animal per player; the game has room for two players.
    public StructuresData.Ranchable_Animal[] FollowingPlayerAnimals = new StructuresData.Ranchable_Animal[2];
}
