// Stand-in for the game's Ritual (the cult's rituals): only the members the plug-ins use.
using System.Collections.Generic;

public class Ritual
{
    public static List<Follower> FollowerToAttendSermon = new List<Follower>();
}
