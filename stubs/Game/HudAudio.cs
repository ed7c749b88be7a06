// Stand-in for what a skipped opening puts back: the game's music and atmosphere (the audio manager, music and
// atmosphere cues, a scene's music settings, music regions), the camera and its positioning on the hero, the HUD
// (cameras' HUD parts, the silk spool, the bind orb frame, hide flags, HUD events), the screen fader, the hero's
// position flag and control, and the first room's tutorial parts (its state machines and music settings).
// Plain data: the audio manager, the camera controller and the fader only record what they are given; the other
// calls do nothing; nothing plays or draws.
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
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
    public AtmosCue CurrentAtmosCue { get; private set; }

    public void ApplyMusicCue(MusicCue musicCue, float delayTime, float transitionTime, bool applySnapshot) => CurrentMusicCue = musicCue;
    public void ApplyMusicSnapshot(AudioMixerSnapshot snapshot, float delayTime, float transitionTime) { }
    public void ClearAtmosOverrides() { }
    public void ApplyAtmosCue(AtmosCue atmosCue, float transitionTime, bool markAsChanged) => CurrentAtmosCue = atmosCue;
    public static void TransitionToAtmosOverride(AudioMixerSnapshot snapshot, float transitionTime) { }
}

/// <summary>A scene's music and atmosphere settings.</summary>
public class CustomSceneManager : MonoBehaviour
{
    internal MusicCue musicCue;
    internal AudioMixerSnapshot musicSnapshot;
    internal float musicDelayTime;
    internal float musicTransitionTime;
    internal AtmosCue atmosCue;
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

/// <summary>Tut_01's parts: the fight's two "Control" state machines, the one that raises the moss music, and the
/// room's music and atmosphere settings.</summary>
internal static class TutorialRoom
{
    internal static void Build()
    {
        StateMachine("Tutorial Fight", "Control", "Hornet Down", "End");
        StateMachine("Tutorial Wake", "Control", "Weak Start", "Resume");
        var music = StateMachine("Moss Music", "Music", "Idle", "Moss Music Up");
        music.Fsm.GetState("Moss Music Up").Actions = new FsmStateAction[] { new ApplyMusicCue { musicCue = { Value = Cue<MusicCue>("Moss Music") } } };
        var scene = new GameObject("_SceneManager").AddComponent<CustomSceneManager>();
        scene.musicCue = Cue<MusicCue>("Tut_01 Music");
        scene.atmosCue = Cue<AtmosCue>("Tut_01 Atmos");
    }

    /// <summary>A state machine with the given states that starts in the first.</summary>
    private static PlayMakerFSM StateMachine(string objectName, string fsmName, params string[] states)
    {
        var fsm = new GameObject(objectName).AddComponent<PlayMakerFSM>();
        fsm.FsmName = fsmName;
        foreach (var state in states) fsm.Fsm.States.Add(new FsmState { Name = state });
        fsm.Fsm.StartState = states[0];
        return fsm;
    }

    private static T Cue<T>(string name) where T : ScriptableObject, new()
    {
        var cue = ScriptableObject.CreateInstance<T>();
        cue.name = name;
        return cue;
    }
}
