// Stand-in for Rewired's ReInput (the input library's static entry point): players, controllers, connect/disconnect events, plus the host's driving methods.
using System;
using System.Collections.Generic;
using Rewired.Data;

namespace Rewired;

public static class ReInput
{
    // The plug-in finds the player manager by the shape of this field's type.
    private static readonly PlayerManager playerManager = new PlayerManager();
    private static readonly PlayerHelper playerHelper = new PlayerHelper();
    private static readonly ControllerHelper controllerHelper = new ControllerHelper();
    private static readonly UserData data = new UserData();
    private static int nextJoystickId;

    public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;
    public static event Action<ControllerStatusChangedEventArgs> ControllerDisconnectedEvent;

    public static bool isReady { get; internal set; }

    public static UserData userData => data;

    public static PlayerHelper players => playerHelper;

    public static ControllerHelper controllers => controllerHelper;

    // Host: builds the runtime players from userData (runs the player manager's initializer).
    public static void InitializePlayers()
    {
        playerManager.Initialize();
    }

    // Host: plugs in a joystick; it belongs to no player until one takes it.
    public static Joystick ConnectJoystick(string name = null)
    {
        int id = nextJoystickId++;
        Joystick joystick = new Joystick(id, name ?? "Gamepad " + (id + 1));
        controllerHelper.joysticks.Add(joystick);
        ControllerConnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(id));
        return joystick;
    }

    // Host: unplugs a joystick; it is taken from every player that owns it.
    public static void DisconnectJoystick(Joystick joystick)
    {
        if (!controllerHelper.joysticks.Remove(joystick)) return;
        foreach (Player player in playerManager.players) player.controllers.RemoveController(joystick);
        ControllerDisconnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(joystick.id));
    }

    internal static Controller FindController(ControllerType controllerType, int controllerId)
    {
        if (controllerType == ControllerType.Keyboard) return controllerHelper.Keyboard;
        if (controllerType == ControllerType.Mouse) return controllerHelper.Mouse;
        foreach (Joystick joystick in controllerHelper.joysticks)
        {
            if (joystick.id == controllerId) return joystick;
        }
        return null;
    }

    public sealed class PlayerHelper
    {
        public int playerCount => playerManager.playerCount;

        public Player GetPlayer(int playerId)
        {
            return playerManager.GetPlayer(playerId);
        }
    }

    public sealed class ControllerHelper
    {
        internal readonly List<Joystick> joysticks = new List<Joystick>();

        public IList<Joystick> Joysticks => joysticks;

        public Keyboard Keyboard { get; } = new Keyboard();

        public Mouse Mouse { get; } = new Mouse();
    }
}

internal sealed class PlayerManager
{
    internal readonly List<Player> players = new List<Player>();

    internal int playerCount => players.Count;

    internal Player GetPlayer(int playerId)
    {
        return playerId >= 0 && playerId < players.Count ? players[playerId] : null;
    }

    // The initializer: UserData entry 0 is the system player, entries 1..n-1 become runtime players 0..n-2.
    public void Initialize()
    {
        UserData data = ReInput.userData;
        players.Clear();
        for (int i = 1; i < data.playerCount; i++)
        {
            PlayerProfile profile = data.GetPlayer(i);
            Player player = new Player(i - 1);
            if (profile.AssignKeyboardOnStart) player.controllers.hasKeyboard = true;
            if (profile.AssignMouseOnStart) player.controllers.hasMouse = true;
            players.Add(player);
        }
        ReInput.isReady = true;
    }
}
