// Stand-in for the game's Follower (a cult member in the world): only the members the plug-ins use.
using UnityEngine;

public class Follower : MonoBehaviour
{
    public SimpleSpineAnimator SimpleAnimator;

    private void Awake()
    {
        if (SimpleAnimator == null)
            SimpleAnimator = GetComponentInChildren<SimpleSpineAnimator>();
    }
}
