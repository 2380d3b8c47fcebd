// Stand-in for the game's Indicator (the on-screen prompt of an interaction): the plug-ins use it only as a parameter type.
using UnityEngine;

public class Indicator : MonoBehaviour
{
}
