// Stand-in for the game's SimpleSpineAnimator (plays the Spine animation that matches a unit's state).
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;

public class SimpleSpineAnimator : MonoBehaviour
{
    public class AnimationData
    {
        public StateMachine.State State;
        public string Animation;
        public string DefaultAnimation;
    }

    public List<AnimationData> Animations = new List<AnimationData>
    {
        new AnimationData { State = StateMachine.State.Idle, Animation = "idle", DefaultAnimation = "idle" },
        new AnimationData { State = StateMachine.State.Moving, Animation = "moving", DefaultAnimation = "moving" }
    };

    private StateMachine stateMachine;
    private SkeletonAnimation skeletonAnimation;
    private bool hasPlayed;
    private StateMachine.State playedState;

    private void Awake()
    {
        stateMachine = GetComponentInParent<StateMachine>();
        skeletonAnimation = GetComponent<SkeletonAnimation>();
    }

    private void Update()
    {
        if (stateMachine != null && (!hasPlayed || stateMachine.CURRENT_STATE != playedState))
            UpdateAnimFromState();
    }

    public AnimationData GetAnimationData(StateMachine.State state)
    {
        foreach (AnimationData data in Animations)
        {
            if (data.State == state)
                return data;
        }
        return null;
    }

    public void ChangeStateAnimation(StateMachine.State state, string animation)
    {
        AnimationData data = GetAnimationData(state);
        if (data == null)
        {
            data = new AnimationData { State = state, DefaultAnimation = animation };
            Animations.Add(data);
        }
        data.Animation = animation;
        if (stateMachine != null && stateMachine.CURRENT_STATE == state)
            UpdateAnimFromState();
    }

    public void ResetAnimation(StateMachine.State state)
    {
        ChangeStateAnimation(state, GetAnimationData(state)?.DefaultAnimation);
    }

    private void UpdateAnimFromState()
    {
        if (stateMachine == null)
            return;
        playedState = stateMachine.CURRENT_STATE;
        hasPlayed = true;
        AnimationData data = GetAnimationData(playedState);
        if (data == null || string.IsNullOrEmpty(data.Animation) || skeletonAnimation == null || skeletonAnimation.AnimationState == null)
            return;
        skeletonAnimation.AnimationState.SetAnimation(0, data.Animation, true);
    }
}
