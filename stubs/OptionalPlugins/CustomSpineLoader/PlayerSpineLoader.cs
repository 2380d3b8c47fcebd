// Stand-in for the optional CustomSpineLoader plug-in (GUID InfernoDragon0.cotl.CustomSpineLoader): the plug-in and
// the fleece index it keeps for player one, which the first plug-in's CustomSpineCompatibility reads by name.
using BepInEx;

namespace CustomSpineLoader.SpineLoaderHelper;

[BepInPlugin("InfernoDragon0.cotl.CustomSpineLoader", "CustomSpineLoader", "1.0.0")]
public class CustomSpineLoaderPlugin : BaseUnityPlugin
{
}

public static class PlayerSpineLoader
{
    // Player one's chosen fleece; -1 when none is chosen.
    public static int currentFleeceIndexP1 = -1;
}
