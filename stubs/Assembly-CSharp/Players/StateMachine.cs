// Stand-in for the game's StateMachine (a unit's current state): only the members the plug-ins use.
using UnityEngine;

public class StateMachine : MonoBehaviour
{
    public enum State
    {
        Idle,
        Moving,
        InActive,
        Dodging,
        PerformingAttack,
        CustomAnimation,
        CustomAction0,
        CustomIdle,
        Custom,
        DebugConfig,
        Dead,
        DeathNotification,
        GameOver,
        GhostAppear,
        HeartAttack,
        Resurrecting,
        KnockBack,
        HitThrown,
        KnockOut,
        KnockedOut,
        KNOCKED_OUT,
        KNOCKED_DOWN,
        Freeze,
        BossIntro,
        FallingIntoDungeon,
        EnteringShrine,
        ExitingShrine,
        InBed,
        Sleeping,
        Meditate,
        InGoToPrayer,
        InteractingPrayer,
        Scrying,
        SinAltar,
        SpawnAnimationNoWeapon,
        Spawning,
        Spin
    }

    public bool LockStateChanges;

    private State currentState;

    public State CURRENT_STATE
    {
        get { return currentState; }
        set
        {
            if (!LockStateChanges)
                currentState = value;
        }
    }
}
