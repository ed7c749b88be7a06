// Stand-in for the game's process and play state: the GameManager (game state, profile, new game), PlayerData
// (named bools and ints), the opening cutscene scene, and the first gameplay room with the hero, the cameras and
// the tutorial's state machines and music settings (HudAudio.cs). Plain; the
// scenes are registered with the engine stand-in by GameScenes.Register, which the host calls at start.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GlobalEnums;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GlobalEnums
{
    public enum GameState { INACTIVE, MAIN_MENU, LOADING, ENTERING_LEVEL, PLAYING, PAUSED, EXITING_LEVEL, CUTSCENE }
    public enum PermadeathModes { Off, On, Dead }
}

public static class GameScenes
{
    public const string Title = "Menu_Title", Opening = "Opening_Sequence", FirstRoom = "Tut_01";

    /// <summary>Stand-in only: the host registers the game's scenes once, before it loads the title.</summary>
    public static void Register()
    {
        SceneManager.SceneContent[Title] = () => { GameManager.Ensure().GameState = GameState.MAIN_MENU; UIManager.BuildTitle(); };
        SceneManager.SceneContent[Opening] = () => new GameObject("OpeningSequence").AddComponent<OpeningSequence>();
        SceneManager.SceneContent[FirstRoom] = () => GameManager.instance.BuildRoom();
        GameBundles.Register();
    }
}

/// <summary>The opening cutscene: it plays for ten seconds, then the first room loads.</summary>
public class OpeningSequence : MonoBehaviour
{
    private IEnumerator Start()
    {
        Debug.Log("[Game] opening cutscene plays");
        yield return new WaitForSeconds(10f);
        GameManager.instance.SkipCutscene();
    }
}

public partial class PlayerData
{
    public static PlayerData instance { get; internal set; }
    private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
    private readonly Dictionary<string, int> _ints = new Dictionary<string, int>();
    public PermadeathModes permadeathMode;

    private FieldInfo Field(string name, System.Type type)
    {
        var f = GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
        return f != null && f.FieldType == type ? f : null;
    }

    public void SetBool(string boolName, bool value)
    {
        var f = Field(boolName, typeof(bool));
        if (f != null) f.SetValue(this, value); else _bools[boolName] = value;
    }
    public bool GetBool(string boolName)
    {
        var f = Field(boolName, typeof(bool));
        return f != null ? (bool)f.GetValue(this) : _bools.TryGetValue(boolName, out var v) && v;
    }
    public void SetInt(string intName, int value)
    {
        var f = Field(intName, typeof(int));
        if (f != null) f.SetValue(this, value); else _ints[intName] = value;
    }
    public int GetInt(string intName)
    {
        var f = Field(intName, typeof(int));
        return f != null ? (int)f.GetValue(this) : _ints.TryGetValue(intName, out var v) ? v : 0;
    }
}

public partial class GameManager : MonoBehaviour
{
    public static GameManager instance { get; private set; }
    public GameSettings gameSettings = new GameSettings();
    public PlayerData playerData;
    public int profileID;
    public GameState GameState { get; set; }
    public bool HasFinishedEnteringScene { get; private set; }

    internal static GameManager Ensure()
    {
        if (instance != null) return instance;
        var go = new GameObject("_GameManager");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<GameManager>();
        return instance;
    }

    public string GetSceneNameString() => SceneManager.GetActiveScene().name;
    public bool GetPlayerDataBool(string boolName) => playerData != null && playerData.GetBool(boolName);
    public void SetPlayerDataBool(string boolName, bool value) => playerData?.SetBool(boolName, value);

    /// <summary>A new game: fresh PlayerData, then the opening cutscene.</summary>
    public void StartNewGame(bool permaDeath, bool bossRush)
    {
        playerData = PlayerData.instance = new PlayerData { permadeathMode = permaDeath ? PermadeathModes.On : PermadeathModes.Off };
        Debug.Log($"[Game] new game in slot {profileID}, permadeath={playerData.permadeathMode}");
        LoadScene(GameScenes.Opening);
    }

    public void SkipCutscene()
    {
        if (GetSceneNameString() != GameScenes.Opening) return;
        LoadScene(GameScenes.FirstRoom);
    }

    internal void LoadScene(string scene)
    {
        GameState = GameState.LOADING;
        HasFinishedEnteringScene = false;
        SceneManager.LoadScene(scene);
    }

    /// <summary>The first room: the hero, the cameras and the tutorial's parts appear; once the room is entered the
    /// audio manager is there and the game is PLAYING.</summary>
    internal void BuildRoom()
    {
        var hero = new GameObject("Hero");
        hero.AddComponent<HeroController>();
        var cameras = new GameObject("GameCameras").AddComponent<GameCameras>();
        cameras.forceCameraAspect = cameras.gameObject.AddComponent<ForceCameraAspect>();
        cameraCtrl = cameras.gameObject.AddComponent<CameraController>();
        TutorialRoom.Build();
        GameState = GameState.ENTERING_LEVEL;
        StartCoroutine(EnterScene());
    }

    private IEnumerator EnterScene()
    {
        yield return null;
        if (AudioManager == null) AudioManager = gameObject.AddComponent<AudioManager>();
        HasFinishedEnteringScene = true;
        GameState = GameState.PLAYING;
        Debug.Log($"[Game] PLAYING in {GetSceneNameString()}");
    }
}

public partial class HeroController : MonoBehaviour
{
    public static HeroController instance { get; private set; }
    public PlayerData playerData;

    private void Awake()
    {
        instance = this;
        playerData = PlayerData.instance;
    }
}

public partial class UIManager
{
    public void StartNewGame(bool permaDeath, bool bossRush) => GameManager.instance.StartNewGame(permaDeath, bossRush);
}
