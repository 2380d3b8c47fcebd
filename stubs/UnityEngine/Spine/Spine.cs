// Stand-in for the Spine runtime the game ships (namespace Spine): a skeleton that holds its tint and skin, the
// skins of its data, and an animation state with tracks.
using System.Collections.Generic;

namespace Spine;

public class Skeleton
{
    public Skeleton(SkeletonData data)
    {
        Data = data;
    }

    public SkeletonData Data { get; }
    public Skin Skin { get; private set; }
    public float R { get; set; } = 1f;
    public float G { get; set; } = 1f;
    public float B { get; set; } = 1f;
    public float A { get; set; } = 1f;

    public void SetSkin(Skin newSkin) => Skin = newSkin;

    // The stand-in skeleton has no bones or slots, so there is no pose to reset.
    public void SetToSetupPose()
    {
    }
}

public class SkeletonData
{
    public List<Skin> Skins { get; } = new List<Skin>();

    public Skin FindSkin(string skinName) => Skins.Find(skin => skin.Name == skinName);
}

public class Skin
{
    public Skin(string name)
    {
        Name = name;
    }

    public string Name { get; }

    // The skins whose parts were added to this one.
    public List<Skin> Skins { get; } = new List<Skin>();

    public void AddSkin(Skin skin)
    {
        if (!Skins.Contains(skin))
            Skins.Add(skin);
    }
}

public class Animation
{
    public Animation(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

public class TrackEntry
{
    public TrackEntry(Animation animation, bool loop)
    {
        Animation = animation;
        Loop = loop;
    }

    public Animation Animation { get; }
    public bool Loop { get; }
}

public class AnimationState
{
    private readonly List<TrackEntry> _tracks = new List<TrackEntry>();

    public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
    {
        while (_tracks.Count <= trackIndex)
            _tracks.Add(null);
        _tracks[trackIndex] = new TrackEntry(new Animation(animationName), loop);
        return _tracks[trackIndex];
    }

    public TrackEntry GetCurrent(int trackIndex) => trackIndex < _tracks.Count ? _tracks[trackIndex] : null;

    // Poses the skeleton from the current tracks; the stand-in skeleton has no bones, so this only reports
    // whether any track was there to apply.
    public bool Apply(Skeleton skeleton, bool force = false) => skeleton != null && _tracks.Exists(track => track != null);
}

public class EventData
{
    public EventData(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

public class Event
{
    public Event(EventData data)
    {
        Data = data;
    }

    public EventData Data { get; }
}
