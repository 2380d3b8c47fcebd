// Stand-in for the game's CameraManager (holds the main camera): only the members the plug-ins use.
using UnityEngine;

public class CameraManager : MonoBehaviour
{
    public static CameraManager instance;
    public Camera CameraRef;

    private void Awake()
    {
        instance = this;
        if (CameraRef == null)
            CameraRef = GetComponent<Camera>();
    }
}
