/*
 * Builds and runs an in-game settings panel for a group of randomizer mods. It creates a hidden,
 * faded canvas under the game's UI canvas and subscribes to one global NativeUIMaker event stream.
 * That stream routes clicks, slider and input edits and option changes into SharedRuntimeSettings,
 * GlobalConfig and the plugin APIs, some of which are reached only through reflection. Controls
 * are found by GameObject name and cached per kind. A seed search runs as a coroutine that hands
 * each candidate to a worker thread and polls it every frame. Its flags gate Confirm, which starts
 * a game from a bundled initial save, so Initialize must run before Show or Hide.
 */
using HKSilksong_Randomizer;
using NativeUIMaker;
using SilksongItemRandomizer;
using StartingAbilityPicker;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace MenuChanger;

public class NativeConfigPanel
{
    /// <summary>
    /// Lazily created single instance handed out by Instance; the private constructor means no
    /// other instance exists. Reset clears its UI references but keeps the object, so the
    /// seed-search flags, the timer handle and the event handler survive a reset.
    /// </summary>
    private static NativeConfigPanel _instance;

    /// <summary>
    /// Looked up by assembly-qualified name. Type.GetType returns null when the assembly or type is
    /// absent, and the ?. chain then leaves every dependent PropertyInfo and MethodInfo null. Each
    /// use in this class checks for null or calls through ?., so a missing assembly makes the enemy
    /// scale controls and two reset buttons do nothing instead of throwing.
    /// </summary>
    private static readonly Type EnemyRandoAdjusterType = Type.GetType("SilksongItemRandomizer.EnemyRandoAdjuster, SilksongItemRandomizer");
    private static readonly PropertyInfo EnemyEnabledProp = EnemyRandoAdjusterType?.GetProperty("Enabled", BindingFlags.Public | BindingFlags.Static);
    private static readonly PropertyInfo ScaleRandomEnabledProp = EnemyRandoAdjusterType?.GetProperty("ScaleRandomEnabled", BindingFlags.Public | BindingFlags.Static);
    private static readonly PropertyInfo ScaleMinProp = EnemyRandoAdjusterType?.GetProperty("ScaleMin", BindingFlags.Public | BindingFlags.Static);
    private static readonly PropertyInfo ScaleMaxProp = EnemyRandoAdjusterType?.GetProperty("ScaleMax", BindingFlags.Public | BindingFlags.Static);
    /// <summary>
    /// Same null-tolerant lookup; ExtraCurrencyResetAll backs the ResetPickupBtn click and is
    /// invoked as a static method with no arguments.
    /// </summary>
    private static readonly Type ExtraCurrencyType = Type.GetType("SilksongItemRandomizer.Extracurrencypickup, SilksongItemRandomizer");
    private static readonly MethodInfo ExtraCurrencyResetAll = ExtraCurrencyType?.GetMethod("ResetAll", BindingFlags.Public | BindingFlags.Static);
    /// <summary>
    /// Backs ResetFrostBlacklistBtn; with the type missing, that button does nothing.
    /// </summary>
    private static readonly Type TrapRandomizerType = Type.GetType("SilksongItemRandomizer.TrapRandomizer, SilksongItemRandomizer");
    private static readonly MethodInfo ResetFrostBanned = TrapRandomizerType?.GetMethod("ResetFrostBannedScenes", BindingFlags.Public | BindingFlags.Static);

    /// <summary>
    /// root, canvasGroup and uiManager are set together by Initialize and cleared by Reset; Show,
    /// Hide and the fades dereference them without checks.
    /// </summary>
    private GameObject root;
    private CanvasGroup canvasGroup;
    private UIManager uiManager;
    private NativePage parentPage;
    /// <summary>
    /// Created by Initialize and kept hidden until UpdatePageIndicator finds more than one page in
    /// pageOrder.
    /// </summary>
    private NativeLabel pageIndicator;

    /// <summary>
    /// Page cycle for the arrow buttons and the indicator, filled by RefreshPageList; it stays
    /// empty until that runs, and the arrows then do nothing.
    /// </summary>
    private List<string> pageOrder = new List<string>();
    /// <summary>
    /// Seed-search state shared by RollSeedCoroutine, StartSeedCalc, the click and value handlers
    /// and Confirm. _seedRolling marks a running search. _liveSeedReady lets Confirm start a game.
    /// _seedRolledOnce limits the automatic roll to one. _seedRollCanceled is polled by the search
    /// loop. _seedUserProvided marks a typed seed that StartSeedCalc adopts without searching.
    /// </summary>
    private bool _seedRolling = false;
    private bool _liveSeedReady = false;
    private bool _seedRolledOnce = false;
    private bool _seedRollCanceled = false;
    private bool _seedUserProvided = false;

    // 漫长骰种计算的动态进度控件（代码创建，展示在 SeedCalcPage 上）
    private NativeLabel _calcTitle;
    /// <summary>
    /// These labels are made in code by EnsureSeedCalcDynamicControls and stay null until
    /// SeedCalcPage exists; each user reaches them through ?. or a null check.
    /// </summary>
    private NativeLabel _calcTimer;
    private NativeLabel _calcAttempt;
    private NativeLabel _calcLog;
    private NativeLabel _calcResultBig;
    /// <summary>
    /// Handle of the running timer coroutine, kept so CalcTimerStop stops exactly this one; null
    /// while no timer runs.
    /// </summary>
    private Coroutine _calcTimerCo = null;
    private int _triedTotal = 0;               // 本次总共试过的候选数（成功/失败都算）
    private const int CalcLogMaxLines = 10;    // 最新尝试追加在下方，日志只保留 10 行
    /// <summary>
    /// Backing list for the log label. The label text is rebuilt from this list on every change,
    /// with the newest line last.
    /// </summary>
    private readonly List<string> _calcLogLines = new List<string>();

    /// <summary>
    /// Filled by BindRepeatLimitInputs with the inputs under RepeatLimitPage;
    /// RefreshRepeatLimitInputs rewrites their text from ItemLimitConfig.
    /// </summary>
    private List<NativeInput> _repeatLimitInputs = new List<NativeInput>();
    private Stopwatch _calcStopwatch = null;   // 活种计算总耗时（系统时间，精确）

    /// <summary>
    /// Kept so SubscribeToGlobalEvents can remove this exact delegate before adding a new one.
    /// </summary>
    private EventHandler<NativeUIEventArgs> _uiEventHandler;

    /// <summary>
    /// Together these give the path InitialSave/user1.dat next to this assembly's file, read by
    /// StartGameViaInitialSave.
    /// </summary>
    private const string InitialSaveDirName = "InitialSave";
    private const string InitialSaveFileName = "user1.dat";

    /// <summary>
    /// Enabled only in full random mode by UpdateFullRandomUI; the order matches CategoryBtn1 to
    /// CategoryBtn6 in HandleClickEvent.
    /// </summary>
    private static readonly string[] CategoryButtonNames = new string[]
    {
        "CategoryBtn1", "CategoryBtn2", "CategoryBtn3", "CategoryBtn4", "CategoryBtn5", "CategoryBtn6"
    };

    // 类型按键关闭时的文字颜色
    private static readonly Color DisabledTextColor = new Color(0.8f, 0.8f, 0.8f);

    /// <summary>
    /// Name-keyed caches filled on the first successful lookup by the GetCached methods. A miss is
    /// not stored, so a control created later is still found on a later call. Reset empties all
    /// five.
    /// </summary>
    private Dictionary<string, NativeButton> _buttonCache = new Dictionary<string, NativeButton>();
    private Dictionary<string, NativeSlider> _sliderCache = new Dictionary<string, NativeSlider>();
    private Dictionary<string, NativeInput> _inputCache = new Dictionary<string, NativeInput>();
    private Dictionary<string, NativeOption> _optionCache = new Dictionary<string, NativeOption>();
    private Dictionary<string, NativeLabel> _labelCache = new Dictionary<string, NativeLabel>();

    public static NativeConfigPanel Instance
    {
        get
        {
            // Creates the instance on first access; later calls return the same object.
            return _instance ?? (_instance = new NativeConfigPanel());
        }
    }

    /// <summary>
    /// True only after Initialize has built root and while root is active. FadeOut deactivates root
    /// at the end of its fade, so IsShowing stays true while the panel is fading out.
    /// </summary>
    public bool IsShowing => root != null && root.activeSelf;

    private NativeConfigPanel() { }

    /// <summary>
    /// Drops every reference to the built UI and empties all caches, so the next Initialize builds
    /// a new root instead of returning early. The seed flags, the timer handle and _uiEventHandler
    /// are left as they are.
    /// </summary>
    public void Reset()
    {
        root = null;
        canvasGroup = null;
        uiManager = null;
        parentPage = null;
        pageIndicator = null;
        pageOrder.Clear();
        _repeatLimitInputs.Clear();
        _buttonCache.Clear();
        _sliderCache.Clear();
        _inputCache.Clear();
        _optionCache.Clear();
        _labelCache.Clear();
    }

    /// <summary>
    /// Builds the panel once. It returns at once if root already exists, and returns without
    /// building anything while UIManager.instance is still null, so a later call can try again. The
    /// root is made invisible and inactive before content is added. The event subscription,
    /// repeat-limit binding and value refresh come last, after the page indicator exists.
    /// </summary>
    public void Initialize()
    {
        if (root != null) return;

        PrefabMenuObjects.Initialize();
        uiManager = UIManager.instance;
        if (uiManager == null)
        {
            return;
        }

        var rootGO = new GameObject("NativeConfigPanel");
        rootGO.transform.SetParent(uiManager.UICanvas.transform, false);
        root = rootGO;
        canvasGroup = rootGO.AddComponent<CanvasGroup>();
        // Starts fully transparent, not interactable and not blocking raycasts. FadeIn and FadeOut
        // flip these, so a hidden panel cannot swallow clicks meant for the game's own menus.
        canvasGroup.alpha = 0f;
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
        // Inactive until Show; IsShowing reads activeSelf.
        rootGO.SetActive(false);

        var panelGO = new GameObject("Panel");
        panelGO.transform.SetParent(rootGO.transform, false);
        var panelRect = panelGO.AddComponent<RectTransform>();
        // The anchors span the whole parent, so sizeDelta is added to the parent's size rather
        // than used as an absolute size: the panel is the canvas plus 1200 by 800.
        panelRect.sizeDelta = new Vector2(1200, 800);
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        panelRect.pivot = new Vector2(0.5f, 0.5f);
        panelRect.anchoredPosition = Vector2.zero;

        pageIndicator = NativeLabel.Create(panelRect);
        pageIndicator.SetText("1/1");
        pageIndicator.SetFontSize(32);
        // Sits below the panel centre; it stays hidden until UpdatePageIndicator has a page count
        // above one to show.
        pageIndicator.SetPosition(new Vector2(0, -420));
        pageIndicator.SetSize(200, 60);
        pageIndicator.SetAlignment(TextAnchor.MiddleCenter);
        pageIndicator.gameObject.SetActive(false);

        // The event subscription is made before the values are pushed into the controls.
        SubscribeToGlobalEvents();
        // Binding looks up RepeatLimitPage among existing pages; if that page does not exist yet,
        // nothing is bound here.
        BindRepeatLimitInputs();
        RefreshAllValues();
    }

    /// <summary>
    /// Starts the automatic search at most once per instance. The flag is set before the uiManager
    /// check, so when uiManager is null the roll is skipped and this method will not try again.
    /// Reset does not clear _seedRolledOnce.
    /// </summary>
    public void StartAutoSeedRoll()
    {
        if (_seedRolledOnce) return;
        _seedRolledOnce = true;
        if (uiManager != null)
            uiManager.StartCoroutine(RollSeedCoroutine());
    }

    /// <summary>
    /// Restores the panel's defaults in SharedRuntimeSettings, in the item randomizer API and in
    /// the enemy adjuster, then saves them and redraws every control. It then clears the item
    /// randomizer's local data while keeping picks. Last, it starts MenuChangerMod's
    /// ApplySharedSettingsStaggered coroutine when the mod instance exists.
    /// </summary>
    public void ResetAllToDefaults()
    {
        // The object SuspendPersist returns is held until the method returns, so it spans every
        // setting write, the config save, the refresh and the coroutine start below. It is
        // disposed only after all of them.
        using var _ = GlobalConfig.SuspendPersist();

        StartingAbilityPicker.SharedRuntimeSettings.SceneRandomEnabled = false;
        StartingAbilityPicker.SharedRuntimeSettings.ItemRandomEnabled = true;
        StartingAbilityPicker.SharedRuntimeSettings.TrapEnabled = false;
        StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode = false;
        StartingAbilityPicker.SharedRuntimeSettings.CrestRandomEnabled = false;
        // Skill and relic item flags take the value the item randomizer reports now instead of a
        // fixed default.
        StartingAbilityPicker.SharedRuntimeSettings.SkillItemRandomEnabled = SilksongItemRandomizerAPI.IsSkillItemRandomEnabled();
        StartingAbilityPicker.SharedRuntimeSettings.RelicRandomEnabled = SilksongItemRandomizerAPI.IsRelicRandomEnabled();
        StartingAbilityPicker.SharedRuntimeSettings.SilkRandomEnabled = false;
        StartingAbilityPicker.SharedRuntimeSettings.EnemyRandomEnabled = false;
        // The enemy flag is also pushed through the picker API, not just stored.
        StartingAbilityPicker.StartingAbilityPickerAPI.SetEnemyRandomEnabled(false);
        StartingAbilityPicker.SharedRuntimeSettings.ShowSceneLabel = true;
        StartingAbilityPicker.SharedRuntimeSettings.ShowSeedLabel = true;
        StartingAbilityPicker.SharedRuntimeSettings.TrapMovementEnabled = false;
        StartingAbilityPicker.SharedRuntimeSettings.ForceCompletionDisplay = true;

        // Item randomization is on by default, while traps, trap movement, crests and silk are
        // turned off.
        SilksongItemRandomizerAPI.SetEnabled(true);
        SilksongItemRandomizerAPI.SetTrapEnabled(false);
        SilksongItemRandomizerAPI.SetTrapMovementEnabled(false);
        SilksongItemRandomizerAPI.SetCrestRandomEnabled(false);
        SilksongItemRandomizerAPI.SetRelicRandomEnabled(SilksongItemRandomizerAPI.IsRelicRandomEnabled());
        SilksongItemRandomizerAPI.SetSilkRandomEnabled(false);
        StartingAbilityPicker.SharedRuntimeSettings.SkillTotal = 0;
        StartingAbilityPicker.SharedRuntimeSettings.SkillVertical = 0;
        StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal = 0;
        StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial = 0;
        StartingAbilityPicker.SharedRuntimeSettings.SkillAttack = 0;
        // All five skill counts and the starting item count are zeroed, both in
        // SharedRuntimeSettings and through the picker API.
        StartingAbilityPicker.StartingAbilityPickerAPI.SetSkillCounts(0, 0, 0, 0, 0);
        StartingAbilityPicker.SharedRuntimeSettings.ItemCount = 0;
        StartingAbilityPicker.StartingAbilityPickerAPI.SetStartingItemCount(0);

        // Enemy scaling defaults to enabled with min and max both 1, which gives a fixed scale of
        // 1. These writes are skipped when the adjuster type was not found.
        ScaleRandomEnabledProp?.SetValue(null, true);
        ScaleMinProp?.SetValue(null, 1f);
        ScaleMaxProp?.SetValue(null, 1f);

        StartingAbilityPicker.SharedRuntimeSettings.AllowHeal = false;
        StartingAbilityPicker.SharedRuntimeSettings.DashLeft = false;
        StartingAbilityPicker.SharedRuntimeSettings.DashRight = false;
        StartingAbilityPicker.SharedRuntimeSettings.HarpoonLeft = false;
        StartingAbilityPicker.SharedRuntimeSettings.HarpoonRight = false;
        StartingAbilityPicker.SharedRuntimeSettings.FloatLeft = false;
        StartingAbilityPicker.SharedRuntimeSettings.FloatRight = false;
        StartingAbilityPicker.SharedRuntimeSettings.WallJumpLeft = false;
        StartingAbilityPicker.SharedRuntimeSettings.WallJumpRight = false;

        // All three attack directions default to allowed, unlike the movement and heal flags
        // above, which all default to off.
        StartingAbilityPicker.StartingAbilityPickerAPI.SetAttackPermissions(true, true, true);

        StartingAbilityPicker.SharedRuntimeSettings.ColdResistOwned = false;
        StartingAbilityPicker.SharedRuntimeSettings.SwimOwned = false;
        // Trap difficulty 0 is the first entry of TrapDifficultyNames.
        StartingAbilityPicker.SharedRuntimeSettings.TrapDifficulty = 0;

        StartingAbilityPicker.StartingAbilityPickerAPI.SaveAllSettingsToConfig();

        // Must follow the writes above so the controls show the new defaults.
        RefreshAllValues();

        // A failure here is only logged and the rest still runs; picks are kept because clearPicks
        // is false.
        try
        {
            SilksongItemRandomizerAPI.ResetAllData(clearPicks: false);
        }
        catch (Exception e)
        {
            ModLog.Warning("[MenuChanger] 重置 SIR 本地数据失败: " + e.Message);
        }
        if (MenuChangerMod.Instance != null)
        {
            MenuChangerMod.Instance.StartCoroutine(MenuChangerMod.Instance.ApplySharedSettingsStaggered());
        }
    }

    /// <summary>
    /// Finds RepeatLimitPage by name and binds every NativeInput under it. Each input writes its
    /// parsed integer into the ItemLimitConfig field chosen by its GameObject name. When the page
    /// is missing, the method returns and leaves the list as it was. When the page has no inputs,
    /// the list becomes empty and a warning is logged.
    /// </summary>
    private void BindRepeatLimitInputs()
    {
        var repeatPage = NativePage.AllInstances.FirstOrDefault(p => p.gameObject.name == "RepeatLimitPage");
        if (repeatPage == null) return;

        // IsChildOf also matches deeper descendants, so inputs nested inside containers on the
        // page are included.
        _repeatLimitInputs = NativeInput.AllInstances.Where(i => i.gameObject.transform.IsChildOf(repeatPage.gameObject.transform)).ToList();

        if (_repeatLimitInputs.Count == 0)
        {
            ModLog.Warning("[NativeConfigPanel] RepeatLimitPage 下没有找到任何 NativeInput 控件");
            return;
        }

        foreach (var input in _repeatLimitInputs)
        {
            // Copied into a local so each listener closure keeps its own input's name.
            string inputName = input.gameObject.name;
            input.AddTextChangedListener(text =>
            {
                // Text that is not an integer, such as an empty field or "abc", is ignored and the
                // stored limit stays as it was; "007" parses as 7.
                if (!int.TryParse(text, out int val)) return;

                // The value is read before and after the write so regeneration runs only on a real
                // change. Typing 3 over a stored 3 saves nothing. A name not listed below reads 0
                // both times and never triggers regeneration.
                int oldLimit = GetLimitValue(inputName);

                switch (inputName)
                {
                    case "Input_LimitSkillItem": ItemLimitConfig.LimitSkillItem = val; break;
                    case "Input_LimitRelic": ItemLimitConfig.LimitRelic = val; break;
                    case "Input_LimitOtherItem": ItemLimitConfig.LimitOtherItem = val; break;
                    case "Input_LimitUpSlash": ItemLimitConfig.LimitUpSlash = val; break;
                    case "Input_LimitLeftSlash": ItemLimitConfig.LimitLeftSlash = val; break;
                    case "Input_LimitRightSlash": ItemLimitConfig.LimitRightSlash = val; break;
                    case "Input_LimitDashLeft": ItemLimitConfig.LimitDashLeft = val; break;
                    case "Input_LimitDashRight": ItemLimitConfig.LimitDashRight = val; break;
                    case "Input_LimitHarpoonLeft": ItemLimitConfig.LimitHarpoonLeft = val; break;
                    case "Input_LimitHarpoonRight": ItemLimitConfig.LimitHarpoonRight = val; break;
                    case "Input_LimitFloatLeft": ItemLimitConfig.LimitFloatLeft = val; break;
                    case "Input_LimitFloatRight": ItemLimitConfig.LimitFloatRight = val; break;
                    case "Input_LimitWallJumpLeft": ItemLimitConfig.LimitWallJumpLeft = val; break;
                    case "Input_LimitWallJumpRight": ItemLimitConfig.LimitWallJumpRight = val; break;
                    case "Input_LimitHeal": ItemLimitConfig.LimitHeal = val; break;
                    case "Input_LimitNeedleThrow": ItemLimitConfig.LimitNeedleThrow = val; break;
                    case "Input_LimitThreadSphere": ItemLimitConfig.LimitThreadSphere = val; break;
                    case "Input_LimitHarpoonDash": ItemLimitConfig.LimitHarpoonDash = val; break;
                    case "Input_LimitSilkCharge": ItemLimitConfig.LimitSilkCharge = val; break;
                    case "Input_LimitSilkBomb": ItemLimitConfig.LimitSilkBomb = val; break;
                    case "Input_LimitSilkBossNeedle": ItemLimitConfig.LimitSilkBossNeedle = val; break;
                    case "Input_LimitNeedolin": ItemLimitConfig.LimitNeedolin = val; break;
                    case "Input_LimitParry": ItemLimitConfig.LimitParry = val; break;
                    case "Input_LimitNeedolinMemory": ItemLimitConfig.LimitNeedolinMemory = val; break;
                    case "Input_LimitFastTravel": ItemLimitConfig.LimitFastTravel = val; break;
                    case "Input_LimitEvaHeal": ItemLimitConfig.LimitEvaHeal = val; break;
                    case "Input_LimitDash": ItemLimitConfig.LimitDash = val; break;
                    case "Input_LimitBrolly": ItemLimitConfig.LimitBrolly = val; break;
                    case "Input_LimitDoubleJump": ItemLimitConfig.LimitDoubleJump = val; break;
                    case "Input_LimitSuperJump": ItemLimitConfig.LimitSuperJump = val; break;
                    case "Input_LimitWallJump": ItemLimitConfig.LimitWallJump = val; break;
                    case "Input_LimitChargeSlash": ItemLimitConfig.LimitChargeSlash = val; break;
                    case "Input_LimitHeartPiece": ItemLimitConfig.LimitHeartPiece = val; break;
                    case "Input_LimitSpoolPart": ItemLimitConfig.LimitSpoolPart = val; break;
                    case "Input_LimitMaxSilkRegenUp": ItemLimitConfig.LimitMaxSilkRegenUp = val; break;
                    case "Input_LimitUnlockCrestSlot": ItemLimitConfig.LimitUnlockCrestSlot = val; break;
                }

                int newLimit = GetLimitValue(inputName);
                if (newLimit != oldLimit)
                {
                    // Saves the limits and rebuilds the item mappings, so only a changed limit
                    // pays for a regeneration.
                    SilksongItemRandomizerAPI.SaveLimitsAndRegenerateMappings();
                }
            });

            // Shows the stored limit. If SetText raises the listener, the text parses back to the
            // same value, old and new match, and no regeneration happens.
            input.SetText(GetLimitValue(inputName).ToString());
        }
    }

    /// <summary>
    /// Reverse of the switch in BindRepeatLimitInputs, mapping an input's GameObject name to its
    /// ItemLimitConfig field; any other name gives 0. Both switches must list the same names.
    /// Otherwise a limit is written but displayed as 0, or displayed but never written.
    /// </summary>
    private int GetLimitValue(string inputName)
    {
        switch (inputName)
        {
            case "Input_LimitSkillItem": return ItemLimitConfig.LimitSkillItem;
            case "Input_LimitRelic": return ItemLimitConfig.LimitRelic;
            case "Input_LimitOtherItem": return ItemLimitConfig.LimitOtherItem;
            case "Input_LimitUpSlash": return ItemLimitConfig.LimitUpSlash;
            case "Input_LimitLeftSlash": return ItemLimitConfig.LimitLeftSlash;
            case "Input_LimitRightSlash": return ItemLimitConfig.LimitRightSlash;
            case "Input_LimitDashLeft": return ItemLimitConfig.LimitDashLeft;
            case "Input_LimitDashRight": return ItemLimitConfig.LimitDashRight;
            case "Input_LimitHarpoonLeft": return ItemLimitConfig.LimitHarpoonLeft;
            case "Input_LimitHarpoonRight": return ItemLimitConfig.LimitHarpoonRight;
            case "Input_LimitFloatLeft": return ItemLimitConfig.LimitFloatLeft;
            case "Input_LimitFloatRight": return ItemLimitConfig.LimitFloatRight;
            case "Input_LimitWallJumpLeft": return ItemLimitConfig.LimitWallJumpLeft;
            case "Input_LimitWallJumpRight": return ItemLimitConfig.LimitWallJumpRight;
            case "Input_LimitHeal": return ItemLimitConfig.LimitHeal;
            case "Input_LimitNeedleThrow": return ItemLimitConfig.LimitNeedleThrow;
            case "Input_LimitThreadSphere": return ItemLimitConfig.LimitThreadSphere;
            case "Input_LimitHarpoonDash": return ItemLimitConfig.LimitHarpoonDash;
            case "Input_LimitSilkCharge": return ItemLimitConfig.LimitSilkCharge;
            case "Input_LimitSilkBomb": return ItemLimitConfig.LimitSilkBomb;
            case "Input_LimitSilkBossNeedle": return ItemLimitConfig.LimitSilkBossNeedle;
            case "Input_LimitNeedolin": return ItemLimitConfig.LimitNeedolin;
            case "Input_LimitParry": return ItemLimitConfig.LimitParry;
            case "Input_LimitNeedolinMemory": return ItemLimitConfig.LimitNeedolinMemory;
            case "Input_LimitFastTravel": return ItemLimitConfig.LimitFastTravel;
            case "Input_LimitEvaHeal": return ItemLimitConfig.LimitEvaHeal;
            case "Input_LimitDash": return ItemLimitConfig.LimitDash;
            case "Input_LimitBrolly": return ItemLimitConfig.LimitBrolly;
            case "Input_LimitDoubleJump": return ItemLimitConfig.LimitDoubleJump;
            case "Input_LimitSuperJump": return ItemLimitConfig.LimitSuperJump;
            case "Input_LimitWallJump": return ItemLimitConfig.LimitWallJump;
            case "Input_LimitChargeSlash": return ItemLimitConfig.LimitChargeSlash;
            case "Input_LimitHeartPiece": return ItemLimitConfig.LimitHeartPiece;
            case "Input_LimitSpoolPart": return ItemLimitConfig.LimitSpoolPart;
            case "Input_LimitMaxSilkRegenUp": return ItemLimitConfig.LimitMaxSilkRegenUp;
            case "Input_LimitUnlockCrestSlot": return ItemLimitConfig.LimitUnlockCrestSlot;
            default: return 0;
        }
    }

    /// <summary>
    /// Rewrites each bound input from ItemLimitConfig; RefreshAllValues calls it.
    /// </summary>
    private void RefreshRepeatLimitInputs()
    {
        foreach (var input in _repeatLimitInputs)
        {
            input.SetText(GetLimitValue(input.gameObject.name).ToString());
        }
    }

    /// <summary>
    /// Replaces any earlier subscription with a new one. Removing the stored delegate first means
    /// repeated Initialize calls leave exactly one handler, so each event is handled once. The
    /// handler forwards Click, ValueChanged and OptionChanged events and ignores other kinds.
    /// </summary>
    private void SubscribeToGlobalEvents()
    {
        if (_uiEventHandler != null)
        {
            NativeUIEventDispatcher.OnNativeUIEvent -= _uiEventHandler;
        }

        _uiEventHandler = (sender, args) =>
        {
            if (args.EventType == NativeUIEventType.Click)
                HandleClickEvent(args);
            else if (args.EventType == NativeUIEventType.ValueChanged)
                HandleValueChangedEvent(args);
            else if (args.EventType == NativeUIEventType.OptionChanged)
                HandleOptionChangedEvent(args);
        };

        NativeUIEventDispatcher.OnNativeUIEvent += _uiEventHandler;
    }

    /// <summary>
    /// Routes a click by control name. The early named checks return on a match, so their order
    /// matters. "BackToMainBtn_Calc" must come before the "BackToMainBtn" prefix, and the exact
    /// "DifficultyBtn" before the prefix that parses a level. Remaining clicks go to the Button
    /// toggle switch and then to a second switch for seed, start and reset actions, which runs for
    /// any control type.
    /// </summary>
    private void HandleClickEvent(NativeUIEventArgs args)
    {
        if (args.ControlName == "RandomModeBtn")
        {
            // Resets everything to defaults, then opens Main, or the first page of pageOrder when
            // Main is not listed.
            ResetAllToDefaults();
            ShowPage(pageOrder.Contains("Main") ? "Main" : pageOrder[0]);
            return;
        }
        if (args.ControlName == "ClassicModeBtn")
        {
            // Classic and Steel both start a game with the randomizers switched off; Steel passes
            // permaDeath true.
            StartGame(false);
            return;
        }
        if (args.ControlName == "SteelModeBtn")
        {
            StartGame(true);
            return;
        }
        if (args.ControlName == "DetailBtn")
        {
            ShowPage("Detail0");
            return;
        }
        if (args.ControlName == "BackToMainBtn_Calc")
        {
            _seedRollCanceled = true;   // 计算进行中返回：中断计算，种子保持不变，不重开
            GetCachedLabel("SeedCalcStatus")?.SetText(UILocale.Get("计算已取消，返回设置页"));
            // Runs after the cancel flag is set; the search loop reads that flag and stops on its
            // own.
            SeedCalcResetDynamic();
            ShowPage("Main");
            return;
        }
        // Catches every other back-to-main button by prefix.
        if (args.ControlName.StartsWith("BackToMainBtn"))
        {
            ShowPage("Main");
            return;
        }
        if (args.ControlName == "BackToModeSelectBtn")
        {
            ShowPage("ModeSelect");
            return;
        }
        if (args.ControlName == "BackToSaveProfileBtn")
        {
            // 回到原生存档槽选择界面：隐藏面板后调用原生 UIGoBackToSaveProfiles
            ModLog.Info("[MenuChanger] 返回存档页面（原生存档槽选择界面）");
            // Hide only starts the fade, so UIGoBackToSaveProfiles is called while the panel is
            // still fading out.
            UIManagerEx.HideAllPages();
            Hide();
            uiManager.UIGoBackToSaveProfiles();
            return;
        }
        if (args.ControlName == "ItemPoolBtn")
        {
            ShowPage("ItemPoolPage");
            return;
        }
        if (args.ControlName == "DifficultyBtn")
        {
            ShowPage("DifficultyPage");
            return;
        }
        if (args.ControlName != null && args.ControlName.StartsWith("DifficultyBtn"))
        {
            // For example, "DifficultyBtn2" leaves the suffix "2" and sets level 2. A suffix that
            // does not parse is ignored, but the click still returns here.
            if (int.TryParse(args.ControlName.Substring("DifficultyBtn".Length), out int idx))
            {
                SilksongItemRandomizerAPI.SetDifficulty(idx);
                StartingAbilityPicker.SharedRuntimeSettings.Difficulty = idx;
                // Redraws the summary button and moves the selection arrow to the chosen level.
                UpdateDifficultyUI();
            }
            return;
        }
        if (args.ControlName == "RepeatBtn")
        {
            ShowPage("RepeatLimitPage");
            return;
        }
        // Page arrows step by -1 or +1 and wrap around pageOrder; see SwitchPage.
        if (args.ControlName.StartsWith("LeftArrow"))
        {
            SwitchPage(-1);
            return;
        }
        if (args.ControlName.StartsWith("RightArrow"))
        {
            SwitchPage(1);
            return;
        }

        if (args.ControlType == "Button")
        {
            // A Button-typed click whose source is not a NativeButton ends here and also skips the
            // second switch.
            if (args.Source is not NativeButton btn) return;

            switch (args.ControlName)
            {
                // Most toggles here follow one pattern: flip the SharedRuntimeSettings flag, then
                // pass the new value to the owning mod's API so both hold the same value. The
                // button's own visible state is left to its click toggle.
                case "RoomBtn":
                    bool newSceneEnabled = !StartingAbilityPicker.SharedRuntimeSettings.SceneRandomEnabled;
                    StartingAbilityPicker.SharedRuntimeSettings.SceneRandomEnabled = newSceneEnabled;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetSceneRandomEnabled(newSceneEnabled);
                    break;
                case "ItemBtn":
                    bool newItemEnabled = !StartingAbilityPicker.SharedRuntimeSettings.ItemRandomEnabled;
                    StartingAbilityPicker.SharedRuntimeSettings.ItemRandomEnabled = newItemEnabled;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetItemRandomEnabled(newItemEnabled);
                    break;
                case "TrapBtn":
                    bool newTrapEnabled = !StartingAbilityPicker.SharedRuntimeSettings.TrapEnabled;
                    StartingAbilityPicker.SharedRuntimeSettings.TrapEnabled = newTrapEnabled;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetTrapRandomEnabled(newTrapEnabled);
                    break;
                case "EnemyBtn":
                    bool newEnemyEnabled = !StartingAbilityPicker.SharedRuntimeSettings.EnemyRandomEnabled;
                    StartingAbilityPicker.SharedRuntimeSettings.EnemyRandomEnabled = newEnemyEnabled;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetEnemyRandomEnabled(newEnemyEnabled);
                    break;
                case "FullRandomBtn":
                case "RandomModeMainBtn":
                    bool newFullRandom = !StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode;
                    StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode = newFullRandom;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetFullRandomMode(newFullRandom);
                    // The main page and the detail page each have a full-random button; the one
                    // not clicked is set to the new value so both show the same state.
                    SyncButtonState(args.ControlName == "FullRandomBtn" ? "RandomModeMainBtn" : "FullRandomBtn", newFullRandom);
                    // Re-enables or disables the category buttons to match the new mode.
                    UpdateFullRandomUI();
                    break;
                case "TrapMovementBtn":
                    bool newTrapMovement = !StartingAbilityPicker.SharedRuntimeSettings.TrapMovementEnabled;
                    StartingAbilityPicker.SharedRuntimeSettings.TrapMovementEnabled = newTrapMovement;
                    // Trap movement goes to the item randomizer API, not the picker.
                    SilksongItemRandomizerAPI.SetTrapMovementEnabled(newTrapMovement);
                    break;
                case "SkillTriggerBtn":
                    bool newSkillTrigger = !StartingAbilityPicker.SharedRuntimeSettings.SkillTriggerEnabled;
                    StartingAbilityPicker.SharedRuntimeSettings.SkillTriggerEnabled = newSkillTrigger;
                    SilksongItemRandomizerAPI.SetSkillTriggerRandomEnabled(newSkillTrigger);
                    break;
                case "EnemyScaleRandomBtn":
                    // Read, flip and write through reflection; the property value is cast to bool
                    // here and in RefreshAllValues.
                    if (ScaleRandomEnabledProp != null)
                    {
                        bool cur = (bool)ScaleRandomEnabledProp.GetValue(null);
                        ScaleRandomEnabledProp.SetValue(null, !cur);
                    }
                    break;
                case "SilkRandomBtn":
                    bool newSilkRandom = !StartingAbilityPicker.SharedRuntimeSettings.SilkRandomEnabled;
                    StartingAbilityPicker.SharedRuntimeSettings.SilkRandomEnabled = newSilkRandom;
                    SilksongItemRandomizerAPI.SetSilkRandomEnabled(newSilkRandom);
                    break;
                case "UpBtn":
                    bool upNew = !StartingAbilityPicker.SharedRuntimeSettings.AttackUp;
                    StartingAbilityPicker.SharedRuntimeSettings.AttackUp = upNew;
                    // Reads the picker's current permissions and replaces only the up flag,
                    // keeping left and right as the picker holds them.
                    var (u, l, r) = StartingAbilityPicker.StartingAbilityPickerAPI.GetAttackPermissions();
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetAttackPermissions(upNew, l, r);
                    UpdateCategoryButtonStates();
                    break;
                case "LeftBtn":
                    bool lNew = !StartingAbilityPicker.SharedRuntimeSettings.AttackLeft;
                    StartingAbilityPicker.SharedRuntimeSettings.AttackLeft = lNew;
                    var attackPermsL = StartingAbilityPicker.StartingAbilityPickerAPI.GetAttackPermissions();
                    // Same pattern as UpBtn: only the left flag changes, Item1 and Item3 are kept.
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetAttackPermissions(attackPermsL.Item1, lNew, attackPermsL.Item3);
                    UpdateCategoryButtonStates();
                    break;
                case "RightBtn":
                    bool rNew = !StartingAbilityPicker.SharedRuntimeSettings.AttackRight;
                    StartingAbilityPicker.SharedRuntimeSettings.AttackRight = rNew;
                    var attackPermsR = StartingAbilityPicker.StartingAbilityPickerAPI.GetAttackPermissions();
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetAttackPermissions(attackPermsR.Item1, attackPermsR.Item2, rNew);
                    UpdateCategoryButtonStates();
                    break;
                case "ShowRoomNameBtn":
                    bool showSceneNew = !StartingAbilityPicker.SharedRuntimeSettings.ShowSceneLabel;
                    StartingAbilityPicker.SharedRuntimeSettings.ShowSceneLabel = showSceneNew;
                    // Scene and seed labels are shown through the room randomizer API.
                    HKSilksong_RandomizerAPI.SetShowSceneLabel(showSceneNew);
                    break;
                case "ShowRoomSeedBtn":
                    bool showSeedNew = !StartingAbilityPicker.SharedRuntimeSettings.ShowSeedLabel;
                    StartingAbilityPicker.SharedRuntimeSettings.ShowSeedLabel = showSeedNew;
                    HKSilksong_RandomizerAPI.SetShowSeedOnScreen(showSeedNew);
                    break;
                case "RoomModeBtn":
                    // RoomRandomizerMode 1 counts as classic and every other value as not. A
                    // stored 0 becomes 1 and 1 becomes 0, and any other stored value such as 2
                    // also becomes 1.
                    bool isClassic = StartingAbilityPicker.SharedRuntimeSettings.RoomRandomizerMode == 1;
                    bool newIsClassic = !isClassic;
                    StartingAbilityPicker.SharedRuntimeSettings.RoomRandomizerMode = newIsClassic ? 1 : 0;
                    HKSilksong_RandomizerAPI.SetMode(newIsClassic ? 1 : 0);
                    break;
                case "QuestRewardBtn":
                    // Reward toggles are saved through GlobalConfig.Save, then the item mappings
                    // are rebuilt so the changed reward pool takes effect.
                    bool newQuest = !GlobalConfig.QuestRewardEnabled.Value;
                    GlobalConfig.QuestRewardEnabled.Value = newQuest;
                    GlobalConfig.Save();
                    SilksongItemRandomizerAPI.SaveLimitsAndRegenerateMappings();
                    break;
                case "BossRewardBtn":
                    bool newBoss = !GlobalConfig.BossRewardEnabled.Value;
                    GlobalConfig.BossRewardEnabled.Value = newBoss;
                    GlobalConfig.Save();
                    SilksongItemRandomizerAPI.SaveLimitsAndRegenerateMappings();
                    break;
                case "SilkHeartBtn":
                    // The toggle state lives in RoomRandomMode; RefreshAllValues reads IsPending
                    // to draw this button.
                    StartingAbilityPicker.RoomRandomMode.Toggle();
                    break;
                case "CompletionBtn":
                    bool newForce = !StartingAbilityPicker.SharedRuntimeSettings.ForceCompletionDisplay;
                    StartingAbilityPicker.SharedRuntimeSettings.ForceCompletionDisplay = newForce;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetForceCompletionDisplay(newForce);
                    break;
                case "TrapDifficultyBtn":
                    int currentDiff = StartingAbilityPicker.SharedRuntimeSettings.TrapDifficulty;
                    // Cycles 0 → 1 → 2 → 0, and the title takes the matching name from
                    // TrapDifficultyNames. Existing traps are rebuilt only while traps are
                    // enabled.
                    int nextDiff = (currentDiff + 1) % 3;
                    StartingAbilityPicker.SharedRuntimeSettings.TrapDifficulty = nextDiff;
                    SilksongItemRandomizerAPI.SetTrapDifficulty(nextDiff);
                    btn.SetTitle(UILocale.Get(TrapDifficultyNames[nextDiff]));
                    if (StartingAbilityPicker.SharedRuntimeSettings.TrapEnabled)
                        SilksongItemRandomizerAPI.RegenerateTrapsNow();
                    break;
                case "CategoryBtn1":
                    // Category buttons 1 to 5 act only in full random mode; otherwise the click
                    // returns without a change and skips the second switch. Each sets both
                    // directions of its ability to the negation of the left flag. A mixed state
                    // with left on and right off therefore becomes both off.
                    if (!StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode) return;
                    bool newDash = !StartingAbilityPicker.SharedRuntimeSettings.DashLeft;
                    StartingAbilityPicker.SharedRuntimeSettings.DashLeft = newDash;
                    StartingAbilityPicker.SharedRuntimeSettings.DashRight = newDash;
                    // Sends all nine direction and heal flags at once, built from
                    // SharedRuntimeSettings after the change.
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetMovementPermissions(BuildCurrentDirectionPermissions());
                    break;
                case "CategoryBtn2":
                    if (!StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode) return;
                    bool newHarpoon = !StartingAbilityPicker.SharedRuntimeSettings.HarpoonLeft;
                    StartingAbilityPicker.SharedRuntimeSettings.HarpoonLeft = newHarpoon;
                    StartingAbilityPicker.SharedRuntimeSettings.HarpoonRight = newHarpoon;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetMovementPermissions(BuildCurrentDirectionPermissions());
                    break;
                case "CategoryBtn3":
                    if (!StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode) return;
                    bool newFloat = !StartingAbilityPicker.SharedRuntimeSettings.FloatLeft;
                    StartingAbilityPicker.SharedRuntimeSettings.FloatLeft = newFloat;
                    StartingAbilityPicker.SharedRuntimeSettings.FloatRight = newFloat;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetMovementPermissions(BuildCurrentDirectionPermissions());
                    break;
                case "CategoryBtn4":
                    if (!StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode) return;
                    bool newWallJump = !StartingAbilityPicker.SharedRuntimeSettings.WallJumpLeft;
                    StartingAbilityPicker.SharedRuntimeSettings.WallJumpLeft = newWallJump;
                    StartingAbilityPicker.SharedRuntimeSettings.WallJumpRight = newWallJump;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetMovementPermissions(BuildCurrentDirectionPermissions());
                    break;
                case "CategoryBtn5":
                    if (!StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode) return;
                    bool newHeal = !StartingAbilityPicker.SharedRuntimeSettings.AllowHeal;
                    StartingAbilityPicker.SharedRuntimeSettings.AllowHeal = newHeal;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetMovementPermissions(BuildCurrentDirectionPermissions());
                    break;
                case "CategoryBtn6":
                    // Attack category: when all three directions are on they all turn off,
                    // otherwise they all turn on. Attack buttons show index 0 for allowed and 1
                    // for blocked, the reverse of SyncButtonState.
                    bool allOn = StartingAbilityPicker.SharedRuntimeSettings.AttackUp &&
                                 StartingAbilityPicker.SharedRuntimeSettings.AttackLeft &&
                                 StartingAbilityPicker.SharedRuntimeSettings.AttackRight;
                    bool newAttack = !allOn;
                    StartingAbilityPicker.SharedRuntimeSettings.AttackUp = newAttack;
                    StartingAbilityPicker.SharedRuntimeSettings.AttackLeft = newAttack;
                    StartingAbilityPicker.SharedRuntimeSettings.AttackRight = newAttack;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetAttackPermissions(newAttack, newAttack, newAttack);
                    // The click's own toggle runs after this handler and turns the button to the new state.
                    btn.SetToggleIndex(allOn ? 1 : 0);
                    // Direction buttons follow the category: 0 when attacks are now allowed, 1
                    // when blocked.
                    GetCachedButton("UpBtn")?.SetToggleIndex(newAttack ? 0 : 1);
                    GetCachedButton("LeftBtn")?.SetToggleIndex(newAttack ? 0 : 1);
                    GetCachedButton("RightBtn")?.SetToggleIndex(newAttack ? 0 : 1);
                    break;
                case "CrestTypeBtn":
                    bool newCrest = !StartingAbilityPicker.SharedRuntimeSettings.CrestRandomEnabled;
                    StartingAbilityPicker.SharedRuntimeSettings.CrestRandomEnabled = newCrest;
                    SilksongItemRandomizerAPI.SetCrestRandomEnabled(newCrest);
                    // Type buttons show their state by text colour, white when enabled and light
                    // grey when disabled.
                    UpdateTypeButtonColor(btn, newCrest);
                    break;
                case "SkillTypeBtn":
                    bool newSkill = !StartingAbilityPicker.SharedRuntimeSettings.SkillItemRandomEnabled;
                    StartingAbilityPicker.SharedRuntimeSettings.SkillItemRandomEnabled = newSkill;
                    SilksongItemRandomizerAPI.SetSkillItemRandomEnabled(newSkill);
                    UpdateTypeButtonColor(btn, newSkill);
                    break;
                case "RelicTypeBtn":
                    bool newRelic = !StartingAbilityPicker.SharedRuntimeSettings.RelicRandomEnabled;
                    StartingAbilityPicker.SharedRuntimeSettings.RelicRandomEnabled = newRelic;
                    SilksongItemRandomizerAPI.SetRelicRandomEnabled(newRelic);
                    UpdateTypeButtonColor(btn, newRelic);
                    break;
            }
        }
        // Runs for every click that did not return earlier, including control types other than
        // Button.
        switch (args.ControlName)
        {
            case "ConfirmBtn":
                // Opens the seed page, then either adopts a typed seed or starts a search.
                StartSeedCalc();
                break;
            case "CalcStartGameBtn":
                // Starts a randomized game; Confirm refuses until a live seed is ready.
                Confirm();
                break;
            case "ResetShopBtn":
                // Unlike ResetAllToDefaults, this reset also clears picks.
                SilksongItemRandomizerAPI.ResetAllData(clearPicks: true);
                break;
            case "ResetPickupBtn":
                // Static invocation with no arguments; nothing happens when the type was not
                // found.
                ExtraCurrencyResetAll?.Invoke(null, null);
                break;
            case "ResetFrostBlacklistBtn":
                ResetFrostBanned?.Invoke(null, null);
                break;
        }
    }

    /// <summary>
    /// Creates the progress labels on SeedCalcPage once. Both the wrapper and its GameObject are
    /// checked, so the labels are rebuilt when the page's objects were destroyed. It returns
    /// without creating anything when the page does not exist yet, leaving the fields null.
    /// </summary>
    private void EnsureSeedCalcDynamicControls()
    {
        if (_calcTitle != null && _calcTitle.gameObject != null) return;
        var page = NativePage.AllInstances.FirstOrDefault(p => p.gameObject.name == "SeedCalcPage");
        if (page == null) return;
        RectTransform parent = page.rectTransform;

        // Local factory: each label starts empty with the given name, font size, position, size,
        // alignment and colour.
        NativeLabel Make(string name, int fontSize, Vector2 pos, Vector2 size, TextAnchor anchor, Color color)
        {
            var label = NativeLabel.Create(parent);
            label.gameObject.name = name;
            label.SetText("");
            label.SetFontSize(fontSize);
            label.SetPosition(pos);
            label.SetSize(size.x, size.y);
            label.SetAlignment(anchor);
            label.SetColor(color);
            return label;
        }

        var panelWhite = new Color(0.92f, 0.92f, 0.92f);
        var yellow = new Color(0.95f, 0.88f, 0.55f);

        // Timer at the top, title below it, the attempt line in the middle and the log in the
        // lower part of the page.
        _calcTimer = Make("SeedCalcDynTimer", 24, new Vector2(0, 336), new Vector2(560, 40), TextAnchor.MiddleCenter, yellow);
        _calcTitle = Make("SeedCalcDynTitle", 28, new Vector2(0, 292), new Vector2(560, 40), TextAnchor.MiddleCenter, yellow);
        _calcTitle.SetText(UILocale.Get("随机化进度"));
        _calcAttempt = Make("SeedCalcDynAttempt", 22, new Vector2(0, 125), new Vector2(560, 32), TextAnchor.MiddleCenter, panelWhite);
        _calcLog = Make("SeedCalcDynLog", 18, new Vector2(0, -105), new Vector2(560, 290), TextAnchor.UpperCenter, panelWhite);
        // The two existing page labels are re-centred to line up with the new ones.
        GetCachedLabel("SeedCalcStatus")?.SetAlignment(TextAnchor.MiddleCenter);
        GetCachedLabel("SeedTitle")?.SetAlignment(TextAnchor.MiddleCenter);

        // Result label sits to the right and stays hidden until a seed is adopted or found.
        _calcResultBig = Make("SeedCalcDynResult", 34, new Vector2(600, 240), new Vector2(620, 60), TextAnchor.MiddleCenter, new Color(0.55f, 0.95f, 0.6f));
        _calcResultBig.Hide();
    }

    /// <summary>
    /// Appends one line, then drops the oldest until at most CalcLogMaxLines remain. With 10 lines
    /// shown, the 11th append removes the first.
    /// </summary>
    private void CalcLogAppend(string line)
    {
        _calcLogLines.Add(line);
        while (_calcLogLines.Count > CalcLogMaxLines)
            _calcLogLines.RemoveAt(0);
        _calcLog?.SetText(string.Join("\n", _calcLogLines));
    }

    // 用最终结果替换最近一条「处理中」记录，避免同一候选出现进行中+结果两行
    private void CalcLogReplaceLast(string line)
    {
        // The search appends a pending line for each candidate and replaces it here. This works
        // only while nothing else is appended between the two calls; an empty log gets the line
        // appended instead.
        if (_calcLogLines.Count > 0)
            _calcLogLines[_calcLogLines.Count - 1] = line;
        else
            _calcLogLines.Add(line);
        _calcLog?.SetText(string.Join("\n", _calcLogLines));
    }

    /// <summary>
    /// Formats elapsed seconds as minutes:seconds.milliseconds and adds hours only when there is at
    /// least one. 65.25 gives "1:05.250" and 3725.5 gives "1:02:05.500".
    /// </summary>
    private static string CalcClockText(double seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        if (ts.Hours > 0)
            return string.Format("{0}:{1:D2}:{2:D2}.{3:D3}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);
        return string.Format("{0}:{1:D2}.{2:D3}", ts.Minutes, ts.Seconds, ts.Milliseconds);
    }

    /// <summary>
    /// Loops until CalcTimerStop stops it, redrawing from the Stopwatch each time, so the shown
    /// time stays exact however irregular the frames are.
    /// </summary>
    private IEnumerator CalcTimerCoroutine()
    {
        while (true)
        {
            if (_calcTimer != null && _calcStopwatch != null)
                _calcTimer.SetText(UILocale.Get("耗时") + ": " + CalcClockText(_calcStopwatch.Elapsed.TotalSeconds));
            yield return new WaitForSecondsRealtime(0.05f);   // 50ms 刷新：精确到毫秒、流畅
        }
    }

    /// <summary>
    /// Stops any earlier timer first so at most one timer coroutine writes the label. The Stopwatch
    /// starts even when uiManager is null; only the display coroutine is skipped then.
    /// </summary>
    private void CalcTimerStart()
    {
        CalcTimerStop();
        _calcStopwatch = Stopwatch.StartNew();
        if (uiManager != null)
            _calcTimerCo = uiManager.StartCoroutine(CalcTimerCoroutine());
    }

    /// <summary>
    /// Stops the display coroutine. With stopText it also writes the final time followed by the
    /// localized reason in parentheses; without it, the label keeps its last value.
    /// </summary>
    private void CalcTimerStop(string stopText = null)
    {
        if (_calcTimerCo != null && uiManager != null)
        {
            uiManager.StopCoroutine(_calcTimerCo);
            _calcTimerCo = null;
        }
        if (stopText != null && _calcTimer != null && _calcStopwatch != null)
            _calcTimer.SetText(UILocale.Get("耗时") + ": " + CalcClockText(_calcStopwatch.Elapsed.TotalSeconds) + "  (" + UILocale.Get(stopText) + ")");
    }

    // 点「←返回设置」只清动态内容，绝不动种子（种子保持不变）。
    private void SeedCalcResetDynamic()
    {
        // The timer label keeps its last text; only the log, the attempt line and the result label
        // are cleared.
        CalcTimerStop();
        _calcLogLines.Clear();
        _calcLog?.SetText("");
        _calcAttempt?.SetText("");
        _calcResultBig?.Hide();
    }

    /// <summary>
    /// Handles the calculation button. It ignores clicks while a search runs, shows SeedCalcPage
    /// and makes sure the progress labels exist. A typed seed is adopted at once and displayed.
    /// Otherwise it starts RollSeedCoroutine, which sets the search flags itself.
    /// </summary>
    private void StartSeedCalc()
    {
        if (_seedRolling)
        {
            ModLog.Info("[MenuChanger] 活种计算正在进行中，忽略重复点击");
            return;
        }
        UIManagerEx.ShowPage("SeedCalcPage");
        EnsureSeedCalcDynamicControls();

        var statusLabel = GetCachedLabel("SeedCalcStatus");
        var resultLabel = GetCachedLabel("SeedCalcResult");

        // 手填种子：跳过计算，直接采用
        if (_seedUserProvided)
        {
            // The SeedInput handler already wrote a typed seed to all three seed stores; here it
            // is only displayed and marked ready.
            int s = StartingAbilityPicker.SharedRuntimeSettings.Seed;
            ModLog.Info("[MenuChanger] 检测到手填种子 " + s + "，直接采用不重新计算");
            _liveSeedReady = true;
            statusLabel?.SetText(UILocale.Get("已采用手填种子"));
            resultLabel?.SetText(UILocale.Get("种子: ") + s);
            if (_calcResultBig != null)
            {
                _calcResultBig.SetText("✓ " + UILocale.Get("种子") + "\n" + s);
                _calcResultBig.Show();
            }
            return;
        }

        // This status text is replaced quickly, since the coroutine sets its own preparing text on
        // its first step.
        statusLabel?.SetText(UILocale.Get("正在计算可行种子，请稍候…"));

        if (uiManager != null)
            uiManager.StartCoroutine(RollSeedCoroutine());
    }

    /// <summary>
    /// Shared by the search coroutine and one worker thread. The worker writes Live, Summary and
    /// ElapsedSeconds first and sets the volatile Done last. The volatile write and read make those
    /// fields visible to the main thread once it sees Done as true.
    /// </summary>
    private sealed class CalcJob { public int Seed; public volatile bool Done; public bool Live; public string Summary; public double ElapsedSeconds; }
    /// <summary>
    /// Writes a found seed to the runtime settings, the picker and the item randomizer, then shows
    /// it in the input without raising the input's change handling. If the change arrived as a
    /// SeedInput edit, HandleValueChangedEvent would cancel the search and mark the seed as typed.
    /// </summary>
    private void ApplySeed(int seed, NativeInput seedInput)
    {
        StartingAbilityPicker.SharedRuntimeSettings.Seed = seed;
        StartingAbilityPicker.StartingAbilityPickerAPI.SetSeed(seed);
        SilksongItemRandomizerAPI.SetSeed(seed);
        _seedUserProvided = false; // 已自动确定为可行种子，之后不保留手动锁定状态
        seedInput.SetTextSilent(seed.ToString());
    }

    // 漫长尝试（可终止）：不限次数尝试随机确定种子，直到找到活种为止；动态显示进度，结尾给出可行种子
    private IEnumerator RollSeedCoroutine()
    {
        // Only one search runs at a time. This yield break comes before the try block, so the
        // finally block does not run and a running search keeps its _seedRolling flag.
        if (_seedRolling) yield break;
        _seedRolling = true;
        _liveSeedReady = false;   // 活种验证完成前禁止开始游戏（GC 硬门）
        _seedRollCanceled = false;
        SilksongItemRandomizerAPI.BeginSeedValidation();  // 验证结束时在 finally 中 EndSeedValidation
        var statusLabel = GetCachedLabel("SeedCalcStatus");
        var resultLabel = GetCachedLabel("SeedCalcResult");
        try
        {
            // 第一段：检查点数据准备
            statusLabel?.SetText(UILocale.Get("正在准备检查点数据…"));
            // 确保动态进度区已创建（自动骰种不经「计算」按钮）
            EnsureSeedCalcDynamicControls();
            SeedCalcResetDynamic();   // 复位上一局的计时器/日志（之后 CalcTimerStart 新建计时器）
            CalcTimerStart();          // 实时耗时：从开始计算就起
            _triedTotal = 0;           // 本次总共试过的候选数
            // SeedInput may not exist yet when the search starts automatically; the loop below
            // waits up to 120 frames for it.
            NativeInput seedInput = GetCachedInput("SeedInput");
            for (int wait = 0; wait < 120 && seedInput == null; wait++)
            {
                yield return null;
                seedInput = GetCachedInput("SeedInput");
            }
            // Without the input the search ends here. The finally block still ends validation and
            // clears _seedRolling, and _liveSeedReady stays false.
            if (seedInput == null)
            {
                ModLog.Warning("[MenuChanger] SeedInput 控件 2 秒内未出现，跳过随机种子");
                statusLabel?.SetText(UILocale.Get("SeedInput 控件未就绪，跳过随机种子"));
                CalcTimerStop();
                yield break;
            }

            // 第二段：不限次数尝试随机确定种子，直到找到活种为止（可终止）。
            // 每轮 20 个候选：先模拟预筛，通过后再生成活种映射。
            // 页面 _calcAttempt 动态显示轮次与已试候选数。
            long seedEntropyTicks = DateTime.UtcNow.Ticks;
            int seedEntropyTick = Environment.TickCount;
            int attempt = 0;
            while (true)
            {
                // Cancel is read here, at the top of each candidate and when a candidate's worker
                // ends; a candidate that was running when the search was canceled has its result
                // dropped.
                if (_seedRollCanceled)
                {
                    // Cancel from the Back button or a typed seed ends the search here without
                    // touching the adopted seed.
                    statusLabel?.SetText(UILocale.Get("计算已取消，保留当前种子"));
                    CalcTimerStop("已取消");
                    yield break;
                }
                // Rounds are shown counting from 1; _triedTotal counts only candidates whose
                // worker finished while the search was not canceled.
                _calcAttempt?.SetText(UILocale.Get("尝试") + ": " + (attempt + 1) + "   " + UILocale.Get("已试候选") + ": " + _triedTotal);
                statusLabel?.SetText(UILocale.Get("正在判定候选种子（已试 " + _triedTotal + " 个）…"));

                for (int sub = 0; sub < 20; sub++)
                {
                    // Second cancel check, at the start of each candidate slot, so a cancel does
                    // not wait for the round to end.
                    if (_seedRollCanceled)
                    {
                        statusLabel?.SetText(UILocale.Get("计算已取消，保留当前种子"));
                        CalcTimerStop("已取消");
                        yield break;
                    }
                    int seed = GameSeedValidator.NextDynamicSeed(seedEntropyTicks, seedEntropyTick, attempt * 20 + sub);
                    // The candidate is shown without raising the change handling, so it is not
                    // taken as a typed seed. It is adopted only by ApplySeed once it proves live.
                    seedInput.SetTextSilent(seed.ToString());
                    resultLabel?.SetText(UILocale.Get("判定中… 候选: " + seed));
                    // Pending line for this candidate, later overwritten with its result by
                    // CalcLogReplaceLast.
                    CalcLogAppend(UILocale.Get("候选") + " " + seed + " …");
                    yield return null;   // 先让界面显示当前候选

                    // Scene connections are rebuilt for the candidate on the main thread before
                    // the worker starts. A failure is logged and the candidate is still checked.
                    try { if (HKSilksong_RandomizerAPI.IsSceneRandomEnabled()) HKSilksong_RandomizerAPI.RegenerateWithSeed(seed); }
                    catch (Exception e) { ModLog.Warning("[MenuChanger] 候选种子房间连接生成失败: " + e.Message); }
                    // One job and one thread per candidate; jobSw times this candidate alone.
                    var job = new CalcJob { Seed = seed };
                    var jobSw = Stopwatch.StartNew();
                    // 后台线程：先模拟预筛，通过后再生成活种映射，不冻结主线程
                    var th = new Thread(() =>
                    {
                        try
                        {
                            // Two-stage check: the simulated filter runs first, and the live
                            // mapping only when it passes. Any exception is caught and marks the
                            // candidate dead, so Done is set even when a check throws.
                            if (!GameSeedValidator.IsSimulatedLive(seed)) { job.Live = false; job.Summary = UILocale.Get("模拟预筛未过"); }
                            else { job.Live = SilksongItemRandomizerAPI.TryGenerateLiveMapping(seed, out var reason); job.Summary = reason; }
                        }
                        catch (Exception ex) { job.Summary = UILocale.Get("异常") + ": " + ex.Message; job.Live = false; }
                        job.ElapsedSeconds = jobSw.Elapsed.TotalSeconds;
                        job.Done = true;
                    });
                    // A background thread does not keep the process alive if the game exits while
                    // a check is running.
                    th.IsBackground = true;
                    th.Start();
                    while (!job.Done) yield return null; // 等候选判定完成（不冻结主线程，界面期间流畅）
                    // A cancel that arrived while the worker ran drops its result without counting
                    // it. continue returns to the top of the slot loop, whose cancel check then
                    // ends the search.
                    if (_seedRollCanceled) continue;
                    double elapsed = job.ElapsedSeconds;
                    _triedTotal++;
                    if (job.Live) // 活种验证通过
                    {
                        ModLog.Info("[MenuChanger] 已筛选出可行随机种子: " + seed);
                        CalcLogReplaceLast("✓ " + UILocale.Get("候选") + " " + seed + " " + UILocale.Get("活种") + string.Format("（{0:F1}s）", elapsed));
                        ApplySeed(seed, seedInput);  // 采用本次候选种子
                        // Only this branch and a typed seed set the flag Confirm checks.
                        _liveSeedReady = true;       // 真活种验证完成 → 才允许开始游戏
                        statusLabel?.SetText(UILocale.Get("活种确认完成，可以开始游戏"));
                        resultLabel?.SetText(UILocale.Get("可行种子: " + seed));
                        if (_calcResultBig != null)
                        {
                            _calcResultBig.SetText("✓ " + UILocale.Get("可行种子") + "\n" + seed);
                            _calcResultBig.Show();
                        }
                        CalcTimerStop();  // 停实时计时器
                        yield break;   // 找到活种即结束
                    }
                    // 该候选非活种/预筛未过 → 结果覆盖该候选的「处理中」记录，继续找下一个
                    string reasonPart = string.IsNullOrEmpty(job.Summary) ? "" : ("：" + job.Summary);
                    // Turns the candidate's pending line into a dead-seed line, with the reason
                    // when there is one and the time taken to one decimal.
                    CalcLogReplaceLast("✗ " + UILocale.Get("候选") + " " + seed + " " + UILocale.Get("死种") + reasonPart + string.Format("（{0:F1}s）", elapsed));
                    resultLabel?.SetText(UILocale.Get("候选 " + seed + " 非活种，继续寻找…"));
                    // 页面停 1 帧：每轮必让 UI 渲一帧（候选页计时/日志留存，不冻主线程）
                    yield return null;
                }
                // After 20 dead candidates the next round starts from a higher index base. The
                // loop ends only on a live seed, a cancel or an exception.
                attempt++;
            }
        }
        finally
        {
            // Runs on every exit after the try was entered, whether by yield break or by
            // exception. It stops the timer, allows a new search and closes the validation opened
            // before the try.
            CalcTimerStop();
            _seedRolling = false;
            SilksongItemRandomizerAPI.EndSeedValidation();
        }
    }

    /// <summary>
    /// Slider values arrive boxed as float and are truncated to int for the counts, so 3.7 becomes
    /// 3; the enemy scale sliders keep the float. Each skill slider sends its new value along with
    /// the other four stored counts, so SetSkillCounts always receives a full set.
    /// </summary>
    private void HandleValueChangedEvent(NativeUIEventArgs args)
    {
        if (args.ControlType == "Slider")
        {
            float val = (float)args.Value;
            switch (args.ControlName)
            {
                case "ItemCountSlider":
                    StartingAbilityPicker.SharedRuntimeSettings.ItemCount = (int)val;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetStartingItemCount((int)val);
                    break;
                case "TotalSkillSlider":
                    StartingAbilityPicker.SharedRuntimeSettings.SkillTotal = (int)val;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetSkillCounts((int)val,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillVertical,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillAttack);
                    break;
                case "VSlider":
                    StartingAbilityPicker.SharedRuntimeSettings.SkillVertical = (int)val;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetSkillCounts(
                        StartingAbilityPicker.SharedRuntimeSettings.SkillTotal,
                        (int)val,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillAttack);
                    break;
                case "HSlider":
                    StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal = (int)val;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetSkillCounts(
                        StartingAbilityPicker.SharedRuntimeSettings.SkillTotal,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillVertical,
                        (int)val,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillAttack);
                    break;
                case "SSlider":
                    StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial = (int)val;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetSkillCounts(
                        StartingAbilityPicker.SharedRuntimeSettings.SkillTotal,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillVertical,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal,
                        (int)val,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillAttack);
                    break;
                case "ASlider":
                    StartingAbilityPicker.SharedRuntimeSettings.SkillAttack = (int)val;
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetSkillCounts(
                        StartingAbilityPicker.SharedRuntimeSettings.SkillTotal,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillVertical,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal,
                        StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial,
                        (int)val);
                    break;
                case "EnemyScaleMinSlider":
                    // Written through reflection; nothing happens when the adjuster type was not
                    // found.
                    ScaleMinProp?.SetValue(null, val);
                    break;
                case "EnemyScaleMaxSlider":
                    ScaleMaxProp?.SetValue(null, val);
                    break;
            }
        }
        else if (args.ControlType == "Input")
        {
            // Input text that does not parse as an integer is ignored.
            string text = (string)args.Value;
            switch (args.ControlName)
            {
                case "CurrencyFirstThresholdInput":
                    // Each threshold is sent with the other stored one, so setting the first to 50
                    // sends 50 plus the current second threshold.
                    if (int.TryParse(text, out int first))
                    {
                        StartingAbilityPicker.SharedRuntimeSettings.CurrencyFirstThreshold = first;
                        SilksongItemRandomizerAPI.SetCurrencyThresholds(first, StartingAbilityPicker.SharedRuntimeSettings.CurrencySecondThreshold);
                    }
                    break;
                case "CurrencySecondThresholdInput":
                    if (int.TryParse(text, out int second))
                    {
                        StartingAbilityPicker.SharedRuntimeSettings.CurrencySecondThreshold = second;
                        SilksongItemRandomizerAPI.SetCurrencyThresholds(StartingAbilityPicker.SharedRuntimeSettings.CurrencyFirstThreshold, second);
                    }
                    break;
                case "SilkSpearPityInput":
                    if (int.TryParse(text, out int pity))
                    {
                        // The pity count is stored in SharedRuntimeSettings and passed to the item
                        // randomizer.
                        StartingAbilityPicker.SharedRuntimeSettings.SilkSpearPityCount = pity;
                        SilksongItemRandomizer.SilksongItemRandomizerAPI.SetSilkSpearPityCount(pity);
                    }
                    break;
                case "SeedInput":
                    if (int.TryParse(text, out int seed))
                    {
                        // 用户手动输入种子：中断任何进行中的自动骰种，并标记为手动锁定（确认时不再覆盖）
                        _seedRollCanceled = true;
                        // Stays set after this handler, so StartSeedCalc adopts the typed seed
                        // instead of searching; ApplySeed clears it when a search later finds a
                        // seed.
                        _seedUserProvided = true;
                        _liveSeedReady = true;   // 手填种子：用户自担，直接放行开始游戏
                        // Written to the same three stores that ApplySeed uses.
                        StartingAbilityPicker.SharedRuntimeSettings.Seed = seed;
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetSeed(seed);
                        SilksongItemRandomizerAPI.SetSeed(seed);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// For both options, index 1 means on: type mode for skill counts, and resetting the seeded
    /// world. Changing the skill mode also swaps which sliders are visible.
    /// </summary>
    private void HandleOptionChangedEvent(NativeUIEventArgs args)
    {
        if (args.ControlType == "Option")
        {
            int idx = (int)args.Value;
            switch (args.ControlName)
            {
                case "SkillModeOption":
                    StartingAbilityPicker.SharedRuntimeSettings.UseTypeMode = (idx == 1);
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetSkillRandomMode(idx == 1);
                    UpdateSlidersVisibility();
                    break;
                case "ResetOption":
                    StartingAbilityPicker.SharedRuntimeSettings.ResetSeedWorld = (idx == 1);
                    StartingAbilityPicker.StartingAbilityPickerAPI.SetResetSeedWorld(idx == 1);
                    break;
            }
        }
    }

    private bool IsFullRandomEnabled()
    {
        return StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode;
    }

    /// <summary>
    /// Snapshot of the nine movement and heal flags in SharedRuntimeSettings, sent as a whole to
    /// SetMovementPermissions. It is internal so other classes in this assembly can build the same
    /// snapshot.
    /// </summary>
    internal static StartingAbilityPicker.DirectionPermissions BuildCurrentDirectionPermissions()
    {
        return new StartingAbilityPicker.DirectionPermissions
        {
            DashLeft = StartingAbilityPicker.SharedRuntimeSettings.DashLeft,
            DashRight = StartingAbilityPicker.SharedRuntimeSettings.DashRight,
            HarpoonLeft = StartingAbilityPicker.SharedRuntimeSettings.HarpoonLeft,
            HarpoonRight = StartingAbilityPicker.SharedRuntimeSettings.HarpoonRight,
            FloatLeft = StartingAbilityPicker.SharedRuntimeSettings.FloatLeft,
            FloatRight = StartingAbilityPicker.SharedRuntimeSettings.FloatRight,
            WallJumpLeft = StartingAbilityPicker.SharedRuntimeSettings.WallJumpLeft,
            WallJumpRight = StartingAbilityPicker.SharedRuntimeSettings.WallJumpRight,
            AllowHeal = StartingAbilityPicker.SharedRuntimeSettings.AllowHeal
        };
    }

    /// <summary>
    /// Sets interactability only: the six category buttons follow full random mode, while the three
    /// attack direction buttons are made clickable on every call.
    /// </summary>
    private void UpdateFullRandomUI()
    {
        bool enabled = IsFullRandomEnabled();

        // 分类按键仅在全随机模式下可点
        foreach (var name in CategoryButtonNames)
        {
            // A button not found, or one without a menuButton, is skipped.
            var btn = GetCachedButton(name);
            if (btn != null && btn.menuButton != null)
                btn.menuButton.interactable = enabled;
        }

        // 上/左/右攻击按键恒可点，不随分类按键变化
        var attackUp = GetCachedButton("UpBtn");
        var attackLeft = GetCachedButton("LeftBtn");
        var attackRight = GetCachedButton("RightBtn");
        if (attackUp != null && attackUp.menuButton != null) attackUp.menuButton.interactable = true;
        if (attackLeft != null && attackLeft.menuButton != null) attackLeft.menuButton.interactable = true;
        if (attackRight != null && attackRight.menuButton != null) attackRight.menuButton.interactable = true;
    }

    private void UpdateCategoryButtonStates()
    {
        // 分类按键失效（不可点）与否由 UpdateFullRandomUI 统一管；这里仅在 full-random 下刷新两态显示
        if (!IsFullRandomEnabled()) return;

        // Index 1 means both directions are on; a mixed left and right state shows 0.
        var dashBtn = GetCachedButton("CategoryBtn1");
        if (dashBtn != null) dashBtn.SetToggleIndex((StartingAbilityPicker.SharedRuntimeSettings.DashLeft && StartingAbilityPicker.SharedRuntimeSettings.DashRight) ? 1 : 0);
        var harpoonBtn = GetCachedButton("CategoryBtn2");
        if (harpoonBtn != null) harpoonBtn.SetToggleIndex((StartingAbilityPicker.SharedRuntimeSettings.HarpoonLeft && StartingAbilityPicker.SharedRuntimeSettings.HarpoonRight) ? 1 : 0);
        var floatBtn = GetCachedButton("CategoryBtn3");
        if (floatBtn != null) floatBtn.SetToggleIndex((StartingAbilityPicker.SharedRuntimeSettings.FloatLeft && StartingAbilityPicker.SharedRuntimeSettings.FloatRight) ? 1 : 0);
        var wallJumpBtn = GetCachedButton("CategoryBtn4");
        if (wallJumpBtn != null) wallJumpBtn.SetToggleIndex((StartingAbilityPicker.SharedRuntimeSettings.WallJumpLeft && StartingAbilityPicker.SharedRuntimeSettings.WallJumpRight) ? 1 : 0);
        var healBtn = GetCachedButton("CategoryBtn5");
        if (healBtn != null) healBtn.SetToggleIndex(StartingAbilityPicker.SharedRuntimeSettings.AllowHeal ? 1 : 0);
        var attackBtn = GetCachedButton("CategoryBtn6");
        if (attackBtn != null) attackBtn.SetToggleIndex((StartingAbilityPicker.SharedRuntimeSettings.AttackUp &&StartingAbilityPicker.SharedRuntimeSettings.AttackLeft &&StartingAbilityPicker.SharedRuntimeSettings.AttackRight) ? 1 : 0);
    }

    /// <summary>
    /// Colours the first Text component found under the button. SetVerticesDirty makes the graphic
    /// rebuild with the new colour.
    /// </summary>
    private void UpdateTypeButtonColor(NativeButton btn, bool isEnabled)
    {
        if (btn == null) return;
        var label = btn.gameObject.GetComponentInChildren<Text>();
        if (label != null)
        {
            label.color = isEnabled ? Color.white : DisabledTextColor;
            label.SetVerticesDirty();
        }
    }

    /// <summary>
    /// Total mode shows only TotalSkillSlider and type mode shows only the four per-type sliders;
    /// missing sliders are skipped.
    /// </summary>
    private void UpdateSlidersVisibility()
    {
        bool useTotalMode = !StartingAbilityPicker.SharedRuntimeSettings.UseTypeMode;
        var totalSlider = GetCachedSlider("TotalSkillSlider");
        if (totalSlider != null) totalSlider.gameObject.SetActive(useTotalMode);
        bool useTypeMode = StartingAbilityPicker.SharedRuntimeSettings.UseTypeMode;
        var vSlider = GetCachedSlider("VSlider");
        var hSlider = GetCachedSlider("HSlider");
        var sSlider = GetCachedSlider("SSlider");
        var aSlider = GetCachedSlider("ASlider");
        if (vSlider != null) vSlider.gameObject.SetActive(useTypeMode);
        if (hSlider != null) hSlider.gameObject.SetActive(useTypeMode);
        if (sSlider != null) sSlider.gameObject.SetActive(useTypeMode);
        if (aSlider != null) aSlider.gameObject.SetActive(useTypeMode);
    }

    /// <summary>
    /// Pushes stored settings into each control: toggles through SyncButtonState with 1 for on,
    /// sliders and options through the no-notify setters, inputs through SetText. It also copies
    /// the attack flags and difficulty from GlobalConfig into SharedRuntimeSettings, so
    /// GlobalConfig wins for those. The view helpers run last because they read the flags written
    /// above.
    /// </summary>
    public void RefreshAllValues()
    {
        SyncButtonState("RoomBtn", StartingAbilityPicker.SharedRuntimeSettings.SceneRandomEnabled);
        SyncButtonState("ItemBtn", StartingAbilityPicker.SharedRuntimeSettings.ItemRandomEnabled);
        SyncButtonState("TrapBtn", StartingAbilityPicker.SharedRuntimeSettings.TrapEnabled);
        SyncButtonState("EnemyBtn", StartingAbilityPicker.SharedRuntimeSettings.EnemyRandomEnabled);
        SyncButtonState("SilkRandomBtn", StartingAbilityPicker.SharedRuntimeSettings.SilkRandomEnabled);
        SyncButtonState("FullRandomBtn", StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode);
        SyncButtonState("RandomModeMainBtn", StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode);  // 随机模式二选一的第一个
        SyncButtonState("TrapMovementBtn", StartingAbilityPicker.SharedRuntimeSettings.TrapMovementEnabled);
        SyncButtonState("SkillTriggerBtn", StartingAbilityPicker.SharedRuntimeSettings.SkillTriggerEnabled);
        SyncButtonState("ShowRoomNameBtn", StartingAbilityPicker.SharedRuntimeSettings.ShowSceneLabel);
        SyncButtonState("ShowRoomSeedBtn", StartingAbilityPicker.SharedRuntimeSettings.ShowSeedLabel);
        var roomModeBtn = GetCachedButton("RoomModeBtn");
        // Room mode 1 shows index 1; every other value shows 0.
        if (roomModeBtn != null) roomModeBtn.SetToggleIndex(StartingAbilityPicker.SharedRuntimeSettings.RoomRandomizerMode == 1 ? 1 : 0);
        // A missing config entry is shown as on.
        SyncButtonState("QuestRewardBtn", GlobalConfig.QuestRewardEnabled == null || GlobalConfig.QuestRewardEnabled.Value);
        SyncButtonState("BossRewardBtn", GlobalConfig.BossRewardEnabled == null || GlobalConfig.BossRewardEnabled.Value);
        var scalingBtn = GetCachedButton("EnemyScaleRandomBtn");
        // Skipped when the button or the reflected property is missing.
        if (scalingBtn != null && ScaleRandomEnabledProp != null)
            scalingBtn.SetToggleIndex((bool)ScaleRandomEnabledProp.GetValue(null) ? 1 : 0);
        SyncButtonState("CompletionBtn", StartingAbilityPicker.SharedRuntimeSettings.ForceCompletionDisplay);
        SyncButtonState("CrestTypeBtn", StartingAbilityPicker.SharedRuntimeSettings.CrestRandomEnabled);
        SyncButtonState("SkillTypeBtn", StartingAbilityPicker.SharedRuntimeSettings.SkillItemRandomEnabled);
        SyncButtonState("RelicTypeBtn", StartingAbilityPicker.SharedRuntimeSettings.RelicRandomEnabled);
        // Attack flags come from GlobalConfig and overwrite the runtime values; the buttons then
        // show 0 for allowed.
        bool upBtnOn = GlobalConfig.AttackUp.Value;
        bool leftBtnOn = GlobalConfig.AttackLeft.Value;
        bool rightBtnOn = GlobalConfig.AttackRight.Value;
        StartingAbilityPicker.SharedRuntimeSettings.AttackUp = upBtnOn;
        StartingAbilityPicker.SharedRuntimeSettings.AttackLeft = leftBtnOn;
        StartingAbilityPicker.SharedRuntimeSettings.AttackRight = rightBtnOn;
        var attackUpBtn = GetCachedButton("UpBtn");
        if (attackUpBtn != null) attackUpBtn.SetToggleIndex(upBtnOn ? 0 : 1);
        var attackLeftBtn = GetCachedButton("LeftBtn");
        if (attackLeftBtn != null) attackLeftBtn.SetToggleIndex(leftBtnOn ? 0 : 1);
        var attackRightBtn = GetCachedButton("RightBtn");
        if (attackRightBtn != null) attackRightBtn.SetToggleIndex(rightBtnOn ? 0 : 1);
        var silkHeartBtn = GetCachedButton("SilkHeartBtn");
        // Index 1 while the room random mode change is pending.
        if (silkHeartBtn != null) silkHeartBtn.SetToggleIndex(StartingAbilityPicker.RoomRandomMode.IsPending ? 1 : 0);

        SetSliderValue("ItemCountSlider", StartingAbilityPicker.SharedRuntimeSettings.ItemCount);
        SetSliderValue("TotalSkillSlider", StartingAbilityPicker.SharedRuntimeSettings.SkillTotal);
        SetSliderValue("VSlider", StartingAbilityPicker.SharedRuntimeSettings.SkillVertical);
        SetSliderValue("HSlider", StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal);
        SetSliderValue("SSlider", StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial);
        SetSliderValue("ASlider", StartingAbilityPicker.SharedRuntimeSettings.SkillAttack);

        // Enemy scale sliders are set only when the reflected properties were found; the values
        // are cast to float.
        if (ScaleMinProp != null)
            SetSliderValue("EnemyScaleMinSlider", (float)ScaleMinProp.GetValue(null));
        if (ScaleMaxProp != null)
            SetSliderValue("EnemyScaleMaxSlider", (float)ScaleMaxProp.GetValue(null));

        SetOptionValue("SkillModeOption", StartingAbilityPicker.SharedRuntimeSettings.UseTypeMode ? 1 : 0);
        SetOptionValue("ResetOption", StartingAbilityPicker.SharedRuntimeSettings.ResetSeedWorld ? 1 : 0);

        // Inputs use SetText. If that raises the value handler, the same numbers are parsed and
        // stored again.
        var firstInput = GetCachedInput("CurrencyFirstThresholdInput");
        if (firstInput != null) firstInput.SetText(StartingAbilityPicker.SharedRuntimeSettings.CurrencyFirstThreshold.ToString());
        var secondInput = GetCachedInput("CurrencySecondThresholdInput");
        if (secondInput != null) secondInput.SetText(StartingAbilityPicker.SharedRuntimeSettings.CurrencySecondThreshold.ToString());
        var silkPityInput = GetCachedInput("SilkSpearPityInput");
        if (silkPityInput != null) silkPityInput.SetText(StartingAbilityPicker.SharedRuntimeSettings.SilkSpearPityCount.ToString());

        var currentSeedLabel = GetCachedLabel("CurrentSeedValue");
        // Shows the current seed as plain text.
        if (currentSeedLabel != null) currentSeedLabel.SetText(StartingAbilityPicker.SharedRuntimeSettings.Seed.ToString());

        var trapBtn = GetCachedButton("TrapDifficultyBtn");
        if (trapBtn != null)
        {
            int diff = StartingAbilityPicker.SharedRuntimeSettings.TrapDifficulty;
            // An out-of-range trap difficulty leaves the button's old title.
            if (diff >= 0 && diff < TrapDifficultyNames.Length) trapBtn.SetTitle(UILocale.Get(TrapDifficultyNames[diff]));
        }

        // Difficulty comes from GlobalConfig, or 0 when the entry is missing.
        StartingAbilityPicker.SharedRuntimeSettings.Difficulty = GlobalConfig.Difficulty != null ? GlobalConfig.Difficulty.Value : 0;
        UpdateDifficultyUI();
        RefreshRepeatLimitInputs();
        UpdateFullRandomUI();
        UpdateCategoryButtonStates();
        UpdateSlidersVisibility();
    }

    /// <summary>
    /// Indexed by TrapDifficulty, which TrapDifficultyBtn cycles through 0, 1 and 2.
    /// </summary>
    private static readonly string[] TrapDifficultyNames = new string[] { "初猎", "专注", "满溢" };

    /// <summary>
    /// DifficultyNames label the summary button; DifficultyTips label DifficultyBtn0 to
    /// DifficultyBtn3, one per index.
    /// </summary>
    private static readonly string[] DifficultyNames = new string[] { "简单", "普通", "困难", "极限" };
    private static readonly string[] DifficultyTips = new string[]
    {
        "简单",
        "普通",
        "困难",
        "极限"
    };

    /// <summary>
    /// Clamps the level into the name table, so -1 shows the first name and 7 the last. Only the
    /// display is clamped; the stored value is left as it is. The selected level's button gets an
    /// arrow prefix.
    /// </summary>
    private void UpdateDifficultyUI()
    {
        int idx = StartingAbilityPicker.SharedRuntimeSettings.Difficulty;
        if (idx < 0) idx = 0;
        if (idx >= DifficultyNames.Length) idx = DifficultyNames.Length - 1;
        var btn = GetCachedButton("DifficultyBtn");
        if (btn != null)
        {
            btn.SetTitle(UILocale.Get("难度：") + UILocale.Get(DifficultyNames[idx]));
        }
        for (int i = 0; i < DifficultyTips.Length; i++)
        {
            var diffBtn = GetCachedButton("DifficultyBtn" + i);
            if (diffBtn != null)
            {
                diffBtn.SetTitle((i == idx ? "▶ " : "") + UILocale.Get(DifficultyTips[i]) + "\n");
            }
        }
    }

    /// <summary>
    /// Sets the slider without notification, so the refresh does not feed back through
    /// HandleValueChangedEvent and write the same values again.
    /// </summary>
    private void SetSliderValue(string sliderName, float value)
    {
        var slider = GetCachedSlider(sliderName);
        if (slider != null)
        {
            slider.SetValueWithoutNotify(value);
        }
    }

    /// <summary>
    /// Same no-notify write for options, so refreshing does not raise HandleOptionChangedEvent.
    /// </summary>
    private void SetOptionValue(string optName, int value)
    {
        var opt = GetCachedOption(optName);
        if (opt != null)
        {
            opt.SetValueWithoutNotify(value);
        }
    }

    /// <summary>
    /// Toggle index 1 means on and 0 off; the attack buttons use the reverse and are set directly.
    /// </summary>
    private void SyncButtonState(string buttonName, bool isEnabled)
    {
        var button = GetCachedButton(buttonName);
        if (button != null)
        {
            button.SetToggleIndex(isEnabled ? 1 : 0);
        }
    }

    /// <summary>
    /// On a cache miss, does a linear search over all live buttons; the first match by GameObject
    /// name wins when names repeat.
    /// </summary>
    private NativeButton GetCachedButton(string name)
    {
        if (!_buttonCache.TryGetValue(name, out var btn))
        {
            btn = NativeButton.AllInstances.FirstOrDefault(b => b.gameObject.name == name);
            if (btn != null) _buttonCache[name] = btn;
        }
        return btn;
    }

    /// <summary>
    /// Same lookup-and-cache scheme as GetCachedButton, over sliders.
    /// </summary>
    private NativeSlider GetCachedSlider(string name)
    {
        if (!_sliderCache.TryGetValue(name, out var slider))
        {
            slider = NativeSlider.AllInstances.FirstOrDefault(s => s.gameObject.name == name);
            if (slider != null) _sliderCache[name] = slider;
        }
        return slider;
    }

    /// <summary>
    /// Same scheme over inputs; the search coroutine polls this each frame until SeedInput appears,
    /// since misses are not cached.
    /// </summary>
    private NativeInput GetCachedInput(string name)
    {
        if (!_inputCache.TryGetValue(name, out var input))
        {
            input = NativeInput.AllInstances.FirstOrDefault(i => i.gameObject.name == name);
            if (input != null) _inputCache[name] = input;
        }
        return input;
    }

    /// <summary>
    /// Same scheme over option controls.
    /// </summary>
    private NativeOption GetCachedOption(string name)
    {
        if (!_optionCache.TryGetValue(name, out var opt))
        {
            opt = NativeOption.AllInstances.FirstOrDefault(o => o.gameObject.name == name);
            if (opt != null) _optionCache[name] = opt;
        }
        return opt;
    }

    /// <summary>
    /// Same scheme over labels; SeedCalcStatus and SeedCalcResult are reached this way.
    /// </summary>
    private NativeLabel GetCachedLabel(string name)
    {
        if (!_labelCache.TryGetValue(name, out var lbl))
        {
            lbl = NativeLabel.AllInstances.FirstOrDefault(l => l.gameObject.name == name);
            if (lbl != null) _labelCache[name] = lbl;
        }
        return lbl;
    }

    /// <summary>
    /// Starts a randomized game. Until _liveSeedReady is true it refuses with a status message,
    /// which differs by whether a search is still running. After that the order is fixed: blackout,
    /// opening settings, data reset, scene connections from the confirmed seed, enemy flag,
    /// templates and config save. Only then come the load, the fade-out and the delayed full apply.
    /// </summary>
    private void Confirm()
    {
        // 活种确认完成前禁止开始游戏（底层硬门：未验证就进游戏必卡）
        if (!_liveSeedReady)
        {
            // A search still running and no search yet both block the start; only the message
            // differs.
            if (_seedRolling)
            {
                ModLog.Warning("[MenuChanger] 种子尚未确定，禁止开始游戏");
                SetCalcStatus("活种计算进行中，等验证完成后再开始游戏");
            }
            else
            {
                ModLog.Warning("[MenuChanger] 尚未验证出活种，禁止开始游戏");
                SetCalcStatus("请先点「开始随机」验证出活种，再开始游戏");
            }
            return;
        }
        // 先显示黑幕遮罩，再设置开局参数
        SilksongItemRandomizer.Plugin.BlackoutShow();
        // The blackout is shown before any setting changes, and HideBlackoutWhenPlaying removes it
        // once loading begins (on the new-game fallbacks, the opening skip does).
        var picker = StartingAbilityPicker.Plugin.Instance;
        // Without the picker plugin the opening settings are skipped and the game still starts.
        if (picker != null)
        {
            picker.SetPendingOpeningSettings(
                StartingAbilityPicker.SharedRuntimeSettings.UseTypeMode,
                StartingAbilityPicker.SharedRuntimeSettings.SkillTotal,
                StartingAbilityPicker.SharedRuntimeSettings.SkillVertical,
                StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal,
                StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial,
                StartingAbilityPicker.SharedRuntimeSettings.SkillAttack,
                StartingAbilityPicker.SharedRuntimeSettings.ItemCount);
        }

        // 开始游戏前重置 SIR 状态，避免上一局已拾取的物品/奖励标记影响生成种子
        SilksongItemRandomizerAPI.ResetAllData(clearPicks: false);

        // 房间随机化开启时按确认种子重新生成连接
        try
        {
            // Scene connections are rebuilt from the confirmed seed; any failure in this block is
            // logged and the start goes on.
            if (HKSilksong_RandomizerAPI.IsSceneRandomEnabled())
            {
                int sceneSeed = StartingAbilityPicker.SharedRuntimeSettings.Seed;
                HKSilksong_RandomizerAPI.RegenerateWithSeed(sceneSeed);
                ModLog.Info("[MenuChanger] 房间随机化已开启，连接已按种子 " + sceneSeed + " 生成");
            }
            else
            {
                ModLog.Info("[MenuChanger] 房间随机化未开启，场景图走原生流程");
                // 防漏：房随未开启时关掉悬浮种子显示，避免误导性的旧种子显示
                try { HKSilksong_RandomizerAPI.SetShowSeedOnScreen(false); ModLog.Info("[MenuChanger] 房随未开启：已隐藏房随种子悬浮显示（避免误导的旧种子）"); } catch { }
            }
        }
        catch (Exception e)
        {
            ModLog.Warning("[MenuChanger] 房间连接定档生成失败: " + e.Message);
        }

        // Sends the enemy flag again so the picker matches SharedRuntimeSettings right before the
        // load.
        StartingAbilityPicker.StartingAbilityPickerAPI.SetEnemyRandomEnabled(StartingAbilityPicker.SharedRuntimeSettings.EnemyRandomEnabled);

        // Templates are primed and settings saved before the load begins.
        SilksongItemRandomizerAPI.PrimeAllTemplates();
        StartingAbilityPicker.StartingAbilityPickerAPI.SaveAllSettingsToConfig();

        // 通过初始存档开局
        StartGameViaInitialSave(false);
        // Hide only starts the fade; the load call above has already run.
        Hide();
        var mod = MenuChangerMod.Instance;
        if (mod != null)
        {
            // Runs after the load has been requested and the fade has started.
            mod.StartDelayedFullApply();
        }
    }

    /// <summary>
    /// Loads InitialSave/user1.dat from beside this assembly into the pending profile slot through
    /// GameManager.LoadGameFromUI. Four cases fall back to the game's own new-game start with the
    /// same permaDeath value: no GameManager, no file, data without playerData, or an exception.
    /// </summary>
    private void StartGameViaInitialSave(bool permaDeath)
    {
        // 初始存档开局：走 GameManager.LoadGameFromUI 加载路径，失败时回退原生新档流程
        SkipToFirstAct.EnableSkip();
        // The Blank page replaces any menu page for the duration of the load.
        UIManagerEx.ShowPage("Blank");
        var gm = GameManager.instance;
        if (gm == null)
        {
            ModLog.Error("[MenuChanger] GameManager 未就绪，回退原生新档流程");
            UIManager.instance.StartNewGame(permaDeath, false);
            return;
        }
        // The slot comes from ProfileManager.PendingProfile and is passed straight to
        // LoadGameFromUI.
        int profile = ProfileManager.PendingProfile;
        try
        {
            string dll = typeof(MenuChangerMod).Assembly.Location;
            // The path is built from the assembly's own location, so the save must ship in a
            // folder next to it.
            string initialPath = Path.Combine(Path.GetDirectoryName(dll), InitialSaveDirName, InitialSaveFileName);
            if (!File.Exists(initialPath))
            {
                ModLog.Error("[MenuChanger] 初始存档缺失: " + initialPath + "，回退原生新档流程");
                UIManager.instance.StartNewGame(permaDeath, false);
                return;
            }
            byte[] rawBytes = File.ReadAllBytes(initialPath);
            // The raw bytes go through the game's own save decoding before they are deserialized.
            string json = gm.GetJsonForSaveBytes(rawBytes);
            var data = SaveDataUtility.DeserializeSaveData<SaveGameData>(json);
            if (data == null || data.playerData == null)
            {
                ModLog.Error("[MenuChanger] 初始存档反序列化失败，回退原生新档流程");
                UIManager.instance.StartNewGame(permaDeath, false);
                return;
            }
            if (permaDeath)
            {
                // Steel mode is applied by turning permadeath on in the loaded data.
                data.playerData.permadeathMode = GlobalEnums.PermadeathModes.On;
            }
            ModLog.Info($"[MenuChanger] 初始存档开局：注入 saveSlot={profile}（user{profile}.dat，原生 lastProfileIndex），permaDeath={permaDeath}");
            // Started before the load call, so the watcher is already running when the game state
            // changes.
            if (MenuChangerMod.Instance != null)
                MenuChangerMod.Instance.StartCoroutine(HideBlackoutWhenPlaying());
            gm.LoadGameFromUI(profile, data);
        }
        catch (Exception ex)
        {
            ModLog.Error($"[MenuChanger] 初始存档开局异常: {ex}，回退原生新档流程");
            UIManager.instance.StartNewGame(permaDeath, false);
        }
    }

    /// <summary>
    /// Waits until the game reaches LOADING or PLAYING, or until about 25 seconds of unscaled time
    /// pass. It hides the blackout in either case, and a failure to hide is only logged.
    /// </summary>
    private IEnumerator HideBlackoutWhenPlaying()
    {
        for (float timeout = 25f; timeout > 0f; timeout -= Time.unscaledDeltaTime)
        {
            var gm = GameManager.instance;
            if (gm != null && (gm.GameState == GlobalEnums.GameState.LOADING || gm.GameState == GlobalEnums.GameState.PLAYING))
                break;
            yield return null;
        }
        ModLog.Info("[MenuChanger] 初始存档开局：Prime 黑幕移除，交给原生淡入");
        try { SilksongItemRandomizer.Plugin.BlackoutHide(); } catch (Exception e) { ModLog.Warning("[MenuChanger] Prime 黑幕移除异常: " + e.Message); }
    }

    /// <summary>
    /// Turns the randomizers off for Classic and Steel starts, in SharedRuntimeSettings and in each
    /// mod's API, including the enemy adjuster through reflection.
    /// </summary>
    private void ApplyVanillaSettings()
    {
        StartingAbilityPicker.SharedRuntimeSettings.ItemRandomEnabled = false;
        StartingAbilityPicker.SharedRuntimeSettings.CrestRandomEnabled = false;
        StartingAbilityPicker.SharedRuntimeSettings.SkillItemRandomEnabled = false;
        StartingAbilityPicker.SharedRuntimeSettings.RelicRandomEnabled = false;
        StartingAbilityPicker.SharedRuntimeSettings.TrapEnabled = false;
        StartingAbilityPicker.SharedRuntimeSettings.TrapMovementEnabled = false;
        StartingAbilityPicker.SharedRuntimeSettings.SceneRandomEnabled = false;
        StartingAbilityPicker.SharedRuntimeSettings.SkillTriggerEnabled = false;
        StartingAbilityPicker.SharedRuntimeSettings.EnemyRandomEnabled = false;
        StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode = false;
        StartingAbilityPicker.SharedRuntimeSettings.ResetSeedWorld = false;

        SilksongItemRandomizerAPI.SetEnabled(false);
        SilksongItemRandomizerAPI.SetCrestRandomEnabled(false);
        SilksongItemRandomizerAPI.SetSkillItemRandomEnabled(false);
        SilksongItemRandomizerAPI.SetRelicRandomEnabled(false);
        SilksongItemRandomizerAPI.SetTrapEnabled(false);
        SilksongItemRandomizerAPI.SetTrapMovementEnabled(false);

        // Room randomization is turned off through its own API.
        HKSilksong_RandomizerAPI.SetEnabled(false);
        EnemyEnabledProp?.SetValue(null, false);

        StartingAbilityPicker.StartingAbilityPickerAPI.SetFullRandomMode(false);
        StartingAbilityPicker.StartingAbilityPickerAPI.SetResetSeedWorld(false);
    }

    /// <summary>
    /// Starts a game with the randomizers off. It is blocked only while a search runs and does not
    /// check _liveSeedReady. After ApplyVanillaSettings it follows Confirm's order, minus the
    /// blackout, the data reset and the scene regeneration.
    /// </summary>
    private void StartGame(bool permaDeath)
    {
        if (_seedRolling)
        {
            ModLog.Warning("[MenuChanger] 种子尚未确定，禁止开始游戏");
            return;
        }
        ApplyVanillaSettings();

        var picker = StartingAbilityPicker.Plugin.Instance;
        if (picker != null)
        {
            picker.SetPendingOpeningSettings(
                StartingAbilityPicker.SharedRuntimeSettings.UseTypeMode,
                StartingAbilityPicker.SharedRuntimeSettings.SkillTotal,
                StartingAbilityPicker.SharedRuntimeSettings.SkillVertical,
                StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal,
                StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial,
                StartingAbilityPicker.SharedRuntimeSettings.SkillAttack,
                StartingAbilityPicker.SharedRuntimeSettings.ItemCount);
        }

        StartingAbilityPicker.StartingAbilityPickerAPI.SetEnemyRandomEnabled(StartingAbilityPicker.SharedRuntimeSettings.EnemyRandomEnabled);
        SilksongItemRandomizerAPI.PrimeAllTemplates();
        StartingAbilityPicker.StartingAbilityPickerAPI.SaveAllSettingsToConfig();

        // The permaDeath value is forwarded, so the Steel button turns on permadeath in the loaded
        // data.
        StartGameViaInitialSave(permaDeath);
        Hide();
        if (MenuChangerMod.Instance != null)
        {
            MenuChangerMod.Instance.StartDelayedFullApply();
        }
    }

    /// <summary>
    /// Rebuilds the page cycle from all pages in NativePage.AllInstances order, leaving out
    /// ModeSelect, SeedCalcPage and Blank so the arrows never land on them.
    /// </summary>
    public void RefreshPageList()
    {
        pageOrder = NativePage.AllInstances.Select(p => p.gameObject.name).Where(n => n != "ModeSelect" && n != "SeedCalcPage" && n != "Blank").ToList();
    }

    /// <summary>
    /// Empty names are ignored; the indicator is updated after every page change.
    /// </summary>
    public void ShowPage(string pageName)
    {
        if (string.IsNullOrEmpty(pageName)) return;
        UIManagerEx.ShowPage(pageName);
        UpdatePageIndicator();
    }

    /// <summary>
    /// Shows "n/total" for the current page and hides itself when there is a single page. It leaves
    /// the old text when the current page is not in pageOrder or nothing is showing.
    /// </summary>
    public void UpdatePageIndicator()
    {
        if (pageIndicator == null) return;
        string current = GetCurrentShowingPageName();
        if (string.IsNullOrEmpty(current) || pageOrder.Count == 0) return;
        int index = pageOrder.IndexOf(current);
        if (index >= 0)
        {
            pageIndicator.SetText($"{index + 1}/{pageOrder.Count}");
            pageIndicator.gameObject.SetActive(pageOrder.Count > 1);
        }
    }

    /// <summary>
    /// Wraps around: with 5 pages, index 0 and delta -1 gives (0 - 1 + 5) % 5 = 4. A page outside
    /// pageOrder has index -1, so delta 1 goes to page 0 and delta -1 gives (-1 - 1 + 5) % 5 = 3.
    /// </summary>
    public void SwitchPage(int delta)
    {
        if (pageOrder.Count == 0) return;
        string current = GetCurrentShowingPageName();
        if (string.IsNullOrEmpty(current)) return;
        int currentIndex = pageOrder.IndexOf(current);
        int nextIndex = (currentIndex + delta + pageOrder.Count) % pageOrder.Count;
        ShowPage(pageOrder[nextIndex]);
    }

    /// <summary>
    /// Returns the first page in NativePage.AllInstances that reports showing, or null when none
    /// does.
    /// </summary>
    private string GetCurrentShowingPageName()
    {
        foreach (var page in NativePage.AllInstances)
        {
            if (page != null && page.isShowing)
                return page.gameObject.name;
        }
        return null;
    }

    /// <summary>
    /// Needs Initialize first, since it uses root and uiManager. Remembers the page to return to,
    /// refreshes every control, activates the root and fades in, then opens Main or the first page.
    /// </summary>
    public void Show(NativePage fromPage = null)
    {
        parentPage = fromPage;
        RefreshAllValues();
        root.SetActive(true);
        uiManager.StartCoroutine(FadeIn());
        // With an empty pageOrder no page is opened, and the panel fades in without changing the
        // page.
        if (pageOrder.Contains("Main"))
            ShowPage("Main");
        else if (pageOrder.Count > 0)
            ShowPage(pageOrder[0]);
    }

    /// <summary>
    /// The text is passed through UILocale before it is shown.
    /// </summary>
    private void SetCalcStatus(string text)
    {
        GetCachedLabel("SeedCalcStatus")?.SetText(UILocale.Get(text));
    }

    /// <summary>
    /// Only starts the fade; FadeOut later deactivates root and shows parentPage.
    /// </summary>
    public void Hide()
    {
        uiManager.StartCoroutine(FadeOut());
    }

    /// <summary>
    /// Input is enabled at the start of the fade. Alpha rises by three times the unscaled frame
    /// time, so a full fade takes about a third of a second. At 60 fps each frame adds about 0.05,
    /// reaching 1 in 20 frames.
    /// </summary>
    private IEnumerator FadeIn()
    {
        canvasGroup.alpha = 0f;
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;
        while (canvasGroup.alpha < 1f)
        {
            canvasGroup.alpha += Time.unscaledDeltaTime * 3f;
            yield return null;
        }
        // Snaps to exactly 1, since the last step can overshoot.
        canvasGroup.alpha = 1f;
    }

    /// <summary>
    /// Input is disabled first so clicks during the fade are ignored. At the end, the root is
    /// deactivated and the page passed to Show is shown again.
    /// </summary>
    private IEnumerator FadeOut()
    {
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
        while (canvasGroup.alpha > 0f)
        {
            canvasGroup.alpha -= Time.unscaledDeltaTime * 3f;
            yield return null;
        }
        // Snaps to exactly 0, since the last step can undershoot.
        canvasGroup.alpha = 0f;
        if (root != null) root.SetActive(false);
        if (parentPage != null) parentPage.Show(true);
    }
}
