/*
 * Builds an in-game settings panel under the game's UICanvas and drives it. The panel edits
 * randomizer settings, picks a seed and starts a new game. One handler on NativeUIEventDispatcher
 * routes each control event by event type and control name. Each handler writes the new value into
 * StartingAbilityPicker.SharedRuntimeSettings and forwards it to the matching randomizer API, or
 * to reflected static members when those types can be loaded. RefreshAllValues pushes the stored
 * values back into controls that are looked up by GameObject name and cached. A seed-rolling
 * coroutine shares flags with the seed input and the start buttons, so no game starts while it
 * runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using StartingAbilityPicker;
using Cursor = UnityEngine.Cursor;
using NativeUIMaker;
using HKSilksong_Randomizer;
using UnityEngine.Windows;

namespace MenuChanger
{
    public class NativeConfigPanel
    {
        #region 反射缓存（赋给 static readonly 字段，静态构造期间用字段引用 EnemyRandoAdjusterType 是安全的）
        /// <summary>
        /// Type.GetType with an assembly-qualified name returns null when that assembly is not
        /// loaded. Every reflected member below is then null through the ?. operator, and each use
        /// site checks for null or uses ?. again, so enemy-scale controls quietly do nothing. These
        /// fields are set once, when the class is first initialised.
        /// </summary>
        private static readonly Type EnemyRandoAdjusterType =
            Type.GetType("SilksongItemRandomizer.EnemyRandoAdjuster, SilksongItemRandomizer");
        /// <summary>
        /// Every property lookup asks for public static members only. The later SetValue and
        /// GetValue calls therefore pass null as the target instance.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo EnemyEnabledProp =
            EnemyRandoAdjusterType?.GetProperty("Enabled", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        private static readonly System.Reflection.PropertyInfo ScaleRandomEnabledProp =
            EnemyRandoAdjusterType?.GetProperty("ScaleRandomEnabled", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        private static readonly System.Reflection.PropertyInfo ScaleMinProp =
            EnemyRandoAdjusterType?.GetProperty("ScaleMin", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        private static readonly System.Reflection.PropertyInfo ScaleMaxProp =
            EnemyRandoAdjusterType?.GetProperty("ScaleMax", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        /// <summary>
        /// ResetAll and ResetFrostBannedScenes are looked up as public static methods and are later
        /// invoked with no target and no arguments. If either type or method is missing, the
        /// matching reset button does nothing.
        /// </summary>
        private static readonly Type ExtraCurrencyType =
            Type.GetType("SilksongItemRandomizer.Extracurrencypickup, SilksongItemRandomizer");
        private static readonly System.Reflection.MethodInfo ExtraCurrencyResetAll =
            ExtraCurrencyType?.GetMethod("ResetAll", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        private static readonly Type TrapRandomizerType =
            Type.GetType("SilksongItemRandomizer.TrapRandomizer, SilksongItemRandomizer");
        private static readonly System.Reflection.MethodInfo ResetFrostBanned =
            TrapRandomizerType?.GetMethod("ResetFrostBannedScenes", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        #endregion

        private static NativeConfigPanel _instance;
        /// <summary>
        /// Lazily created singleton: the first read of Instance builds the panel object, and every
        /// later read returns the same one. Reset clears its fields but keeps the instance itself.
        /// </summary>
        public static NativeConfigPanel Instance => _instance ?? (_instance = new NativeConfigPanel());

        /// <summary>
        /// Only checks whether root is active. FadeOut deactivates root only after the alpha
        /// reaches zero, so IsShowing stays true for the whole fade-out, even though input is
        /// already blocked.
        /// </summary>
        public bool IsShowing => root != null && root.activeSelf;

        private GameObject root;
        private CanvasGroup canvasGroup;
        private UIManager uiManager;
        /// <summary>
        /// Filled only by RefreshPageList, which takes the names of NativePage.AllInstances in
        /// their enumeration order. Until that runs the list is empty: page arrows and the
        /// indicator then do nothing, and Show opens no page.
        /// </summary>
        private List<string> pageOrder = new List<string>();
        private NativePage parentPage;

        // 翻页指示
        private NativeLabel pageIndicator;

        /// <summary>
        /// Every NativeInput found under the page named RepeatLimitPage, including inactive ones.
        /// Each input's GameObject name selects which ItemLimitConfig field it edits.
        /// </summary>
        private List<NativeInput> _repeatLimitInputs = new List<NativeInput>();

        // 活种计算状态
        private bool _seedRolling = false;       // 正在计算
        /// <summary>
        /// Set the first time StartAutoSeedRoll runs and never cleared by Reset, so the cold-start
        /// roll happens at most once for this instance.
        /// </summary>
        private bool _seedRolledOnce = false;     // 冷启动已触发
        /// <summary>
        /// Set by the seed input and by the calculation page's back button, and read between
        /// candidates by RollSeedCoroutine. The coroutine clears it again each time a new roll
        /// starts.
        /// </summary>
        private bool _seedRollCanceled = false;   // 用户已手动改种子，取消计算
        /// <summary>
        /// Set when the user types a numeric seed and cleared by ApplySeed. StartSeedCalc uses it
        /// to decide whether to keep the typed seed or roll a new one.
        /// </summary>
        private bool _seedUserProvided = false;   // 用户手填的种子，直接采用不重算

        #region 组件缓存
        /// <summary>
        /// Name-keyed lookups for controls built elsewhere. Only successful lookups are stored, so
        /// a control that does not exist yet is searched for again on the next call. Reset empties
        /// all five caches so that references to destroyed objects are not reused.
        /// </summary>
        private readonly Dictionary<string, NativeButton> _buttonCache = new Dictionary<string, NativeButton>();
        private readonly Dictionary<string, NativeSlider> _sliderCache = new Dictionary<string, NativeSlider>();
        private readonly Dictionary<string, NativeInput> _inputCache = new Dictionary<string, NativeInput>();
        private readonly Dictionary<string, NativeOption> _optionCache = new Dictionary<string, NativeOption>();
        private readonly Dictionary<string, NativeLabel> _labelCache = new Dictionary<string, NativeLabel>();

        /// <summary>
        /// Searches NativeButton.AllInstances for the first button whose GameObject name matches.
        /// If two buttons share a name, the first one enumerated wins and stays cached. The other
        /// four getters below follow the same pattern for their own control types.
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

        private NativeSlider GetCachedSlider(string name)
        {
            if (!_sliderCache.TryGetValue(name, out var slider))
            {
                slider = NativeSlider.AllInstances.FirstOrDefault(sl => sl.gameObject.name == name);
                if (slider != null) _sliderCache[name] = slider;
            }
            return slider;
        }

        private NativeInput GetCachedInput(string name)
        {
            if (!_inputCache.TryGetValue(name, out var input))
            {
                input = NativeInput.AllInstances.FirstOrDefault(inp => inp.gameObject.name == name);
                if (input != null) _inputCache[name] = input;
            }
            return input;
        }

        private NativeOption GetCachedOption(string name)
        {
            if (!_optionCache.TryGetValue(name, out var option))
            {
                option = NativeOption.AllInstances.FirstOrDefault(opt => opt.gameObject.name == name);
                if (option != null) _optionCache[name] = option;
            }
            return option;
        }

        private NativeLabel GetCachedLabel(string name)
        {
            if (!_labelCache.TryGetValue(name, out var label))
            {
                label = NativeLabel.AllInstances.FirstOrDefault(lb => lb.gameObject.name == name);
                if (label != null) _labelCache[name] = label;
            }
            return label;
        }
        #endregion

        /// <summary>
        /// The private constructor means the panel can only be obtained through Instance.
        /// </summary>
        private NativeConfigPanel() { }

        /// <summary>
        /// Drops every scene object reference and every cached control, so the next Initialize
        /// builds a new root. The seed flags and _uiEventHandler are left as they are.
        /// SubscribeToGlobalEvents removes the old handler before adding a new one, so a rebuild
        /// does not handle events twice.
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

        public void Initialize()
        {
            // Building is idempotent: once root exists, later calls return immediately and do not
            // subscribe or refresh again.
            if (root != null) return;

            // ✅ 初始化 PrefabMenuObjects
            NativeUIMaker.PrefabMenuObjects.Initialize();

            uiManager = UIManager.instance;
            // Without a UIManager nothing is built and root stays null, so a later call retries.
            // PrefabMenuObjects.Initialize above runs again on each retry.
            if (uiManager == null) return;

            // 根节点挂在 UICanvas 下
            root = new GameObject("NativeConfigPanel");
            root.transform.SetParent(uiManager.UICanvas.transform, false);

            // The CanvasGroup starts fully transparent, with no input and no raycast blocking, and
            // root starts inactive. Show and FadeIn switch all of these on together.
            canvasGroup = root.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            root.SetActive(false);

            var panelObj = new GameObject("Panel");
            panelObj.transform.SetParent(root.transform, false);
            var panelRect = panelObj.AddComponent<RectTransform>();
            panelRect.sizeDelta = new Vector2(1200, 800);
            panelRect.anchorMin = Vector2.zero;
            panelRect.anchorMax = Vector2.one;
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.anchoredPosition = Vector2.zero;

            // Page counter text such as "2/5", placed near the bottom of the panel. It stays
            // hidden until UpdatePageIndicator finds more than one page.
            pageIndicator = NativeUIMaker.NativeLabel.Create(panelRect);
            pageIndicator.SetText("1/1");
            pageIndicator.SetFontSize(32);
            pageIndicator.SetPosition(new Vector2(0, -420));
            pageIndicator.SetSize(200, 60);
            pageIndicator.SetAlignment(TextAnchor.MiddleCenter);
            pageIndicator.gameObject.SetActive(false);

            // Order matters. The event handler must be in place before controls send events, and
            // the repeat-limit inputs are bound before RefreshAllValues writes their current
            // values.
            SubscribeToGlobalEvents();
            BindRepeatLimitInputs();
            RefreshAllValues();
        }

        /// <summary>冷启动时异步刷新一个满足硬门槛的种子。</summary>
        public void StartAutoSeedRoll()
        {
            // The flag is set before the coroutine is started. If uiManager is null, no roll
            // happens and later calls still return at the first line.
            if (_seedRolledOnce) return;
            _seedRolledOnce = true;
            if (uiManager != null) uiManager.StartCoroutine(RollSeedCoroutine());
        }

        // ==================== 重置 ====================
        public void ResetAllToDefaults()
        {
            // Writes the defaults into SharedRuntimeSettings first and then mirrors them into the
            // randomizer APIs. Fields not written here, such as RoomRandomizerMode, UseTypeMode,
            // ResetSeedWorld and Seed, keep their current values.
            StartingAbilityPicker.SharedRuntimeSettings.SceneRandomEnabled = false;
            StartingAbilityPicker.SharedRuntimeSettings.ItemRandomEnabled = true;
            StartingAbilityPicker.SharedRuntimeSettings.TrapEnabled = false;
            StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode = false;
            StartingAbilityPicker.SharedRuntimeSettings.CrestRandomEnabled = false;
            // The skill-item and relic flags are not forced to a fixed value. They are copied from
            // what the item randomizer currently reports, so a reset keeps whatever state it
            // already holds.
            StartingAbilityPicker.SharedRuntimeSettings.SkillItemRandomEnabled = SilksongItemRandomizer.SilksongItemRandomizerAPI.IsSkillItemRandomEnabled();
            StartingAbilityPicker.SharedRuntimeSettings.RelicRandomEnabled = SilksongItemRandomizer.SilksongItemRandomizerAPI.IsRelicRandomEnabled();
            StartingAbilityPicker.SharedRuntimeSettings.SilkRandomEnabled = false;
            StartingAbilityPicker.SharedRuntimeSettings.EnemyRandomEnabled = false;
            // Enemy randomization is turned off in the shared settings and through the picker API.
            // The enemy scale range is reset separately below through reflection.
            StartingAbilityPicker.StartingAbilityPickerAPI.SetEnemyRandomEnabled(false);
            StartingAbilityPicker.SharedRuntimeSettings.ShowSceneLabel = true;
            StartingAbilityPicker.SharedRuntimeSettings.ShowSeedLabel = true;
            StartingAbilityPicker.SharedRuntimeSettings.TrapMovementEnabled = false;
            StartingAbilityPicker.SharedRuntimeSettings.ForceCompletionDisplay = true;

            // 同步到底层 API
            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetEnabled(true);
            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetTrapEnabled(false);
            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetTrapMovementEnabled(false);
            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetCrestRandomEnabled(false);
            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetRelicRandomEnabled(SilksongItemRandomizer.SilksongItemRandomizerAPI.IsRelicRandomEnabled());
            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetSilkRandomEnabled(false);

            // The five skill counters are zeroed in the shared settings and then passed together
            // to SetSkillCounts, so the API receives the same values the sliders will show.
            StartingAbilityPicker.SharedRuntimeSettings.SkillTotal = 0;
            StartingAbilityPicker.SharedRuntimeSettings.SkillVertical = 0;
            StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal = 0;
            StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial = 0;
            StartingAbilityPicker.SharedRuntimeSettings.SkillAttack = 0;
            StartingAbilityPickerAPI.SetSkillCounts(0, 0, 0, 0, 0);
            
            StartingAbilityPicker.SharedRuntimeSettings.ItemCount = 0;
            StartingAbilityPickerAPI.SetStartingItemCount(0);

            // Each reflected write is skipped when its property could not be found. With the
            // minimum and maximum both set to 1.0, the scale range holds a single value.
            if (ScaleRandomEnabledProp != null) ScaleRandomEnabledProp.SetValue(null, true);
            if (ScaleMinProp != null) ScaleMinProp.SetValue(null, 1.0f);
            if (ScaleMaxProp != null) ScaleMaxProp.SetValue(null, 1.0f);

            StartingAbilityPicker.SharedRuntimeSettings.AllowHeal = false;
            StartingAbilityPicker.SharedRuntimeSettings.DashLeft = false;
            StartingAbilityPicker.SharedRuntimeSettings.DashRight = false;
            StartingAbilityPicker.SharedRuntimeSettings.HarpoonLeft = false;
            StartingAbilityPicker.SharedRuntimeSettings.HarpoonRight = false;
            StartingAbilityPicker.SharedRuntimeSettings.FloatLeft = false;
            StartingAbilityPicker.SharedRuntimeSettings.FloatRight = false;
            StartingAbilityPicker.SharedRuntimeSettings.WallJumpLeft = false;
            StartingAbilityPicker.SharedRuntimeSettings.WallJumpRight = false;

            // 攻击权限
            StartingAbilityPickerAPI.SetAttackPermissions(true, true, true);

            StartingAbilityPicker.SharedRuntimeSettings.ColdResistOwned = false;
            StartingAbilityPicker.SharedRuntimeSettings.SwimOwned = false;

            StartingAbilityPicker.SharedRuntimeSettings.TrapDifficulty = 0;
            // Settings are saved before RefreshAllValues runs. RefreshAllValues reloads the attack
            // flags from GlobalConfig into SharedRuntimeSettings, so the true values passed to
            // SetAttackPermissions above become visible only through that reload.
            StartingAbilityPicker.StartingAbilityPickerAPI.SaveAllSettingsToConfig();

            RefreshAllValues();
            
            // A failure here is logged as a warning and does not stop the staggered apply that
            // follows.
            try { SilksongItemRandomizer.SilksongItemRandomizerAPI.ResetAllData(); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning($"[MenuChanger] 重置 SIR 本地数据失败: {ex.Message}"); }

            // 重置仅写 SharedRuntime / 底层 API，这里触发一次分批应用。
            if (MenuChangerMod.Instance != null)
                MenuChangerMod.Instance.StartCoroutine(MenuChangerMod.Instance.ApplySharedSettingsStaggered());
        }

        /// <summary>
        /// Binds each repeat-limit input to one ItemLimitConfig field, chosen by the input's
        /// GameObject name. Unknown names get a listener that never changes anything, because the
        /// switch has no matching case and GetLimitValue returns 0 before and after.
        /// </summary>
        private void BindRepeatLimitInputs()
        {
            var repeatPage = NativePage.AllInstances.FirstOrDefault(p => p.gameObject.name == "RepeatLimitPage");
            if (repeatPage == null) return;
            // Passing true includes inactive children, so inputs on a page that is not currently
            // shown are still bound.
            _repeatLimitInputs = repeatPage.gameObject.GetComponentsInChildren<NativeInput>(true).ToList();
            if (_repeatLimitInputs.Count == 0)
            {
                UnityEngine.Debug.LogWarning("[NativeConfigPanel] RepeatLimitPage 下没有找到任何 NativeInput 控件");
                return;
            }
            foreach (var input in _repeatLimitInputs)
            {
                // The name is copied into a local inside the loop, so each listener keeps its own
                // input's name.
                var capturedName = input.gameObject.name;
                input.AddTextChangedListener(text =>
                {
                    // Text that is not an integer, such as an empty box while the user is typing,
                    // is ignored and the stored limit stays unchanged.
                    if (int.TryParse(text, out int newVal))
                    {
                        // 检查值是否真的发生了变化
                        int oldVal = GetLimitValue(capturedName);
                        switch (capturedName)
                        {
                            case "Input_LimitSkillItem": SilksongItemRandomizer.ItemLimitConfig.LimitSkillItem = newVal; break;
                            case "Input_LimitRelic": SilksongItemRandomizer.ItemLimitConfig.LimitRelic = newVal; break;
                            case "Input_LimitOtherItem": SilksongItemRandomizer.ItemLimitConfig.LimitOtherItem = newVal; break;
                            case "Input_LimitUpSlash": SilksongItemRandomizer.ItemLimitConfig.LimitUpSlash = newVal; break;
                            case "Input_LimitLeftSlash": SilksongItemRandomizer.ItemLimitConfig.LimitLeftSlash = newVal; break;
                            case "Input_LimitRightSlash": SilksongItemRandomizer.ItemLimitConfig.LimitRightSlash = newVal; break;
                            case "Input_LimitDashLeft": SilksongItemRandomizer.ItemLimitConfig.LimitDashLeft = newVal; break;
                            case "Input_LimitDashRight": SilksongItemRandomizer.ItemLimitConfig.LimitDashRight = newVal; break;
                            case "Input_LimitHarpoonLeft": SilksongItemRandomizer.ItemLimitConfig.LimitHarpoonLeft = newVal; break;
                            case "Input_LimitHarpoonRight": SilksongItemRandomizer.ItemLimitConfig.LimitHarpoonRight = newVal; break;
                            case "Input_LimitFloatLeft": SilksongItemRandomizer.ItemLimitConfig.LimitFloatLeft = newVal; break;
                            case "Input_LimitFloatRight": SilksongItemRandomizer.ItemLimitConfig.LimitFloatRight = newVal; break;
                            case "Input_LimitWallJumpLeft": SilksongItemRandomizer.ItemLimitConfig.LimitWallJumpLeft = newVal; break;
                            case "Input_LimitWallJumpRight": SilksongItemRandomizer.ItemLimitConfig.LimitWallJumpRight = newVal; break;
                            case "Input_LimitHeal": SilksongItemRandomizer.ItemLimitConfig.LimitHeal = newVal; break;
                            case "Input_LimitNeedleThrow": SilksongItemRandomizer.ItemLimitConfig.LimitNeedleThrow = newVal; break;
                            case "Input_LimitThreadSphere": SilksongItemRandomizer.ItemLimitConfig.LimitThreadSphere = newVal; break;
                            case "Input_LimitHarpoonDash": SilksongItemRandomizer.ItemLimitConfig.LimitHarpoonDash = newVal; break;
                            case "Input_LimitSilkCharge": SilksongItemRandomizer.ItemLimitConfig.LimitSilkCharge = newVal; break;
                            case "Input_LimitSilkBomb": SilksongItemRandomizer.ItemLimitConfig.LimitSilkBomb = newVal; break;
                            case "Input_LimitSilkBossNeedle": SilksongItemRandomizer.ItemLimitConfig.LimitSilkBossNeedle = newVal; break;
                            case "Input_LimitNeedolin": SilksongItemRandomizer.ItemLimitConfig.LimitNeedolin = newVal; break;
                            case "Input_LimitParry": SilksongItemRandomizer.ItemLimitConfig.LimitParry = newVal; break;
                            case "Input_LimitNeedolinMemory": SilksongItemRandomizer.ItemLimitConfig.LimitNeedolinMemory = newVal; break;
                            case "Input_LimitFastTravel": SilksongItemRandomizer.ItemLimitConfig.LimitFastTravel = newVal; break;
                            case "Input_LimitEvaHeal": SilksongItemRandomizer.ItemLimitConfig.LimitEvaHeal = newVal; break;
                            case "Input_LimitDash": SilksongItemRandomizer.ItemLimitConfig.LimitDash = newVal; break;
                            case "Input_LimitBrolly": SilksongItemRandomizer.ItemLimitConfig.LimitBrolly = newVal; break;
                            case "Input_LimitDoubleJump": SilksongItemRandomizer.ItemLimitConfig.LimitDoubleJump = newVal; break;
                            case "Input_LimitSuperJump": SilksongItemRandomizer.ItemLimitConfig.LimitSuperJump = newVal; break;
                            case "Input_LimitWallJump": SilksongItemRandomizer.ItemLimitConfig.LimitWallJump = newVal; break;
                            case "Input_LimitChargeSlash": SilksongItemRandomizer.ItemLimitConfig.LimitChargeSlash = newVal; break;
                            case "Input_LimitHeartPiece": SilksongItemRandomizer.ItemLimitConfig.LimitHeartPiece = newVal; break;
                            case "Input_LimitSpoolPart": SilksongItemRandomizer.ItemLimitConfig.LimitSpoolPart = newVal; break;
                            case "Input_LimitMaxSilkRegenUp": SilksongItemRandomizer.ItemLimitConfig.LimitMaxSilkRegenUp = newVal; break;
                            case "Input_LimitUnlockCrestSlot": SilksongItemRandomizer.ItemLimitConfig.LimitUnlockCrestSlot = newVal; break;
                        }
                        // 只有值变化时才保存并重生映射
                        if (GetLimitValue(capturedName) != oldVal)
                            SilksongItemRandomizer.SilksongItemRandomizerAPI.SaveLimitsAndRegenerateMappings();
                    }
                });
                // Shows the stored limit as soon as the listener is attached. If SetText raises
                // the listener, the old and new values match and nothing is saved.
                int currentLimit = GetLimitValue(capturedName);
                input.SetText(currentLimit.ToString());
            }
        }

        /// <summary>
        /// Maps an input's GameObject name to its current ItemLimitConfig value and returns 0 for
        /// any other name. Both the listener's change check and the refresh rely on this table
        /// matching the switch in BindRepeatLimitInputs case for case.
        /// </summary>
        private int GetLimitValue(string inputName)
        {
            return inputName switch
            {
                "Input_LimitSkillItem" => SilksongItemRandomizer.ItemLimitConfig.LimitSkillItem,
                "Input_LimitRelic" => SilksongItemRandomizer.ItemLimitConfig.LimitRelic,
                "Input_LimitOtherItem" => SilksongItemRandomizer.ItemLimitConfig.LimitOtherItem,
                "Input_LimitUpSlash" => SilksongItemRandomizer.ItemLimitConfig.LimitUpSlash,
                "Input_LimitLeftSlash" => SilksongItemRandomizer.ItemLimitConfig.LimitLeftSlash,
                "Input_LimitRightSlash" => SilksongItemRandomizer.ItemLimitConfig.LimitRightSlash,
                "Input_LimitDashLeft" => SilksongItemRandomizer.ItemLimitConfig.LimitDashLeft,
                "Input_LimitDashRight" => SilksongItemRandomizer.ItemLimitConfig.LimitDashRight,
                "Input_LimitHarpoonLeft" => SilksongItemRandomizer.ItemLimitConfig.LimitHarpoonLeft,
                "Input_LimitHarpoonRight" => SilksongItemRandomizer.ItemLimitConfig.LimitHarpoonRight,
                "Input_LimitFloatLeft" => SilksongItemRandomizer.ItemLimitConfig.LimitFloatLeft,
                "Input_LimitFloatRight" => SilksongItemRandomizer.ItemLimitConfig.LimitFloatRight,
                "Input_LimitWallJumpLeft" => SilksongItemRandomizer.ItemLimitConfig.LimitWallJumpLeft,
                "Input_LimitWallJumpRight" => SilksongItemRandomizer.ItemLimitConfig.LimitWallJumpRight,
                "Input_LimitHeal" => SilksongItemRandomizer.ItemLimitConfig.LimitHeal,
                "Input_LimitNeedleThrow" => SilksongItemRandomizer.ItemLimitConfig.LimitNeedleThrow,
                "Input_LimitThreadSphere" => SilksongItemRandomizer.ItemLimitConfig.LimitThreadSphere,
                "Input_LimitHarpoonDash" => SilksongItemRandomizer.ItemLimitConfig.LimitHarpoonDash,
                "Input_LimitSilkCharge" => SilksongItemRandomizer.ItemLimitConfig.LimitSilkCharge,
                "Input_LimitSilkBomb" => SilksongItemRandomizer.ItemLimitConfig.LimitSilkBomb,
                "Input_LimitSilkBossNeedle" => SilksongItemRandomizer.ItemLimitConfig.LimitSilkBossNeedle,
                "Input_LimitNeedolin" => SilksongItemRandomizer.ItemLimitConfig.LimitNeedolin,
                "Input_LimitParry" => SilksongItemRandomizer.ItemLimitConfig.LimitParry,
                "Input_LimitNeedolinMemory" => SilksongItemRandomizer.ItemLimitConfig.LimitNeedolinMemory,
                "Input_LimitFastTravel" => SilksongItemRandomizer.ItemLimitConfig.LimitFastTravel,
                "Input_LimitEvaHeal" => SilksongItemRandomizer.ItemLimitConfig.LimitEvaHeal,
                "Input_LimitDash" => SilksongItemRandomizer.ItemLimitConfig.LimitDash,
                "Input_LimitBrolly" => SilksongItemRandomizer.ItemLimitConfig.LimitBrolly,
                "Input_LimitDoubleJump" => SilksongItemRandomizer.ItemLimitConfig.LimitDoubleJump,
                "Input_LimitSuperJump" => SilksongItemRandomizer.ItemLimitConfig.LimitSuperJump,
                "Input_LimitWallJump" => SilksongItemRandomizer.ItemLimitConfig.LimitWallJump,
                "Input_LimitChargeSlash" => SilksongItemRandomizer.ItemLimitConfig.LimitChargeSlash,
                "Input_LimitHeartPiece" => SilksongItemRandomizer.ItemLimitConfig.LimitHeartPiece,
                "Input_LimitSpoolPart" => SilksongItemRandomizer.ItemLimitConfig.LimitSpoolPart,
                "Input_LimitMaxSilkRegenUp" => SilksongItemRandomizer.ItemLimitConfig.LimitMaxSilkRegenUp,
                "Input_LimitUnlockCrestSlot" => SilksongItemRandomizer.ItemLimitConfig.LimitUnlockCrestSlot,
                _ => 0
            };
        }

        /// <summary>
        /// Writes every bound input's current limit back into its text box. RefreshAllValues calls
        /// this after limits have changed somewhere else.
        /// </summary>
        private void RefreshRepeatLimitInputs()
        {
            foreach (var input in _repeatLimitInputs)
            {
                int limit = GetLimitValue(input.gameObject.name);
                input.SetText(limit.ToString());
            }
        }

        private void SubscribeToGlobalEvents()
        {
            // The previous handler is removed before the new lambda is created. Calling this again
            // after Reset therefore leaves exactly one subscription from this panel.
            if (_uiEventHandler != null)
                NativeUIMaker.NativeUIEventDispatcher.OnNativeUIEvent -= _uiEventHandler;
            _uiEventHandler = (sender, args) =>
            {
                // Routes by event type only. Event types other than Click, ValueChanged and
                // OptionChanged are ignored.
                if (args.EventType == NativeUIMaker.NativeUIEventType.Click)
                    HandleClickEvent(args);
                else if (args.EventType == NativeUIMaker.NativeUIEventType.ValueChanged)
                    HandleValueChangedEvent(args);
                else if (args.EventType == NativeUIMaker.NativeUIEventType.OptionChanged)
                    HandleOptionChangedEvent(args);
            };
            NativeUIMaker.NativeUIEventDispatcher.OnNativeUIEvent += _uiEventHandler;
        }

        private EventHandler<NativeUIMaker.NativeUIEventArgs> _uiEventHandler;

        /// <summary>
        /// One click can pass through several stages in turn: the blackout check, page navigation,
        /// the toggle switch for Button sources, the confirm checks that return early, and the
        /// data-reset switch. Every stage matches on ControlName.
        /// </summary>
        private void HandleClickEvent(NativeUIMaker.NativeUIEventArgs args)
        {
            // The blackout is shown only when no seed roll is running. The same click reaches
            // Confirm further down, and Confirm also refuses to start while a roll is running.
            if (args.ControlName == "CalcStartGameBtn" && !_seedRolling)
            {
                SilksongItemRandomizer.Plugin.BlackoutShow();
            }

            if (args.ControlName == "RandomModeBtn")
            {
                ResetAllToDefaults();
                // After a full reset the Main page is preferred; otherwise the first page in
                // pageOrder is used.
                string first = pageOrder.Contains("Main") ? "Main" : pageOrder[0];
                ShowPage(first);
            }
            else if (args.ControlName == "ClassicModeBtn")
            {
                StartGame(permaDeath: false);
            }
            else if (args.ControlName == "SteelModeBtn")
            {
                StartGame(permaDeath: true);
            }
            else if (args.ControlName == "DetailBtn")
            {
                NativeUIMaker.UIManagerEx.ShowPage("Detail0");
            }
            else if (args.ControlName == "BackToMainBtn_Calc")
            {
                // The cancel flag is set before leaving, so a running RollSeedCoroutine stops at
                // its next check and keeps the last candidate written.
                _seedRollCanceled = true;
                // 计算中取消 → 显示“已取消”，回主页。否则直接回主页
                var cl = GetCachedLabel("SeedCalcStatus");
                if (cl != null) cl.SetText(NativeUIMaker.UILocale.Get("计算已取消，返回设置页"));
                ShowPage("Main");
            }
            else if (args.ControlName.StartsWith("BackToMainBtn"))
            {
                ShowPage("Main");
            }
            else if (args.ControlName == "BackToModeSelectBtn")
            {
                ShowPage("ModeSelect");
            }
            else if (args.ControlName == "ItemPoolBtn")
            {
                ShowPage("ItemPoolPage");
            }
            else if (args.ControlName == "StartLocationBtn")
            {
                ShowPage("StartLocationPage");
            }
            else if (args.ControlName == "RepeatBtn")
            {
                ShowPage("RepeatLimitPage");
            }
            else if (args.ControlName.StartsWith("LeftArrow"))
            {
                SwitchPage(-1);
            }
            else if (args.ControlName.StartsWith("RightArrow"))
            {
                SwitchPage(1);
            }

            #region 按钮状态切换
            // Each toggle below reads the current flag from SharedRuntimeSettings, flips it,
            // stores it back and forwards the new value to one API. The button's visual state is
            // not changed in this switch, except for the three type buttons that are recoloured.
            if (args.ControlType == "Button" && args.Source is NativeButton btn)
            {
                string name = args.ControlName;
                switch (name)
                {
                    case "RoomBtn":
                        bool sceneNew = !StartingAbilityPicker.SharedRuntimeSettings.SceneRandomEnabled;
                        StartingAbilityPicker.SharedRuntimeSettings.SceneRandomEnabled = sceneNew;
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetSceneRandomEnabled(sceneNew);
                        break;
                    case "ItemBtn":
                        bool itemNew = !StartingAbilityPicker.SharedRuntimeSettings.ItemRandomEnabled;
                        StartingAbilityPicker.SharedRuntimeSettings.ItemRandomEnabled = itemNew;
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetItemRandomEnabled(itemNew);
                        break;
                    case "TrapBtn":
                        bool trapNew = !StartingAbilityPicker.SharedRuntimeSettings.TrapEnabled;
                        StartingAbilityPicker.SharedRuntimeSettings.TrapEnabled = trapNew;
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetTrapRandomEnabled(trapNew);
                        break;
                    case "EnemyBtn":
                        bool enemyNew = !StartingAbilityPicker.SharedRuntimeSettings.EnemyRandomEnabled;
                        StartingAbilityPicker.SharedRuntimeSettings.EnemyRandomEnabled = enemyNew;
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetEnemyRandomEnabled(enemyNew);
                        break;
                    case "FullRandomBtn":
                    case "RandomModeMainBtn":
                        bool fullNew = !StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode;
                        StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode = fullNew;
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetFullRandomMode(fullNew);
                        UpdateFullRandomUI();
                        break;
                    case "TrapMovementBtn":
                        bool trapMoveNew = !StartingAbilityPicker.SharedRuntimeSettings.TrapMovementEnabled;
                        StartingAbilityPicker.SharedRuntimeSettings.TrapMovementEnabled = trapMoveNew;
                        SilksongItemRandomizer.SilksongItemRandomizerAPI.SetTrapMovementEnabled(trapMoveNew);
                        break;
                    case "EnemyScaleRandomBtn":
                        // The flag lives only in the reflected EnemyRandoAdjuster property.
                        // GetValue must return a boxed bool for the cast to work. When the
                        // property is missing the click does nothing.
                        if (ScaleRandomEnabledProp != null)
                        {
                            bool current = (bool)ScaleRandomEnabledProp.GetValue(null);
                            bool scaleNew = !current;
                            ScaleRandomEnabledProp.SetValue(null, scaleNew);
                        }
                        break;
                    case "SilkRandomBtn":
                        bool silkNew = !StartingAbilityPicker.SharedRuntimeSettings.SilkRandomEnabled;
                        StartingAbilityPicker.SharedRuntimeSettings.SilkRandomEnabled = silkNew;
                        SilksongItemRandomizer.SilksongItemRandomizerAPI.SetSilkRandomEnabled(silkNew);
                        break;

                    // 攻击权限
                    case "UpBtn":
                        bool upNew = !StartingAbilityPicker.SharedRuntimeSettings.AttackUp;
                        StartingAbilityPicker.SharedRuntimeSettings.AttackUp = upNew;
                        // Only the up component comes from the click. Left and right are re-read
                        // from the picker API so that the other two permissions are passed back
                        // unchanged.
                        var (u, l, r) = StartingAbilityPicker.StartingAbilityPickerAPI.GetAttackPermissions();
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetAttackPermissions(upNew, l, r);
                        UpdateCategoryButtonStates();  // 所有分类都要更新
                        break;
                    case "LeftBtn":
                        bool leftNew = !StartingAbilityPicker.SharedRuntimeSettings.AttackLeft;
                        StartingAbilityPicker.SharedRuntimeSettings.AttackLeft = leftNew;
                        var (u2, _, r2) = StartingAbilityPicker.StartingAbilityPickerAPI.GetAttackPermissions();
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetAttackPermissions(u2, leftNew, r2);
                        UpdateCategoryButtonStates();
                        break;
                    case "RightBtn":
                        bool rightNew = !StartingAbilityPicker.SharedRuntimeSettings.AttackRight;
                        StartingAbilityPicker.SharedRuntimeSettings.AttackRight = rightNew;
                        var (u3, l3, _) = StartingAbilityPicker.StartingAbilityPickerAPI.GetAttackPermissions();
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetAttackPermissions(u3, l3, rightNew);
                        UpdateCategoryButtonStates();   // ✅ 关键：通知分类按钮同步
                        break;

                    case "ShowRoomNameBtn":
                        bool showRoomNameNew = !StartingAbilityPicker.SharedRuntimeSettings.ShowSceneLabel;
                        StartingAbilityPicker.SharedRuntimeSettings.ShowSceneLabel = showRoomNameNew;
                        HKSilksong_Randomizer.HKSilksong_RandomizerAPI.SetShowSceneLabel(showRoomNameNew);
                        break;
                    case "ShowRoomSeedBtn":
                        bool showSeedNew = !StartingAbilityPicker.SharedRuntimeSettings.ShowSeedLabel;
                        StartingAbilityPicker.SharedRuntimeSettings.ShowSeedLabel = showSeedNew;
                        HKSilksong_Randomizer.HKSilksong_RandomizerAPI.SetShowSeedOnScreen(showSeedNew);
                        break;
                    case "RoomModeBtn":
                        // Two-state cycle: a mode of 1 becomes 0, and any other value becomes 1,
                        // so 0 goes to 1 and 2 also goes to 1.
                        int newMode = StartingAbilityPicker.SharedRuntimeSettings.RoomRandomizerMode == 1 ? 0 : 1;
                        StartingAbilityPicker.SharedRuntimeSettings.RoomRandomizerMode = newMode;
                        HKSilksong_Randomizer.HKSilksong_RandomizerAPI.SetMode(newMode);
                        break;
                    case "SilkHeartBtn":
                        StartingAbilityPicker.RoomRandomMode.Toggle();   // 不重连房间
                        break;
                    case "CompletionBtn":
                        bool forceNew = !StartingAbilityPicker.SharedRuntimeSettings.ForceCompletionDisplay;
                        StartingAbilityPicker.SharedRuntimeSettings.ForceCompletionDisplay = forceNew;
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetForceCompletionDisplay(forceNew);
                        break;
                    case "TrapDifficultyBtn":
                        int curDiff = StartingAbilityPicker.SharedRuntimeSettings.TrapDifficulty;
                        // Cycles through three levels: 0 to 1, 1 to 2, and 2 back to 0. The button
                        // title is set from TrapDifficultyNames only in RefreshAllValues.
                        int nextDiff = (curDiff + 1) % 3;
                        StartingAbilityPicker.SharedRuntimeSettings.TrapDifficulty = nextDiff;
                        // ✅ 同步到源 mod 的开局设置
                        SilksongItemRandomizer.SilksongItemRandomizerAPI.SetTrapDifficulty(nextDiff);
                        
                        // ⚡ 不管游戏在不在进行，立即调用 SIR 的重新生成指令
                        if (StartingAbilityPicker.SharedRuntimeSettings.TrapEnabled)
                        {
                            SilksongItemRandomizer.SilksongItemRandomizerAPI.RegenerateTrapsNow();
                        }
                        break;

                    case "CategoryBtn1": // 跳
                        // The four movement categories react only in full-random mode. The left
                        // flag decides the new state for both sides: with Left true and Right
                        // false, both become false. The whole direction set is then re-sent.
                        if (StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode)
                        {
                            bool dashAllOld = StartingAbilityPicker.SharedRuntimeSettings.DashLeft; // 以左为准
                            bool dashAllNew = !dashAllOld;
                            StartingAbilityPicker.SharedRuntimeSettings.DashLeft = dashAllNew;
                            StartingAbilityPicker.SharedRuntimeSettings.DashRight = dashAllNew;
                            StartingAbilityPicker.StartingAbilityPickerAPI.SetMovementPermissions(BuildCurrentDirectionPermissions());
                        }
                        break;
                    case "CategoryBtn2": // 钩
                        if (StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode)
                        {
                            bool hookAllOld = StartingAbilityPicker.SharedRuntimeSettings.HarpoonLeft;
                            bool hookAllNew = !hookAllOld;
                            StartingAbilityPicker.SharedRuntimeSettings.HarpoonLeft = hookAllNew;
                            StartingAbilityPicker.SharedRuntimeSettings.HarpoonRight = hookAllNew;
                            StartingAbilityPicker.StartingAbilityPickerAPI.SetMovementPermissions(BuildCurrentDirectionPermissions());
                        }
                        break;
                    case "CategoryBtn3": // 绒
                        if (StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode)
                        {
                            bool floatAllOld = StartingAbilityPicker.SharedRuntimeSettings.FloatLeft;
                            bool floatAllNew = !floatAllOld;
                            StartingAbilityPicker.SharedRuntimeSettings.FloatLeft = floatAllNew;
                            StartingAbilityPicker.SharedRuntimeSettings.FloatRight = floatAllNew;
                            StartingAbilityPicker.StartingAbilityPickerAPI.SetMovementPermissions(BuildCurrentDirectionPermissions());
                        }
                        break;
                    case "CategoryBtn4": // 蹬墙
                        if (StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode)
                        {
                            bool wallJumpAllOld = StartingAbilityPicker.SharedRuntimeSettings.WallJumpLeft;
                            bool wallJumpAllNew = !wallJumpAllOld;
                            StartingAbilityPicker.SharedRuntimeSettings.WallJumpLeft = wallJumpAllNew;
                            StartingAbilityPicker.SharedRuntimeSettings.WallJumpRight = wallJumpAllNew;
                            StartingAbilityPicker.StartingAbilityPickerAPI.SetMovementPermissions(BuildCurrentDirectionPermissions());
                        }
                        break;
                    case "CategoryBtn5": // 回血
                        if (StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode)
                        {
                            bool healOld = StartingAbilityPicker.SharedRuntimeSettings.AllowHeal;
                            bool healNew = !healOld;
                            StartingAbilityPicker.SharedRuntimeSettings.AllowHeal = healNew;
                            StartingAbilityPicker.StartingAbilityPickerAPI.SetMovementPermissions(BuildCurrentDirectionPermissions());
                        }
                        break;
                    case "CategoryBtn6": // 攻击势大小
                        // Not gated on full-random mode. If all three attack directions are on,
                        // they all turn off; otherwise they all turn on. With up on and left off,
                        // for example, all three become on.
                        bool allAttackOn = StartingAbilityPicker.SharedRuntimeSettings.AttackUp &&
                                           StartingAbilityPicker.SharedRuntimeSettings.AttackLeft &&
                                           StartingAbilityPicker.SharedRuntimeSettings.AttackRight;
                        bool newAttackState = !allAttackOn;

                        // 更新 SharedRuntimeSettings
                        StartingAbilityPicker.SharedRuntimeSettings.AttackUp = newAttackState;
                        StartingAbilityPicker.SharedRuntimeSettings.AttackLeft = newAttackState;
                        StartingAbilityPicker.SharedRuntimeSettings.AttackRight = newAttackState;

                        // 调用源 mod API（会同时更新 GlobalConfig 并触发重随机）
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetAttackPermissions(newAttackState, newAttackState, newAttackState);
                        break;

                    case "CrestTypeBtn":
                        bool crestNew = !StartingAbilityPicker.SharedRuntimeSettings.CrestRandomEnabled;
                        StartingAbilityPicker.SharedRuntimeSettings.CrestRandomEnabled = crestNew;
                        SilksongItemRandomizer.SilksongItemRandomizerAPI.SetCrestRandomEnabled(crestNew);
                        // The button text turns white when the category is enabled and light grey
                        // when it is disabled.
                        UpdateTypeButtonColor(btn, crestNew);
                        break;
                    case "SkillTypeBtn":
                        bool skillNew = !StartingAbilityPicker.SharedRuntimeSettings.SkillItemRandomEnabled;
                        StartingAbilityPicker.SharedRuntimeSettings.SkillItemRandomEnabled = skillNew;
                        SilksongItemRandomizer.SilksongItemRandomizerAPI.SetSkillItemRandomEnabled(skillNew);
                        UpdateTypeButtonColor(btn, skillNew);
                        break;
                    case "RelicTypeBtn":
                        bool relicNew = !StartingAbilityPicker.SharedRuntimeSettings.RelicRandomEnabled;
                        StartingAbilityPicker.SharedRuntimeSettings.RelicRandomEnabled = relicNew;
                        SilksongItemRandomizer.SilksongItemRandomizerAPI.SetRelicRandomEnabled(relicNew);
                        UpdateTypeButtonColor(btn, relicNew);
                        break;
                }
            }
            #endregion

            #region 确认并开始
            // Confirm on the settings page opens the seed calculation. The start button on that
            // page actually launches the game. Both return, so the reset switch below is never
            // reached for them.
            if (args.ControlName == "ConfirmBtn") { StartSeedCalc(); return; }
            if (args.ControlName == "CalcStartGameBtn") { Confirm(); return; }
            #endregion

            switch (args.ControlName)
            {
                case "ResetShopBtn":
                    SilksongItemRandomizer.SilksongItemRandomizerAPI.ResetAllData();
                    break;
                case "ResetPickupBtn":
                    // Both reflected resets are invoked as static methods with no arguments and
                    // are skipped when the method was not found.
                    ExtraCurrencyResetAll?.Invoke(null, null);
                    break;
                case "ResetFrostBlacklistBtn":
                    ResetFrostBanned?.Invoke(null, null);
                    break;
            }
        }

        #region 活种计算
        /// <summary>
        /// The six full-random category buttons, toggled together by UpdateFullRandomUI.
        /// </summary>
        private readonly static string[] CategoryButtonNames = {
            "CategoryBtn1","CategoryBtn2","CategoryBtn3","CategoryBtn4","CategoryBtn5","CategoryBtn6"
        };

        /// <summary>冷启动 / 点确认：不断随机，每次用真实映射校验，直到命中一个满足硬门槛的种子；
        /// 计算中用户一旦手动改动种子输入或点返回，立即取消，保留当前种子。</summary>
        private System.Collections.IEnumerator RollSeedCoroutine()
        {
            // Only one roll runs at a time. Clearing the cancel flag at the start means an earlier
            // cancel or seed edit does not stop this new roll.
            if (_seedRolling) yield break;
            _seedRolling = true;
            _seedRollCanceled = false;

            var status = GetCachedLabel("SeedCalcStatus");
            var result = GetCachedLabel("SeedCalcResult");
            try
            {
                SetStatus("正在准备检查点数据…");

                // 等 UI 元素存在（最多 2 秒，避免控件还没构建完就开算）
                NativeInput seedInput = GetCachedInput("SeedInput");
                // Polls once per frame for up to 120 frames, which is about two seconds at 60
                // frames per second, so the roll does not start before the seed input has been
                // built.
                for (int i = 0; i < 120 && seedInput == null; i++)
                {
                    seedInput = GetCachedInput("SeedInput");
                    yield return null;
                }
                if (seedInput == null)
                {
                    UnityEngine.Debug.LogWarning("[MenuChanger] SeedInput 控件 2 秒内未出现，跳过随机种子");
                    SetStatus("SeedInput 控件未就绪，跳过随机种子");
                    yield break;
                }

                // 生成候选种子
                long t0 = DateTime.UtcNow.Ticks;
                // Both time values are taken once per roll, so each roll explores its own sequence
                // of candidates, indexed by attempt number.
                int tc = Environment.TickCount;

                // There is no attempt limit. The loop ends only when a candidate passes or the
                // roll is cancelled, and it yields at least twice per candidate so the game keeps
                // rendering.
                for (int attempt = 0; ; attempt++)
                {
                    if (_seedRollCanceled)
                    {
                        SetStatus("计算已取消，保留当前种子");
                        yield break;
                    }

                    SetStatus($"正在用真实映射判定候选种子（第 {attempt + 1}/∞ 轮）…");

                    // 每种子内 20 次随机 attempt
                    for (int k = 0; k < 20; k++)
                    {
                        if (_seedRollCanceled)
                        {
                            SetStatus("计算已取消，保留当前种子");
                            yield break;
                        }

                        // The index runs 0, 1, 2 and so on across batches: attempt 2 with k = 5
                        // gives index 45.
                        int seed = GameSeedValidator.NextDynamicSeed(t0, tc, attempt * 20 + k);
                        // The candidate is written silently. A change event from SeedInput would
                        // set _seedRollCanceled and _seedUserProvided and stop this loop.
                        seedInput.SetTextSilent(seed.ToString());
                        SetResult($"判定中… 候选: {seed}");

                        // 等 1 帧再判定
                        yield return null;

                        // 生成房间连接（只有开了房间随机化才生成）
                        try
                        {
                            // Room connections are rebuilt for the candidate only when scene
                            // randomization is on. A failure is logged, and the candidate is still
                            // checked by IsGameLive.
                            if (HKSilksong_Randomizer.HKSilksong_RandomizerAPI.IsSceneRandomEnabled())
                                HKSilksong_Randomizer.HKSilksong_RandomizerAPI.RegenerateWithSeed(seed);
                        }
                        catch (Exception ex)
                        {
                            UnityEngine.Debug.LogWarning($"[MenuChanger] 候选种子房间连接生成失败: {ex.Message}");
                        }

                        // 真实判定：活种即可用
                        if (GameSeedValidator.IsGameLive(seed))
                        {
                            UnityEngine.Debug.Log($"[MenuChanger] 已筛选出可行随机种子: {seed}");
                            // The accepted seed goes to both randomizer APIs and the input, and
                            // the user-provided flag is cleared.
                            ApplySeed(seed, seedInput);
                            SetStatus("活种确认完成，可以开始游戏");
                            SetResult($"可行种子: {seed}");
                            yield break;
                        }

                        SetResult($"候选 {seed} 非活种，继续寻找…");
                        yield return null; // 让出一帧
                    }
                }
            }
            finally
            {
                // Runs on every yield break and on an exception, so a finished, cancelled or
                // failed roll no longer blocks StartSeedCalc, Confirm or StartGame.
                _seedRolling = false;
            }

            // Each status line is passed through UILocale.Get, and a label that does not exist is
            // skipped.
            void SetStatus(string s) { if (status != null) status.SetText(NativeUIMaker.UILocale.Get(s)); }
            void SetResult(string s) { if (result != null) result.SetText(NativeUIMaker.UILocale.Get(s)); }
        }

        private void StartSeedCalc()
        {
            // A second click while rolling is only logged; the running roll continues.
            if (_seedRolling) { UnityEngine.Debug.Log("[MenuChanger] 活种计算正在进行中，忽略重复点击"); return; }
            NativeUIMaker.UIManagerEx.ShowPage("SeedCalcPage");
            var status = GetCachedLabel("SeedCalcStatus");
            var result = GetCachedLabel("SeedCalcResult");
            // A seed the user typed is used as it is, without validation. Any other case starts a
            // new roll.
            if (_seedUserProvided)
            {
                int used = StartingAbilityPicker.SharedRuntimeSettings.Seed;
                UnityEngine.Debug.Log($"[MenuChanger] 检测到手填种子 {used}，直接采用不重新计算");
                if (status != null) status.SetText(NativeUIMaker.UILocale.Get("已采用手填种子"));
                if (result != null) result.SetText(NativeUIMaker.UILocale.Get("种子: ") + used);
            }
            else
            {
                if (status != null) status.SetText(NativeUIMaker.UILocale.Get("正在计算可行种子，请稍候…"));
                if (uiManager != null) uiManager.StartCoroutine(RollSeedCoroutine());
            }
        }

        /// <summary>应用最终校验通过的种子到设置与输入框。</summary>
        private void ApplySeed(int seed, NativeInput seedInput)
        {
            // The seed is stored in SharedRuntimeSettings and sent to both randomizer APIs, so all
            // three hold the same value.
            StartingAbilityPicker.SharedRuntimeSettings.Seed = seed;
            StartingAbilityPicker.StartingAbilityPickerAPI.SetSeed(seed);
            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetSeed(seed);
            _seedUserProvided = false;
            seedInput.SetTextSilent(seed.ToString());
        }
        #endregion

        #region 值改变处理
        /// <summary>
        /// Each handler writes SharedRuntimeSettings and then calls the API. For sliders,
        /// args.Value must be a boxed float, because unboxing it as float fails for any other type.
        /// </summary>
        private void HandleValueChangedEvent(NativeUIMaker.NativeUIEventArgs args)
        {
            if (args.ControlType == "Slider")
            {
                float val = (float)args.Value;
                switch (args.ControlName)
                {
                    case "ItemCountSlider":
                        // The cast truncates toward zero, so a slider value of 2.9 becomes 2.
                        StartingAbilityPicker.SharedRuntimeSettings.ItemCount = (int)val;
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetStartingItemCount((int)val);
                        break;
                    case "TotalSkillSlider":
                        StartingAbilityPicker.SharedRuntimeSettings.SkillTotal = (int)val;
                        // Every skill slider sends all five counts, with its own value in its
                        // position. The other four come from SharedRuntimeSettings, so the API
                        // always receives a complete set.
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetSkillCounts((int)val,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillVertical,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillAttack);
                        break;
                    case "VSlider":
                        StartingAbilityPicker.SharedRuntimeSettings.SkillVertical = (int)val;
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetSkillCounts(
                            StartingAbilityPicker.SharedRuntimeSettings.SkillTotal, (int)val,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillAttack);
                        break;
                    case "HSlider":
                        StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal = (int)val;
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetSkillCounts(
                            StartingAbilityPicker.SharedRuntimeSettings.SkillTotal,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillVertical, (int)val,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillAttack);
                        break;
                    case "SSlider":
                        StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial = (int)val;
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetSkillCounts(
                            StartingAbilityPicker.SharedRuntimeSettings.SkillTotal,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillVertical,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal, (int)val,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillAttack);
                        break;
                    case "ASlider":
                        StartingAbilityPicker.SharedRuntimeSettings.SkillAttack = (int)val;
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetSkillCounts(
                            StartingAbilityPicker.SharedRuntimeSettings.SkillTotal,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillVertical,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal,
                            StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial, (int)val);
                        break;
                    case "EnemyScaleMinSlider":
                        // The scale bounds are written only through reflection and are not
                        // mirrored in SharedRuntimeSettings. RefreshAllValues reads them back from
                        // the same properties.
                        ScaleMinProp?.SetValue(null, val);
                        break;
                    case "EnemyScaleMaxSlider":
                        ScaleMaxProp?.SetValue(null, val);
                        break;

                }
            }
            else if (args.ControlType == "Input")
            {
                string text = (string)args.Value;
                switch (args.ControlName)
                {
                    case "CurrencyFirstThresholdInput":
                        // Text that is not an integer leaves the stored threshold and the API
                        // unchanged. Each threshold call sends both values, with the other one
                        // taken from SharedRuntimeSettings.
                        if (int.TryParse(text, out int first))
                        {
                            StartingAbilityPicker.SharedRuntimeSettings.CurrencyFirstThreshold = first;
                            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetCurrencyThresholds(first,
                                StartingAbilityPicker.SharedRuntimeSettings.CurrencySecondThreshold);
                        }
                        break;
                    case "CurrencySecondThresholdInput":
                        if (int.TryParse(text, out int second))
                        {
                            StartingAbilityPicker.SharedRuntimeSettings.CurrencySecondThreshold = second;
                            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetCurrencyThresholds(
                                StartingAbilityPicker.SharedRuntimeSettings.CurrencyFirstThreshold, second);
                        }
                        break;
                    case "SilkSpearPityInput":
                        if (int.TryParse(text, out int pity))
                        {
                            StartingAbilityPicker.SharedRuntimeSettings.SilkSpearPityCount = pity;
                            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetSilkSpearPityCount(pity);
                        }
                        break;
                    case "SeedInput":
                        if (int.TryParse(text, out int seed))
                        {
                            // 用户手改种子 → 终止自动计算，直接采用
                            _seedRollCanceled = true;
                            _seedUserProvided = true;
                            StartingAbilityPicker.SharedRuntimeSettings.Seed = seed;
                            StartingAbilityPicker.StartingAbilityPickerAPI.SetSeed(seed);
                            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetSeed(seed);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// args.Value must be a boxed int. A value of 1 means on, and any other value, such as 0 or
        /// 2, means off.
        /// </summary>
        private void HandleOptionChangedEvent(NativeUIMaker.NativeUIEventArgs args)
        {
            if (args.ControlType == "Option")
            {
                int val = (int)args.Value;
                switch (args.ControlName)
                {
                    case "SkillModeOption":
                        StartingAbilityPicker.SharedRuntimeSettings.UseTypeMode = (val == 1);
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetSkillRandomMode(val == 1);
                        // Switching the skill mode also switches which skill sliders are visible.
                        UpdateSlidersVisibility();
                        break;
                    case "ResetOption":
                        StartingAbilityPicker.SharedRuntimeSettings.ResetSeedWorld = (val == 1);
                        StartingAbilityPicker.StartingAbilityPickerAPI.SetResetSeedWorld(val == 1);
                        break;
                }
            }
        }
        #endregion

        // ==================== 接口 ====================
        private bool IsFullRandomEnabled() => StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode;

        /// <summary>
        /// 从 SharedRuntimeSettings 构建当前方向权限（全量随机页六个分类按钮的实时状态）。
        /// 用于 SetMovementPermissions，确保切换 FullRandomMode 时权限真正被源 mod 接收。
        /// </summary>
        internal static StartingAbilityPicker.DirectionPermissions BuildCurrentDirectionPermissions()
        {
            // Builds a snapshot of the nine movement flags from SharedRuntimeSettings. The attack
            // flags are not part of it; they go through SetAttackPermissions instead.
            return new StartingAbilityPicker.DirectionPermissions
            {
                DashLeft = SharedRuntimeSettings.DashLeft,
                DashRight = SharedRuntimeSettings.DashRight,
                HarpoonLeft = SharedRuntimeSettings.HarpoonLeft,
                HarpoonRight = SharedRuntimeSettings.HarpoonRight,
                FloatLeft = SharedRuntimeSettings.FloatLeft,
                FloatRight = SharedRuntimeSettings.FloatRight,
                WallJumpLeft = SharedRuntimeSettings.WallJumpLeft,
                WallJumpRight = SharedRuntimeSettings.WallJumpRight,
                AllowHeal = SharedRuntimeSettings.AllowHeal
            };
        }

        /// <summary>
        /// The six category buttons can be clicked only in full-random mode. The up, left and right
        /// attack buttons are always left clickable.
        /// </summary>
        private void UpdateFullRandomUI()
        {
            bool isFullRandom = IsFullRandomEnabled();
            foreach (var name in CategoryButtonNames)
            {
                var nativeBtn = GetCachedButton(name);
                if (nativeBtn != null && nativeBtn.menuButton != null)
                    nativeBtn.menuButton.interactable = isFullRandom;
            }
            var upBtn = GetCachedButton("UpBtn");
            var leftBtn = GetCachedButton("LeftBtn");
            var rightBtn = GetCachedButton("RightBtn");
            if (upBtn != null && upBtn.menuButton != null) upBtn.menuButton.interactable = true;
            if (leftBtn != null && leftBtn.menuButton != null) leftBtn.menuButton.interactable = true;
            if (rightBtn != null && rightBtn.menuButton != null) rightBtn.menuButton.interactable = true;
        }
        
        private void UpdateCategoryButtonStates()
        {
            bool isFull = IsFullRandomEnabled();
            // Outside full-random mode the category toggles are left as they were.
            if (!isFull) return;

            // 六个分类按钮的开关状态：dir含左右，attack含上左右
            var catBtn1 = GetCachedButton("CategoryBtn1");
            // A two-sided category shows on only when both sides are on, so Left on and Right off
            // shows index 0.
            if (catBtn1 != null) catBtn1.SetToggleIndex(SharedRuntimeSettings.DashLeft && SharedRuntimeSettings.DashRight ? 1 : 0);
            var catBtn2 = GetCachedButton("CategoryBtn2");
            if (catBtn2 != null) catBtn2.SetToggleIndex(SharedRuntimeSettings.HarpoonLeft && SharedRuntimeSettings.HarpoonRight ? 1 : 0);
            var catBtn3 = GetCachedButton("CategoryBtn3");
            if (catBtn3 != null) catBtn3.SetToggleIndex(SharedRuntimeSettings.FloatLeft && SharedRuntimeSettings.FloatRight ? 1 : 0);
            var catBtn4 = GetCachedButton("CategoryBtn4");
            if (catBtn4 != null) catBtn4.SetToggleIndex(SharedRuntimeSettings.WallJumpLeft && SharedRuntimeSettings.WallJumpRight ? 1 : 0);
            var catBtn5 = GetCachedButton("CategoryBtn5");
            if (catBtn5 != null) catBtn5.SetToggleIndex(SharedRuntimeSettings.AllowHeal ? 1 : 0);
            var catBtn6 = GetCachedButton("CategoryBtn6");
            if (catBtn6 != null) catBtn6.SetToggleIndex(SharedRuntimeSettings.AttackUp && SharedRuntimeSettings.AttackLeft && SharedRuntimeSettings.AttackRight ? 1 : 0);
        }

        /// <summary>
        /// Light grey text marks a disabled type button, and white marks an enabled one.
        /// </summary>
        private static readonly Color DisabledTextColor = new Color(0.8f, 0.8f, 0.8f);
        /// <summary>
        /// Index matches TrapDifficulty values 0 to 2. RefreshAllValues sets no title for a value
        /// outside that range.
        /// </summary>
        private static readonly string[] TrapDifficultyNames = { "初猎", "专注", "满溢" };

        private void UpdateTypeButtonColor(NativeButton btn, bool isEnabled)
        {
            if (btn == null) return;
            // Only the first Text component under the button is recoloured, and SetVerticesDirty
            // asks for its mesh to be rebuilt.
            var text = btn.gameObject.GetComponentInChildren<Text>();
            if (text != null)
            {
                text.color = isEnabled ? Color.white : DisabledTextColor;
                text.SetVerticesDirty();
            }
        }

        private void UpdateSlidersVisibility()
        {
            // When UseTypeMode is off, only the total slider is shown. When it is on, the total
            // slider is hidden and the four per-type sliders are shown.
            bool detailMode = !StartingAbilityPicker.SharedRuntimeSettings.UseTypeMode;
            var totalSlider = GetCachedSlider("TotalSkillSlider");
            if (totalSlider != null) totalSlider.gameObject.SetActive(detailMode);
            var vSlider = GetCachedSlider("VSlider"); 
            var hSlider = GetCachedSlider("HSlider"); 
            var sSlider = GetCachedSlider("SSlider"); 
            var aSlider = GetCachedSlider("ASlider");
            bool show = !detailMode;
            if (vSlider != null) vSlider.gameObject.SetActive(show);
            if (hSlider != null) hSlider.gameObject.SetActive(show);
            if (sSlider != null) sSlider.gameObject.SetActive(show);
            if (aSlider != null) aSlider.gameObject.SetActive(show);
        }

        /// <summary>
        /// Copies the stored settings into the controls. Sliders and options use their no-notify
        /// setters, so refreshing does not send the values back through the change handlers.
        /// Controls that do not exist yet are skipped.
        /// </summary>
        public void RefreshAllValues()
        {
            SyncButtonState("RoomBtn", StartingAbilityPicker.SharedRuntimeSettings.SceneRandomEnabled);
            SyncButtonState("ItemBtn", StartingAbilityPicker.SharedRuntimeSettings.ItemRandomEnabled);
            SyncButtonState("TrapBtn", StartingAbilityPicker.SharedRuntimeSettings.TrapEnabled);
            SyncButtonState("FullRandomBtn", StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode);
            SyncButtonState("RandomModeMainBtn", StartingAbilityPicker.SharedRuntimeSettings.FullRandomMode);
            SyncButtonState("TrapMovementBtn", StartingAbilityPicker.SharedRuntimeSettings.TrapMovementEnabled);
            SyncButtonState("ShowRoomNameBtn", StartingAbilityPicker.SharedRuntimeSettings.ShowSceneLabel);
            SyncButtonState("ShowRoomSeedBtn", StartingAbilityPicker.SharedRuntimeSettings.ShowSeedLabel);

            var roomModeBtn = GetCachedButton("RoomModeBtn");
            if (roomModeBtn != null)
                roomModeBtn.SetToggleIndex(StartingAbilityPicker.SharedRuntimeSettings.RoomRandomizerMode == 1 ? 1 : 0);

            var enemyScaleRandomBtn = GetCachedButton("EnemyScaleRandomBtn");
            if (enemyScaleRandomBtn != null && ScaleRandomEnabledProp != null)
                enemyScaleRandomBtn.SetToggleIndex((bool)ScaleRandomEnabledProp.GetValue(null) ? 1 : 0);
            SyncButtonState("CompletionBtn", StartingAbilityPicker.SharedRuntimeSettings.ForceCompletionDisplay);
            SyncButtonState("CrestTypeBtn", StartingAbilityPicker.SharedRuntimeSettings.CrestRandomEnabled);
            SyncButtonState("SkillTypeBtn", StartingAbilityPicker.SharedRuntimeSettings.SkillItemRandomEnabled);
            SyncButtonState("RelicTypeBtn", StartingAbilityPicker.SharedRuntimeSettings.RelicRandomEnabled);

            // For the three attack directions, GlobalConfig is the source. Its values overwrite
            // SharedRuntimeSettings before the buttons are set.
            bool up = SilksongItemRandomizer.GlobalConfig.AttackUp.Value;
            bool left = SilksongItemRandomizer.GlobalConfig.AttackLeft.Value;
            bool right = SilksongItemRandomizer.GlobalConfig.AttackRight.Value;

            StartingAbilityPicker.SharedRuntimeSettings.AttackUp = up;
            StartingAbilityPicker.SharedRuntimeSettings.AttackLeft = left;
            StartingAbilityPicker.SharedRuntimeSettings.AttackRight = right;

            var upBtn = GetCachedButton("UpBtn");
            // These three buttons use the opposite index from SyncButtonState: 0 means the
            // direction is allowed and 1 means it is not.
            if (upBtn != null) upBtn.SetToggleIndex(up ? 0 : 1);
            var leftBtn = GetCachedButton("LeftBtn");
            if (leftBtn != null) leftBtn.SetToggleIndex(left ? 0 : 1);
            var rightBtn = GetCachedButton("RightBtn");
            if (rightBtn != null) rightBtn.SetToggleIndex(right ? 0 : 1);

            var silkHeartBtn = GetCachedButton("SilkHeartBtn");
            if (silkHeartBtn != null) silkHeartBtn.SetToggleIndex(StartingAbilityPicker.RoomRandomMode.IsPending ? 1 : 0);

            SetSliderValue("ItemCountSlider", StartingAbilityPicker.SharedRuntimeSettings.ItemCount);
            SetSliderValue("TotalSkillSlider", StartingAbilityPicker.SharedRuntimeSettings.SkillTotal);
            SetSliderValue("VSlider", StartingAbilityPicker.SharedRuntimeSettings.SkillVertical);
            SetSliderValue("HSlider", StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal);
            SetSliderValue("SSlider", StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial);
            SetSliderValue("ASlider", StartingAbilityPicker.SharedRuntimeSettings.SkillAttack);

            // The GetValue results must be boxed floats for these casts to work.
            if (ScaleMinProp != null)
                SetSliderValue("EnemyScaleMinSlider", (float)ScaleMinProp.GetValue(null));
            if (ScaleMaxProp != null)
                SetSliderValue("EnemyScaleMaxSlider", (float)ScaleMaxProp.GetValue(null));

            SetOptionValue("SkillModeOption", StartingAbilityPicker.SharedRuntimeSettings.UseTypeMode ? 1 : 0);
            SetOptionValue("ResetOption", StartingAbilityPicker.SharedRuntimeSettings.ResetSeedWorld ? 1 : 0);

            var curFirstInput = GetCachedInput("CurrencyFirstThresholdInput");
            if (curFirstInput != null) curFirstInput.SetText(StartingAbilityPicker.SharedRuntimeSettings.CurrencyFirstThreshold.ToString());
            var curSecInput = GetCachedInput("CurrencySecondThresholdInput");
            if (curSecInput != null) curSecInput.SetText(StartingAbilityPicker.SharedRuntimeSettings.CurrencySecondThreshold.ToString());
            var silkPityInput = GetCachedInput("SilkSpearPityInput");
            if (silkPityInput != null) silkPityInput.SetText(StartingAbilityPicker.SharedRuntimeSettings.SilkSpearPityCount.ToString());

            // 当前种子显示
            var seedLbl = GetCachedLabel("CurrentSeedValue");
            if (seedLbl != null) seedLbl.SetText(StartingAbilityPicker.SharedRuntimeSettings.Seed.ToString());

            var trapDiffBtn = GetCachedButton("TrapDifficultyBtn");
            if (trapDiffBtn != null)
            {
                int diff = StartingAbilityPicker.SharedRuntimeSettings.TrapDifficulty;
                if (diff >= 0 && diff < TrapDifficultyNames.Length)
                    trapDiffBtn.SetTitle(TrapDifficultyNames[diff]);
            }

            // The full-random, category and slider-visibility updates run last, so they see the
            // flags copied above.
            RefreshRepeatLimitInputs();
            UpdateFullRandomUI();
            UpdateCategoryButtonStates();
            UpdateSlidersVisibility();
        }

        private void SetSliderValue(string sliderName, float value)
        {
            var slider = GetCachedSlider(sliderName);
            if (slider != null) slider.SetValueWithoutNotify(value);
        }

        private void SetOptionValue(string optName, int value)
        {
            var opt = GetCachedOption(optName);
            if (opt != null) opt.SetValueWithoutNotify(value);
        }

        private void SyncButtonState(string buttonName, bool isEnabled)
        {
            var btn = GetCachedButton(buttonName);
            if (btn != null) btn.SetToggleIndex(isEnabled ? 1 : 0);
        }

        // ==================== 开始游戏 ====================
        // 开始游戏统一走 UIManager.StartNewGame。

        /// <summary>「开始游戏」按钮：先收集 SharedRuntimeSettings，再统一应用并开局（不沿用面板上一局状态）。</summary>
        private void Confirm()
        {
            // A game cannot start while a roll is running, because the seed is not final.
            if (_seedRolling)
            {
                UnityEngine.Debug.LogWarning("[MenuChanger] 种子尚未确定，禁止开始游戏");
                return;
            }
            StartingAbilityPicker.Plugin mod = StartingAbilityPicker.Plugin.Instance;
            if (mod != null)
            {
                // Skipped when the picker plugin has no instance. In that case no opening skill or
                // item counts are queued.
                mod.SetPendingOpeningSettings(
                    StartingAbilityPicker.SharedRuntimeSettings.UseTypeMode,
                    StartingAbilityPicker.SharedRuntimeSettings.SkillTotal,
                    StartingAbilityPicker.SharedRuntimeSettings.SkillVertical,
                    StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal,
                    StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial,
                    StartingAbilityPicker.SharedRuntimeSettings.SkillAttack,
                    StartingAbilityPicker.SharedRuntimeSettings.ItemCount);
            }

            // 开局前刷新全局物品数据与预生成映射。
            SilksongItemRandomizer.SilksongItemRandomizerAPI.ResetAllData();
            // The pre-generated map is reset and initialised again after the item data reset, so
            // it is rebuilt from cleared data.
            SilksongItemRandomizer.PreGeneratedMap.Reset();
            SilksongItemRandomizer.PreGeneratedMap.Initialize();

            // 房间带连接随机化：用选定种子生成全局连接图；
            // 必须在随机开局之前完成。
            try
            {
                // The room graph is built from SharedRuntimeSettings.Seed only when scene
                // randomization is on. A failure is logged and the game still starts.
                if (HKSilksong_Randomizer.HKSilksong_RandomizerAPI.IsSceneRandomEnabled())
                {
                    int seed = StartingAbilityPicker.SharedRuntimeSettings.Seed;
                    HKSilksong_Randomizer.HKSilksong_RandomizerAPI.RegenerateWithSeed(seed);
                    UnityEngine.Debug.Log($"[MenuChanger] 房间随机化已开启，连接已按种子 {seed} 生成");
                }
                else
                {
                    UnityEngine.Debug.Log("[MenuChanger] 房间随机化未开启，场景图走原生流程");
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[MenuChanger] 房间连接定档生成失败: {ex.Message}");
            }

            // 敌人随机开关必须在 PrimeAllTemplates 之前写入，否则 prime 残留旧档
            StartingAbilityPicker.StartingAbilityPickerAPI.SetEnemyRandomEnabled(StartingAbilityPicker.SharedRuntimeSettings.EnemyRandomEnabled);
            SilksongItemRandomizer.SilksongItemRandomizerAPI.PrimeAllTemplates();

            // The steps run in order: enable the skip, save the settings, start the new game
            // without perma-death, fade the panel out, and then run the delayed full apply.
            SkipToFirstAct.EnableSkip();

            // 用户「开始游戏」的这一刻才把面板设置落盘
            StartingAbilityPicker.StartingAbilityPickerAPI.SaveAllSettingsToConfig();
            UIManager.instance.StartNewGame(false, false);
            Hide();

            if (MenuChangerMod.Instance != null)
                MenuChangerMod.Instance.StartDelayedFullApply();
        }

        /// <summary>
        /// Turns off every randomizer for the classic and steel modes, in the shared settings and
        /// in each API, including the reflected enemy flag when it exists.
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
            StartingAbilityPicker.SharedRuntimeSettings.ResetSeedWorld = false;  // 经典/钢魂不允许每周

            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetEnabled(false);
            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetCrestRandomEnabled(false);
            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetSkillItemRandomEnabled(false);
            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetRelicRandomEnabled(false);
            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetTrapEnabled(false);
            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetTrapMovementEnabled(false);
            HKSilksong_Randomizer.HKSilksong_RandomizerAPI.SetEnabled(false);

            EnemyEnabledProp?.SetValue(null, false);

            StartingAbilityPicker.StartingAbilityPickerAPI.SetFullRandomMode(false);
            StartingAbilityPicker.StartingAbilityPickerAPI.SetResetSeedWorld(false);  // 经典/钢魂不允许每周
        }

        private void StartGame(bool permaDeath)
        {
            if (_seedRolling)
            {
                UnityEngine.Debug.LogWarning("[MenuChanger] 种子尚未确定，禁止开始游戏");
                return;
            }
            // The vanilla flags are applied first, so the SetEnemyRandomEnabled call below sends
            // false, and the config saved below holds the turned-off flags.
            ApplyVanillaSettings();
            StartingAbilityPicker.Plugin mod = StartingAbilityPicker.Plugin.Instance;
            if (mod != null)
            {
                mod.SetPendingOpeningSettings(
                    StartingAbilityPicker.SharedRuntimeSettings.UseTypeMode,
                    StartingAbilityPicker.SharedRuntimeSettings.SkillTotal,
                    StartingAbilityPicker.SharedRuntimeSettings.SkillVertical,
                    StartingAbilityPicker.SharedRuntimeSettings.SkillHorizontal,
                    StartingAbilityPicker.SharedRuntimeSettings.SkillSpecial,
                    StartingAbilityPicker.SharedRuntimeSettings.SkillAttack,
                    StartingAbilityPicker.SharedRuntimeSettings.ItemCount);
            }
            // Unlike Confirm, this path does not reset item data, rebuild the pre-generated map or
            // regenerate room connections.
            StartingAbilityPicker.StartingAbilityPickerAPI.SetEnemyRandomEnabled(StartingAbilityPicker.SharedRuntimeSettings.EnemyRandomEnabled);
            SilksongItemRandomizer.SilksongItemRandomizerAPI.PrimeAllTemplates();
            SkipToFirstAct.EnableSkip();

            // 经典/钢魂的这一刻才落盘
            StartingAbilityPicker.StartingAbilityPickerAPI.SaveAllSettingsToConfig();
            // permaDeath is passed as the first argument: false for ClassicModeBtn and true for
            // SteelModeBtn.
            UIManager.instance.StartNewGame(permaDeath, false);
            Hide();

            if (MenuChangerMod.Instance != null)
                MenuChangerMod.Instance.StartDelayedFullApply();
        }
        // ==================== 页面导航 ====================
        public void RefreshPageList() =>
            pageOrder = NativePage.AllInstances.Select(p => p.gameObject.name).ToList();

        public void ShowPage(string pageName)
        {
            // Null or empty names are ignored. The indicator is updated after the page switch, so
            // it reflects the page now showing.
            if (string.IsNullOrEmpty(pageName)) return;
            NativeUIMaker.UIManagerEx.ShowPage(pageName);
            UpdatePageIndicator();
        }
        public void UpdatePageIndicator()
        {
            if (pageIndicator == null) return;
            string current = GetCurrentShowingPageName();
            // Nothing changes when no page is showing, the list is empty, or the showing page is
            // not in pageOrder.
            if (string.IsNullOrEmpty(current) || pageOrder.Count == 0) return;
            int idx = pageOrder.IndexOf(current);
            if (idx >= 0)
            {
                // Shown as position over total: the third of five pages reads "3/5". The indicator
                // is visible only when there is more than one page.
                pageIndicator.SetText($"{idx + 1}/{pageOrder.Count}");
                pageIndicator.gameObject.SetActive(pageOrder.Count > 1);
            }
        }
        public void SwitchPage(int delta)
        {
            if (pageOrder.Count == 0) return;
            string current = GetCurrentShowingPageName();
            if (string.IsNullOrEmpty(current)) return;
            int idx = pageOrder.IndexOf(current);
            // Adding the count before the modulo keeps the index from going negative. With 5
            // pages, index 0 and delta -1 give (0 - 1 + 5) % 5 = 4, the last page. A page that is
            // not in the list has index -1, so delta +1 gives 0, the first page.
            int newIdx = (idx + delta + pageOrder.Count) % pageOrder.Count;
            ShowPage(pageOrder[newIdx]);
        }
        private string GetCurrentShowingPageName()
        {
            // Returns the first page in AllInstances that reports isShowing, or null when none
            // does.
            foreach (var page in NativePage.AllInstances)
            {
                if (page != null && page.isShowing) return page.gameObject.name;
            }
            return null;
        }

        #region 显示
        public void Show(NativePage fromPage = null)
        {
            // The page passed in is remembered and shown again when FadeOut finishes, so the panel
            // returns to where it was opened.
            parentPage = fromPage;
            // Values are refreshed before root is activated, so the panel never appears with stale
            // values.
            RefreshAllValues();
            root.SetActive(true);
            uiManager.StartCoroutine(FadeIn());
            // Main is preferred, then the first page in pageOrder. With an empty list no page is
            // shown.
            if (pageOrder.Contains("Main")) ShowPage("Main");
            else if (pageOrder.Count > 0) ShowPage(pageOrder[0]);
        }
        /// <summary>
        /// The fade runs on uiManager because root and this plain object cannot run coroutines
        /// themselves.
        /// </summary>
        public void Hide() { uiManager.StartCoroutine(FadeOut()); }

        private System.Collections.IEnumerator FadeIn()
        {
            canvasGroup.alpha = 0f;
            // Input is enabled at the start of the fade, so the panel responds while it is still
            // partly transparent.
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            // The alpha rises by three per unscaled second, so the fade takes about a third of a
            // second and also runs while time is scaled to zero.
            while (canvasGroup.alpha < 1f) { canvasGroup.alpha += Time.unscaledDeltaTime * 3f; yield return null; }
            canvasGroup.alpha = 1f;
        }

        private System.Collections.IEnumerator FadeOut()
        {
            // Input is cut off before the fade starts, so clicks during the fade-out do nothing.
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            while (canvasGroup.alpha > 0f) { canvasGroup.alpha -= Time.unscaledDeltaTime * 3f; yield return null; }
            canvasGroup.alpha = 0f;
            // root is deactivated only when the alpha reaches zero, and only then does IsShowing
            // become false.
            if (root != null) root.SetActive(false);
            // The remembered parent page is shown with its sound effect once the panel has fully
            // faded out.
            if (parentPage != null) parentPage.Show(playSfx: true);
        }
        #endregion
    }
}
