// Stand-in for the game's GameManager (the scene's game flow: runs, conversations, camera targets, timers): only the members the plug-ins use.
using System;
using System.Collections;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    private static GameManager instance;
    private CameraFollowTarget camFollowTarget;

    public CameraFollowTarget CamFollowTarget
    {
        get
        {
            if (camFollowTarget == null)
                camFollowTarget = FindObjectOfType<CameraFollowTarget>();
            return camFollowTarget;
        }
    }

    private void Awake()
    {
        instance = this;
    }

    public static GameManager GetInstance()
    {
        return instance;
    }

    public static bool IsDungeon(FollowerLocation location)
    {
        return location.ToString().StartsWith("Dungeon", StringComparison.Ordinal);
    }

    // A new run starts with the starting weapon and curse levels.
    public void NewRun()
    {
        DataManager.Instance.CurrentRunWeaponLevel = DataManager.StartingEquipmentLevel;
        DataManager.Instance.CurrentRunCurseLevel = DataManager.StartingEquipmentLevel;
    }

    public void WaitForSeconds(float seconds, Action callback)
    {
        StartCoroutine(CallAfter(seconds, callback));
    }

    private static IEnumerator CallAfter(float seconds, Action callback)
    {
        yield return new UnityEngine.WaitForSeconds(seconds);
        callback?.Invoke();
    }

    // A blocking conversation: letterbox, conversation camera, paused world and the co-op freeze.
    public void OnConversationNew(bool SetPlayerInactive, bool SnapLetterBox, bool ShowLetterBox, PlayerFarming playerFarming)
    {
        if (ShowLetterBox)
            LetterBox.Show(SnapLetterBox);
        CameraSetConversationMode(true);
        SimulationManager.Pause();
        if (CoopManager.Instance != null)
            CoopManager.Instance.OnConversationNew(SetPlayerInactive, SnapLetterBox, ShowLetterBox, playerFarming);
    }

    // The camera turns to the one who speaks.
    public void OnConversationNext(GameObject Speaker, float Zoom)
    {
        if (CamFollowTarget == null)
            return;
        CamFollowTarget.TargetCamera = Speaker;
        CamFollowTarget.targetDistance = Zoom;
    }

    public void OnConversationEnd(bool SetPlayerToIdle, bool ShowHUD)
    {
        LetterBox.Hide(false);
        CameraSetConversationMode(false);
        if (CamFollowTarget != null)
            CamFollowTarget.ResetTargetCamera(0f);
        SimulationManager.UnPause();
        if (CoopManager.Instance != null)
            CoopManager.Instance.ResetMainPlayerOnConversationEnd(SetPlayerToIdle, ShowHUD);
    }

    public void CameraSetConversationMode(bool active)
    {
        if (CamFollowTarget != null)
            CamFollowTarget.IN_CONVERSATION = active;
    }

    public void CameraSetOffset(Vector3 offset)
    {
        if (CamFollowTarget != null)
            CamFollowTarget.SetOffset(offset);
    }

    public bool CameraContains(GameObject target)
    {
        return CamFollowTarget != null && CamFollowTarget.Contains(target);
    }

    public void AddToCamera(GameObject target, float weight)
    {
        if (CamFollowTarget != null)
            CamFollowTarget.AddTarget(target, weight);
    }
}
