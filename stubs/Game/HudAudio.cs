// Stand-in for what a skipped opening puts back: the game's music and atmosphere (the audio manager, music and
// atmosphere cues, a scene's music settings, music regions), the camera and its positioning on the hero, the HUD
// (cameras' HUD parts, the silk spool, the bind orb frame, hide flags, HUD events), the screen fader, and the
// hero's position flag and control. Plain data: each call stores what it sets; nothing plays or draws.
using UnityEngine;
using UnityEngine.Audio;

public class MusicCue : ScriptableObject
{
    public void Preload(GameObject owner) { }
}

public class AtmosCue : ScriptableObject { }

public class AudioManager : MonoBehaviour
{
    public MusicCue CurrentMusicCue { get; private set; }

    public void ApplyMusicCue(MusicCue musicCue, float delayTime, float transitionTime, bool applySnapshot) => CurrentMusicCue = musicCue;
    public void ApplyMusicSnapshot(AudioMixerSnapshot snapshot, float delayTime, float transitionTime) { }
    public void ClearAtmosOverrides() { }
    public void ApplyAtmosCue(AtmosCue atmosCue, float transitionTime, bool markAsChanged) { }
    public static void TransitionToAtmosOverride(AudioMixerSnapshot snapshot, float transitionTime) { }
}

/// <summary>A scene's music and atmosphere settings.</summary>
public class CustomSceneManager : MonoBehaviour
{
    private MusicCue musicCue;
    private AudioMixerSnapshot musicSnapshot;
    private float musicDelayTime;
    private float musicTransitionTime;
    private AtmosCue atmosCue;
    public float transitionTime;
    public AudioMixerSnapshot atmosSnapshot;
}

public class MusicRegion : MonoBehaviour
{
    public AudioMixerSnapshot enterMusicSnapshot;
    public float enterTransitionTime;
    public MusicCue enterMusicCue;
}

public class CameraController : MonoBehaviour
{
    public static bool IsPositioningCamera { get; private set; }
    public bool HasBeenPositionedAtHero { get; private set; }
    public void PositionToHero(bool forceDirect) => HasBeenPositionedAtHero = true;
}

public class ForceCameraAspect : MonoBehaviour
{
    public void SetFovOffset(float offset, float transitionTime) { }
}

public class SilkSpool : MonoBehaviour
{
    public void DrawSpool() { }
    public void RefreshSilk() { }
}

public class BindOrbHudFrame : MonoBehaviour
{
    public void AlreadyAppeared() { }
}

public static class HudGlobalHide { public static bool IsHidden; }
public static class HudScalePositioner { public static bool IsReduced; }

/// <summary>Sends a named event to whatever listens for it.</summary>
public static class EventRegister
{
    public static void SendEvent(string eventName) { }
}

public static class ScreenFaderUtils
{
    private static Color s_colour = Color.clear;
    public static Color GetColour() => s_colour;
    public static void Fade(Color startColour, Color endColour, float duration) => s_colour = endColour;
}

public partial class GameCameras
{
    public ForceCameraAspect forceCameraAspect;
    public SilkSpool silkSpool;
    public bool IsHudVisible { get; private set; }
}

public partial class GameManager
{
    public AudioManager AudioManager { get; private set; }
    public CameraController cameraCtrl;
}

public partial class HeroController
{
    public bool isHeroInPosition;
    private void SendHeroInPosition(bool forceDirect) => isHeroInPosition = true;
    public void RegainControl() => Debug.Log("[Hero] control regained");
}
