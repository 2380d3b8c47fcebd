// The host example: starts the plug-ins as the game does, plugs in N joysticks (argument, default 7), runs the
// game for a few seconds and prints one line per player. A second argument names another game folder to load from.
using System;
using System.Globalization;
using UnityEngine;

int pads = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 7;
Host.LoadPlugins(args.Length > 1 ? args[1] : null);
Host.OpenBaseScene();
Host.PlugInJoysticks(pads);
FrameLoop.Run(3f);

Console.WriteLine();
Console.WriteLine($"{PlayerFarming.players.Count} player(s), playersCount = {PlayerFarming.playersCount}");
foreach (PlayerFarming player in PlayerFarming.players)
{
    var skeleton = player.Spine.skeleton;
    Console.WriteLine($"P{player.playerID + 1}  slot {player.playerID}  colour ({skeleton.R:0.##}, {skeleton.G:0.##}, {skeleton.B:0.##}, {skeleton.A:0.##})  position {player.transform.position}");
}
