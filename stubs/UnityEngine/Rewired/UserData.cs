// Stand-in for Rewired's editable player setup (UserData): the player profiles the runtime players are built from.
using System.Collections.Generic;

namespace Rewired.Data;

public sealed class UserData
{
    private readonly List<PlayerProfile> profiles = new List<PlayerProfile>();

    public UserData()
    {
        // Entry 0 is the system player, then four gameplay players; the first one starts with keyboard and mouse.
        profiles.Add(new PlayerProfile(false, false));
        profiles.Add(new PlayerProfile(true, true));
        for (int i = 2; i <= 4; i++) profiles.Add(new PlayerProfile(false, false));
    }

    public int playerCount => profiles.Count;

    public void DuplicatePlayer(int sourcePlayerIndex)
    {
        profiles.Add(profiles[sourcePlayerIndex].Copy());
    }

    public PlayerProfile GetPlayer(int index)
    {
        return profiles[index];
    }
}

public sealed class PlayerProfile
{
    private bool _startPlaying = true;
    private bool _assignMouseOnStart;
    private bool _assignKeyboardOnStart;
    private bool _excludeFromControllerAutoAssignment;

    internal PlayerProfile(bool assignKeyboardOnStart, bool assignMouseOnStart)
    {
        _assignKeyboardOnStart = assignKeyboardOnStart;
        _assignMouseOnStart = assignMouseOnStart;
    }

    internal bool AssignKeyboardOnStart => _assignKeyboardOnStart;

    internal bool AssignMouseOnStart => _assignMouseOnStart;

    internal PlayerProfile Copy()
    {
        return (PlayerProfile)MemberwiseClone();
    }
}
