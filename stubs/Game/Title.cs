// Stand-in for the game's title menu: the UIManager with its UI canvas and menu screens (main menu, save slots,
// play mode, options, audio, gamepad, game options, video), the game's menu components, and the language setting.
// Plain objects; picking a save slot sets the profile and opens the play-mode menu.
using System.Collections.Generic;
using GlobalEnums;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GlobalEnums
{
    public enum CancelAction { DoNothing, GoToMainMenu, GoToOptionsMenu, GoToProfileMenu, Left }
    public enum MenuButtonType { Proceed, Activate, CustomSubmit }
}

namespace UnityEngine.UI
{
    public class MenuSelectable : Selectable
    {
        public CancelAction cancelAction;
        public Animator selectHighlight;
        private UIAudioPlayer uiAudioPlayer;
    }

    /// <summary>The game's menu button: a click or submit raises OnSubmitPressed.</summary>
    public class MenuButton : MenuSelectable, IPointerClickHandler, ISubmitHandler
    {
        public UnityEvent OnSubmitPressed = new UnityEvent();
        public bool playSubmitSound = true;
        public Animator flashEffect;
        public MenuButtonType buttonType;

        public void OnPointerClick(PointerEventData eventData) => OnSubmit(eventData);
        /// <summary>
        /// Only the event is raised here; playSubmitSound, flashEffect and buttonType are never
        /// read, whereas the game's button also flashes and plays its submit sound.
        /// </summary>
        public void OnSubmit(BaseEventData eventData) { if (interactable) OnSubmitPressed.Invoke(); }
    }
}

public class UIAudioPlayer : MonoBehaviour { }
public class AutoLocalizeTextUI : MonoBehaviour { public string textKey; }
public class ChangeTextFontScaleOnHandHeld : MonoBehaviour { }
public class MenuSlider : MonoBehaviour { }
public class MenuAudioSlider : MonoBehaviour { }

/// <summary>The game's left/right option row; the game reads selectedOptionIndex.</summary>
public class MenuOptionHorizontal : MenuSelectable
{
    public string[] optionList = new string[0];
    public int selectedOptionIndex;
}

/// <summary>Starts a new game when its menu button is clicked.</summary>
public class StartGameEventTrigger : MonoBehaviour, IPointerClickHandler, ISubmitHandler
{
    public bool permaDeath;
    public void OnPointerClick(PointerEventData eventData) => OnSubmit(eventData);
    public void OnSubmit(BaseEventData eventData) => UIManager.instance.StartNewGame(permaDeath, false);
}

/// <summary>A save-slot button: the slot becomes the profile and the play-mode menu opens.</summary>
public class SaveSlotButton : MonoBehaviour, IPointerClickHandler
{
    public int saveSlot;
    public void OnPointerClick(PointerEventData eventData)
    {
        // Every slot goes straight to the play-mode menu here, empty or not, whereas the game's
        // save-slot button loads a slot that holds a save.
        GameManager.instance.profileID = saveSlot;
        UIManager.instance.UIGoToPlayModeMenu();
    }
}

public enum LanguageCode { EN, ZH, ZH_TW, JA, KO, FR, DE, ES }

public class GameSettings
{
    public LanguageCode language = LanguageCode.EN;
}

public static class FontManager
{
    private static LanguageCode _currentLanguage = LanguageCode.EN;
    internal static void SetLanguage(LanguageCode lang) => _currentLanguage = lang;
}

/// <summary>The language row of the game options: a change of its index applies the language.</summary>
public class LanguageSetting : MonoBehaviour
{
    private MenuOptionHorizontal _option;
    private int _applied;

    private void Awake() { _option = GetComponent<MenuOptionHorizontal>(); _applied = _option.selectedOptionIndex; }

    private void Update()
    {
        if (_option.selectedOptionIndex == _applied) return;
        _applied = _option.selectedOptionIndex;
        var lang = (LanguageCode)System.Enum.Parse(typeof(LanguageCode), _option.optionList[_applied]);
        GameManager.instance.gameSettings.language = lang;
        FontManager.SetLanguage(lang);
        Debug.Log("[Game] language = " + lang);
    }
}

public partial class UIManager : MonoBehaviour
{
    public static UIManager instance { get; private set; }
    public Canvas UICanvas { get; private set; }
    public UIAudioPlayer uiAudioPlayer;
    public CanvasGroup mainMenuScreen, mainMenuButtons, saveProfileScreen, playModeMenuScreen, optionsMenuScreen,
        audioMenuScreen, gamepadMenuScreen, gameOptionsMenuScreen, videoMenuScreen;

    private void Awake() { instance = this; }

    private IEnumerable<CanvasGroup> Screens => new[] { mainMenuScreen, saveProfileScreen, playModeMenuScreen, optionsMenuScreen,
        audioMenuScreen, gamepadMenuScreen, gameOptionsMenuScreen, videoMenuScreen };

    private void ShowScreen(CanvasGroup screen)
    {
        // Screens switch at once by activating one object and deactivating the rest, whereas the
        // game's UIManager fades its menus over time.
        foreach (var s in Screens) s.gameObject.SetActive(s == screen);
        Debug.Log("[Game] menu screen: " + screen.name);
    }

    public void UIGoToMainMenu() => ShowScreen(mainMenuScreen);
    public void UIGoToProfileMenu() => ShowScreen(saveProfileScreen);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UIGoToPlayModeMenu() => ShowScreen(playModeMenuScreen);
    public void UIGoBackToSaveProfiles() => ShowScreen(saveProfileScreen);
    public void UIGoToOptionsMenu() => ShowScreen(optionsMenuScreen);

    /// <summary>Builds the title menu; the UIManager and its canvas outlive the title scene.</summary>
    internal static void BuildTitle()
    {
        if (instance != null) { instance.UIGoToMainMenu(); return; }
        var root = new GameObject("_UIManager");
        Object.DontDestroyOnLoad(root);
        var ui = root.AddComponent<UIManager>();
        ui.uiAudioPlayer = root.AddComponent<UIAudioPlayer>();
        var canvasGo = new GameObject("UICanvas", typeof(RectTransform));
        canvasGo.transform.SetParent(root.transform, false);
        ui.UICanvas = canvasGo.AddComponent<Canvas>();
        canvasGo.AddComponent<EventSystem>();
        var canvas = (RectTransform)canvasGo.transform;
        ((RectTransform)canvasGo.transform).sizeDelta = new Vector2(1920, 1080);

        ui.mainMenuScreen = Screen(canvas, "MainMenuScreen");
        Label(ui.mainMenuScreen.transform, "Title", "MAIN MENU", 60);
        ui.mainMenuButtons = Screen(ui.mainMenuScreen.transform, "MainMenuButtons");
        TextButton(ui.mainMenuButtons.transform, "StartGameButton", "Start Game").OnSubmitPressed.AddListener(ui.UIGoToProfileMenu);
        TextButton(ui.mainMenuButtons.transform, "OptionsButton", "Options").OnSubmitPressed.AddListener(ui.UIGoToOptionsMenu);

        ui.saveProfileScreen = Screen(canvas, "SaveProfileScreen");
        for (int slot = 1; slot <= 4; slot++)
            TextButton(ui.saveProfileScreen.transform, "SaveSlot" + slot, "Slot " + slot).gameObject.AddComponent<SaveSlotButton>().saveSlot = slot;

        ui.playModeMenuScreen = Screen(canvas, "PlayModeMenuScreen");
        var modes = Rect(ui.playModeMenuScreen.transform, "Content");
        IconButton(modes, "NormalButton", "Classic", "The journey as it was made.", false);
        IconButton(modes, "SteelButton", "Steel Soul", "One life only.", true);
        SmallButton(Rect(ui.playModeMenuScreen.transform, "Controls"), "ApplyButton", "Back").OnSubmitPressed.AddListener(ui.UIGoBackToSaveProfiles);

        ui.optionsMenuScreen = Screen(canvas, "OptionsMenuScreen");
        Label(ui.optionsMenuScreen.transform, "Title", "OPTIONS", 48);
        var optContent = Rect(ui.optionsMenuScreen.transform, "Content");
        TextButton(Rect(optContent, "GameOptions"), "GameOptionsButton", "Game").OnSubmitPressed.AddListener(() => ui.ShowScreen(ui.gameOptionsMenuScreen));
        SmallButton(Rect(ui.optionsMenuScreen.transform, "Controls"), "ApplyButton", "Back").OnSubmitPressed.AddListener(ui.UIGoToMainMenu);

        ui.audioMenuScreen = Screen(canvas, "AudioMenuScreen");
        var master = Rect(Rect(ui.audioMenuScreen.transform, "Content"), "MasterVolume");
        SliderRow(master, "MasterSlider", "Master Volume");

        ui.gamepadMenuScreen = Screen(canvas, "GamepadMenuScreen");
        OptionRow(Rect(Rect(ui.gamepadMenuScreen.transform, "Controls"), "RumbleSetting"), "RumblePopupOption", "Rumble", new[] { "OFF", "ON" });

        ui.gameOptionsMenuScreen = Screen(canvas, "GameOptionsMenuScreen");
        var lang = OptionRow(Rect(ui.gameOptionsMenuScreen.transform, "Content"), "LanguageOption", "Language", new[] { "EN", "ZH" });
        lang.gameObject.AddComponent<LanguageSetting>();

        ui.videoMenuScreen = Screen(canvas, "VideoMenuScreen");
        ui.UIGoToMainMenu();
    }

    // ---------------- building blocks ----------------
    private static Transform Rect(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    private static CanvasGroup Screen(Transform parent, string name) => Rect(parent, name).gameObject.AddComponent<CanvasGroup>();

    private static Text Label(Transform parent, string name, string text, int size)
    {
        var go = Rect(parent, name).gameObject;
        go.AddComponent<CanvasRenderer>();
        var t = go.AddComponent<Text>();
        t.text = text;
        t.fontSize = size;
        t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        go.AddComponent<AutoLocalizeTextUI>().textKey = text;
        return t;
    }

    private static MenuButton Button(Transform parent, string name)
    {
        var go = Rect(parent, name).gameObject;
        go.AddComponent<EventTrigger>();
        go.AddComponent<ChangeTextFontScaleOnHandHeld>();
        var b = go.AddComponent<MenuButton>();
        b.flashEffect = go.AddComponent<Animator>();
        b.selectHighlight = b.flashEffect;
        return b;
    }

    private static MenuButton TextButton(Transform parent, string name, string title)
    {
        var b = Button(parent, name);
        b.targetGraphic = Label(b.transform, "Text", title, 36);
        return b;
    }

    private static MenuButton SmallButton(Transform parent, string name, string title)
    {
        var b = TextButton(parent, name, title);
        foreach (var cursor in new[] { "CursorLeft", "CursorRight" })
        {
            var c = Rect(b.transform, cursor).gameObject;
            c.AddComponent<Image>();
            c.SetActive(false);
        }
        b.gameObject.AddComponent<Image>();
        return b;
    }

    private static void IconButton(Transform parent, string name, string title, string description, bool permaDeath)
    {
        var b = Button(parent, name);
        b.gameObject.AddComponent<StartGameEventTrigger>().permaDeath = permaDeath;
        b.gameObject.AddComponent<AudioSource>();
        Rect(b.transform, "Image").gameObject.AddComponent<Image>();
        b.targetGraphic = Label(b.transform, "Title", title, 46);
        Label(b.transform, "Description", description, 26);
    }

    private static void SliderRow(Transform parent, string name, string label)
    {
        var row = Rect(parent, name).gameObject;
        row.AddComponent<MenuAudioSlider>();
        row.AddComponent<MenuSlider>();
        foreach (var part in new[] { "Background", "Fill Area", "Handle Slide Area" }) Rect(row.transform, part).gameObject.AddComponent<Image>();
        var slider = row.AddComponent<Slider>();
        slider.maxValue = 10; slider.wholeNumbers = true; slider.value = 10;
        Label(row.transform, "Menu Option Label", label, 32).rectTransform.anchoredPosition = new Vector2(-300, 0);
        Label(row.transform, "MasterVolValue", "10", 32).rectTransform.anchoredPosition = new Vector2(300, 0);
    }

    private static MenuOptionHorizontal OptionRow(Transform parent, string name, string label, string[] options)
    {
        var row = Rect(parent, name).gameObject;
        row.AddComponent<EventTrigger>();
        var opt = row.AddComponent<MenuOptionHorizontal>();
        opt.optionList = options;
        opt.cancelAction = CancelAction.GoToOptionsMenu;
        Label(row.transform, "Menu Option Label", label, 32);
        Label(row.transform, "Menu Option Text", options[0], 32);
        Label(row.transform, "Description", "", 20);
        return opt;
    }
}
