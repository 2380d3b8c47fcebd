// Stand-in for the Spine runtime's engine components the game ships (namespace Spine.Unity): the skeleton
// component on a character, the UI skeleton, and the data asset they are made from.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Spine.Unity;

public class SkeletonDataAsset : UnityEngine.Object
{
}

public class SkeletonAnimation : MonoBehaviour
{
    public SkeletonDataAsset skeletonDataAsset;
    public float timeScale = 1f;
    public bool UseDeltaTime = true;
    public Dictionary<Material, Material> CustomMaterialOverride = new Dictionary<Material, Material>();

    // Made for this component on first use. A copy made by Instantiate has another instance id and makes its own,
    // so copies never share one skeleton or animation state.
    private Skeleton _skeleton;
    private AnimationState _state;
    private int _madeFor;

    public Skeleton skeleton
    {
        get { Make(); return _skeleton; }
        set { Make(); _skeleton = value; }
    }

    public AnimationState AnimationState
    {
        get { Make(); return _state; }
    }

    private void Make()
    {
        if (_madeFor == GetInstanceID())
            return;
        _madeFor = GetInstanceID();
        _skeleton = new Skeleton(new SkeletonData());
        _state = new AnimationState();
    }

    // Poses the skeleton from the current animation (track time is not modelled by the stand-in).
    public void Update(float deltaTime)
    {
        AnimationState.Apply(skeleton);
    }
}

public class SkeletonGraphic : Graphic
{
    private Skeleton _skeleton;
    private int _madeFor;

    public Skeleton Skeleton
    {
        get
        {
            if (_madeFor != GetInstanceID())
            {
                _madeFor = GetInstanceID();
                _skeleton = new Skeleton(new SkeletonData());
            }
            return _skeleton;
        }
    }
}
