// Stand-in for the game's PlayerController (PlayerFarming.playerController): damage timers and movement animations.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    private float invincibleTimer;
    private float untouchableTimer;
    private float immuneToProjectilesTimer;
    private int untouchableTimerFlash;

    private void Update()
    {
        invincibleTimer = Mathf.Max(0f, invincibleTimer - Time.deltaTime);
        untouchableTimer = Mathf.Max(0f, untouchableTimer - Time.deltaTime);
        immuneToProjectilesTimer = Mathf.Max(0f, immuneToProjectilesTimer - Time.deltaTime);
        if (untouchableTimer <= 0f)
            untouchableTimerFlash = 0;
    }

    public void ResetSpecificMovementAnimations()
    {
        SimpleSpineAnimator animator = GetComponentInChildren<SimpleSpineAnimator>();
        if (animator == null)
            return;
        animator.ResetAnimation(StateMachine.State.Idle);
        animator.ResetAnimation(StateMachine.State.Moving);
    }
}
