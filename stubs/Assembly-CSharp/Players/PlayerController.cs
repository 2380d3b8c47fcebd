// Stand-in for the game's PlayerController (PlayerFarming.playerController): damage timers, walking and movement animations.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    private float invincibleTimer;
    private float untouchableTimer;
    private float immuneToProjectilesTimer;
    private int untouchableTimerFlash;
    private const float RunSpeed = 5f;

    private void Update()
    {
        invincibleTimer = Mathf.Max(0f, invincibleTimer - Time.deltaTime);
        untouchableTimer = Mathf.Max(0f, untouchableTimer - Time.deltaTime);
        immuneToProjectilesTimer = Mathf.Max(0f, immuneToProjectilesTimer - Time.deltaTime);
        if (untouchableTimer <= 0f)
            untouchableTimerFlash = 0;
        Walk();
    }

    // A free player walks with its move axes (Rewired actions 1 = horizontal, 0 = vertical, as the plug-in binds them).
    private void Walk()
    {
        PlayerFarming player = GetComponent<PlayerFarming>();
        if (player == null || player.rewiredPlayer == null || player.state == null)
            return;
        StateMachine.State current = player.state.CURRENT_STATE;
        if (current != StateMachine.State.Idle && current != StateMachine.State.Moving)
            return;
        Vector3 move = new Vector3(player.rewiredPlayer.GetAxis(1), player.rewiredPlayer.GetAxis(0), 0f);
        player.state.CURRENT_STATE = move == Vector3.zero ? StateMachine.State.Idle : StateMachine.State.Moving;
        transform.position += move * (RunSpeed * Time.deltaTime);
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
