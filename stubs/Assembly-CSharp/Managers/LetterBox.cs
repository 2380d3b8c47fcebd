// Stand-in for the game's LetterBox (the cinematic bars shown during cutscenes and conversations): only the members the plug-ins use.
public static class LetterBox
{
    public static bool IsPlaying { get; private set; }

    public static void Show(bool snap)
    {
        IsPlaying = true;
    }

    public static void Hide(bool snap)
    {
        IsPlaying = false;
    }
}
