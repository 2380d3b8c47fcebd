// Stand-in for the game's Unify layer (platform users engaged per player, and the platform): only the members the plug-ins use.
using System.Collections.Generic;

namespace Unify;

public class User
{
    public User(int playerNo)
    {
        PlayerNo = playerNo;
    }

    public int PlayerNo { get; }
}

public static class UserHelper
{
    public delegate void PlayerUserChangedDelegate(int playerNo, User user);
    public delegate void PlayerGamePadChangedDelegate(int playerNo);

    public static event PlayerUserChangedDelegate OnPlayerUserChanged;
    public static event PlayerGamePadChangedDelegate OnPlayerGamePadChanged;

    private static readonly Dictionary<int, User> users = new Dictionary<int, User>();

    // The user engaged for this player; one is engaged on first request.
    public static User GetPlayer(int playerNo)
    {
        if (!users.TryGetValue(playerNo, out User user))
        {
            user = new User(playerNo);
            users[playerNo] = user;
            OnPlayerUserChanged?.Invoke(playerNo, user);
        }
        return user;
    }

    // The player's user is released, and with it the user's pad.
    public static void DisengagePlayer(int playerNo)
    {
        if (!users.Remove(playerNo))
            return;
        OnPlayerUserChanged?.Invoke(playerNo, null);
        OnPlayerGamePadChanged?.Invoke(playerNo);
    }
}

public static class UnifyManager
{
    public enum Platform
    {
        Rewired,
        UWP
    }

    public static Platform platform = Platform.Rewired;
}
