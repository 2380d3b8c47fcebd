// Stand-in for the game's AnimationAdorationUI (the adoration bar shown over an animal): only the members the plug-ins use.
using UnityEngine;

public class AnimationAdorationUI : MonoBehaviour
{
    public void Hide(bool instant)
    {
        Debug.LogError("Hide adoration");
        gameObject.SetActive(false);
    }
}
