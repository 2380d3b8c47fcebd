// Stand-in for the game's FollowerLocation (where the party is; the type of PlayerFarming.Location).
public enum FollowerLocation
{
    Base,
    Church,
    Dungeon1_1
}
