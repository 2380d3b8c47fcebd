// Stand-in for the game's FollowerTask_GetAttention (a follower task that changes its walk animation).
public class FollowerTask_GetAttention
{
    public void Cleanup(Follower follower)
    {
        UndoStateAnimationChanges(follower);
    }

    private void UndoStateAnimationChanges(Follower follower)
    {
        SimpleSpineAnimator.AnimationData moving = follower.SimpleAnimator.GetAnimationData(StateMachine.State.Moving);
        moving.Animation = moving.DefaultAnimation;
    }
}
