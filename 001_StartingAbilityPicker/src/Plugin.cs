/*
 * BepInEx entry point. Awake binds the config, applies every Harmony patch in the assembly and
 * initializes StartingAbilityPickerAPI. Each frame, Update toggles the settings window on F1 and
 * notices a new game the first time a new PlayerData instance reaches PLAYING. At that point it
 * marks the API ready and grants any pending opening settings once. Static fields hold the
 * window's inputs and the permission flags that patches read. The IMGUI window edits them and
 * passes them to the API.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GlobalEnums;
using HarmonyLib;
using UnityEngine;

namespace StartingAbilityPicker
{
    /// <summary>
    /// 插件入口：绑定配置、打上本程序集的全部 Harmony 补丁、用配置初始化 StartingAbilityPickerAPI。
    /// 每局游戏进入 PLAYING 时标记就绪；若有待定的开局设置，则发放起始技能（按类别或按总数）与起始物品。
    /// 另有设置窗口（ShowUI），内置快捷键 F1 开关，配置 DisableBuiltinShortcut 为 true 时不响应。
    /// </summary>
    [BepInPlugin(GUID, "StartingAbilityPicker", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This also serves as the Harmony instance id in Awake.
        /// </summary>
        public const string GUID = "com.startingability.picker";
        private const KeyCode SettingsKey = KeyCode.F1;

        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log;

        public static ConfigEntry<bool> CfgFullRandomMode;
        public static ConfigEntry<bool> PanelBackgroundEnabled;
        public static ConfigEntry<int> RandomSeed;

        // ========== 起始设置（设置窗口与 API 共用） ==========
        /// <summary>true = 按类别数量发放，false = 按总数发放。</summary>
        public static bool skillMode;
        /// <summary>
        /// These come straight from the window without clamping. A zero or negative count makes its
        /// grant loop do nothing.
        /// </summary>
        public static int skillTotal, skillV, skillH, skillS, skillA, itemCount;
        public static string seedInput = "0";
        public static bool resetPickups;
        public static bool allowUpward, allowLeft, allowRight;

        // ========== 方向与治疗许可（补丁读取） ==========
        public static bool AllowUpwardAttack { get; set; }
        public static bool AllowLeftAttack { get; set; }
        public static bool AllowRightAttack { get; set; }
        public static bool AllowDashLeft { get; set; }
        public static bool AllowDashRight { get; set; }
        public static bool AllowHarpoonLeft { get; set; }
        public static bool AllowHarpoonRight { get; set; }
        public static bool AllowFloatLeft { get; set; }
        public static bool AllowFloatRight { get; set; }
        public static bool AllowWallJumpLeft { get; set; }
        public static bool AllowWallJumpRight { get; set; }
        public static bool AllowHeal { get; set; }

        public static bool CrestCurseEnabled { get; private set; }

        /// <summary>设置窗口是否显示。</summary>
        public bool ShowUI { get; set; }

        private StartingAbilityPickerConfig _config;
        /// <summary>
        /// Only read and written through the methods below. Defaults to on.
        /// </summary>
        private bool _forceCompletionDisplay = true;
        /// <summary>下一局开局时发放的设置；发放后清空。</summary>
        private StartingSettings _pendingOpening;
        /// <summary>已标记就绪的那局游戏的 PlayerData。</summary>
        private PlayerData _readyFor;
        private Rect _windowRect = new Rect(40, 40, 420, 600);

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            CfgFullRandomMode = Config.Bind("General", "FullRandomMode", false, "全随机模式");
            RandomSeed = Config.Bind("General", "RandomSeed", 0, "随机种子");
            PanelBackgroundEnabled = Config.Bind("UI", "PanelBackgroundEnabled", true, "设置面板背景");

            // Config values are copied once here. Later edits to the entries, such as
            // DisableBuiltinShortcut, do not reach _config.
            _config = new StartingAbilityPickerConfig
            {
                Seed = RandomSeed.Value,
                FullRandomMode = CfgFullRandomMode.Value,
                PanelBackgroundEnabled = PanelBackgroundEnabled.Value,
                DisableBuiltinShortcut = Config.Bind("UI", "DisableBuiltinShortcut", false, "关闭内置快捷键 F1").Value,
            };

            // Patches every [HarmonyPatch] class, including the PowerUpGetMsg.Setup postfix,
            // before the API is initialized.
            new Harmony(GUID).PatchAll();
            StartingAbilityPickerAPI.Initialize(_config);
            Log.LogInfo("[SAP] 插件已加载");
        }

        private void Update()
        {
            if (Input.GetKeyDown(SettingsKey) && !_config.DisableBuiltinShortcut)
                ShowUI = !ShowUI;

            // 每局游戏（以 PlayerData 区分）首次进入 PLAYING 时执行一次。
            var pd = PlayerData.instance;
            // Comparing PlayerData by reference makes this run once per game. The first PLAYING
            // frame with a new instance passes, and after that pd == _readyFor returns early every
            // frame.
            if (pd == null || pd == _readyFor || GameManager.instance == null || GameManager.instance.GameState != GameState.PLAYING) return;
            _readyFor = pd;
            StartingAbilityPickerAPI.MarkGameReady();
            Log.LogInfo("[SAP] 游戏已就绪");
            if (_pendingOpening != null) GrantPending();
        }

        public static void SetFullRandomMode(bool enabled)
        {
            if (CfgFullRandomMode != null) CfgFullRandomMode.Value = enabled;
        }

        public static void SetCrestCurseEnabled(bool enabled)
        {
            CrestCurseEnabled = enabled;
        }

        /// <summary>按种子重置世界：resetPickups 开启时清除世界中已拾取的记录。</summary>
        public static void ResetSeedWorldExternal(int seed)
        {
            // Does nothing unless the window's reset toggle is on. The seed is only used in the
            // log line.
            if (!resetPickups) return;
            SceneData.instance.ResetPickups();
            Log.LogInfo($"[SAP] 种子 {seed}：世界拾取已重置");
        }

        public void SetForceCompletionDisplay(bool enabled) => _forceCompletionDisplay = enabled;

        public bool GetForceCompletionDisplay() => _forceCompletionDisplay;

        /// <summary>
        /// 记下下一局开局要发放的技能与物品（由开始新游戏的一方在开局前调用）。
        /// </summary>
        public void SetPendingOpeningSettings(bool useTypeMode, int skillTotal, int skillV, int skillH, int skillS, int skillA, int itemCount)
        {
            // Overwrites any earlier settings that were not yet granted. Only the latest call
            // takes effect.
            _pendingOpening = new StartingSettings
            {
                UseTypeMode = useTypeMode,
                SkillTotal = skillTotal,
                SkillVertical = skillV,
                SkillHorizontal = skillH,
                SkillSpecial = skillS,
                SkillAttack = skillA,
                StartingItemCount = itemCount,
            };
            Log.LogInfo($"[SAP] 开局设置待发放：{(useTypeMode ? "按类别" : "按总数")} 技能 {skillTotal}/{skillV}/{skillH}/{skillS}/{skillA} 物品 {itemCount}");
        }

        /// <summary>
        /// 按当前起始设置发放技能与物品：游戏已就绪时立即发放，否则留到下一局开局。
        /// </summary>
        public void ApplyStartingSettings()
        {
            SetPendingOpeningSettings(skillMode, skillTotal, skillV, skillH, skillS, skillA, itemCount);
            // If the current game is already marked ready, grant now. Otherwise Update grants when
            // the next game becomes ready.
            if (PlayerData.instance != null && PlayerData.instance == _readyFor) GrantPending();
        }

        private void GrantPending()
        {
            var opening = _pendingOpening;
            // Cleared before granting, so the same settings are granted at most once even if Grant
            // throws.
            _pendingOpening = null;
            Grant(opening);
        }

        private static void Grant(StartingSettings opening)
        {
            // Only one mode's counts are used. For example, V=2, H=1, S=0, A=1 makes four category
            // draws and ignores SkillTotal; the total mode makes SkillTotal draws and ignores the
            // category counts.
            if (opening.UseTypeMode)
            {
                GiveFromCategory(SkillRandomizer.VerticalSkills, opening.SkillVertical);
                GiveFromCategory(SkillRandomizer.HorizontalSkills, opening.SkillHorizontal);
                GiveFromCategory(SkillRandomizer.SpecialSkills, opening.SkillSpecial);
                GiveFromCategory(SkillRandomizer.AttackSkills, opening.SkillAttack);
            }
            else
            {
                for (int i = 0; i < opening.SkillTotal; i++) SkillRandomizer.GiveRandomSkill();
            }

            for (int i = 0; i < opening.StartingItemCount; i++)
            {
                var item = ItemRandomizer.GetRandomItem();
                // Stops at the first null. With a count of 3 and a pool that empties after one
                // item, one item is given and a single warning is logged.
                if (item == null)
                {
                    Log.LogWarning("[SAP] 没有可发放的起始物品");
                    break;
                }
                item.Get();
            }
            Log.LogInfo("[SAP] 起始技能与物品已发放");
        }

        private static void GiveFromCategory(List<string> category, int count)
        {
            for (int i = 0; i < count; i++) SkillRandomizer.GiveRandomSkillFromCategory(category);
        }

        // =============================================================
        // 设置窗口
        // =============================================================
        private void OnGUI()
        {
            if (!ShowUI) return;
            // GUI.Window returns the rect after dragging, and storing it keeps the position
            // between frames. The background style is read live from the config entry, unlike
            // _config.
            _windowRect = GUI.Window(0x5A9, _windowRect, DrawWindow, "起始能力设置", PanelBackgroundEnabled.Value ? "window" : GUIStyle.none);
        }

        private void DrawWindow(int id)
        {
            skillMode = GUILayout.Toggle(skillMode, "按类别发放技能");
            skillTotal = IntField("技能总数", skillTotal);
            skillV = IntField("纵向技能", skillV);
            skillH = IntField("横向技能", skillH);
            skillS = IntField("特殊技能", skillS);
            skillA = IntField("攻击技能", skillA);
            itemCount = IntField("起始物品", itemCount);
            GUILayout.Label("种子");
            seedInput = GUILayout.TextField(seedInput);
            resetPickups = GUILayout.Toggle(resetPickups, "重置种子世界");
            allowUpward = GUILayout.Toggle(allowUpward, "允许上攻击");
            allowLeft = GUILayout.Toggle(allowLeft, "允许左攻击");
            allowRight = GUILayout.Toggle(allowRight, "允许右攻击");
            if (GUILayout.Button("疯狂随机")) CrazyRandomizer.Apply();
            if (GUILayout.Button("应用")) ApplyWindow();
            // Called last with no rect, so the whole window can be dragged while the controls
            // above still receive their clicks first.
            GUI.DragWindow();
        }

        private static int IntField(string label, int value)
        {
            GUILayout.Label(label);
            // The text is rebuilt from value every frame. Input that does not parse, such as "",
            // "-" or "1a", keeps the old number, so the field can never be left empty.
            return int.TryParse(GUILayout.TextField(value.ToString()), out int parsed) ? parsed : value;
        }

        /// <summary>把窗口里的设置交给 API（同步、应用，并发放起始技能与物品）。</summary>
        private void ApplyWindow()
        {
            // Builds settings from the window's fields. Settings the window does not edit are
            // filled from the API's current values, and a seed that does not parse falls back to
            // the API's current seed.
            StartingAbilityPickerAPI.ApplySettingsNow(new StartingSettings
            {
                AllowUpward = allowUpward,
                AllowLeft = allowLeft,
                AllowRight = allowRight,
                UseTypeMode = skillMode,
                SkillTotal = skillTotal,
                SkillVertical = skillV,
                SkillHorizontal = skillH,
                SkillSpecial = skillS,
                SkillAttack = skillA,
                StartingItemCount = itemCount,
                Seed = int.TryParse(seedInput, out int seed) ? seed : StartingAbilityPickerAPI.GetSeed(),
                ResetSeedWorld = resetPickups,
                FullRandomMode = StartingAbilityPickerAPI.GetFullRandomMode(),
                CrestCurseEnabled = StartingAbilityPickerAPI.GetCrestCurseEnabled(),
                ForceCompletionDisplay = StartingAbilityPickerAPI.GetForceCompletionDisplay(),
            });
            Log.LogInfo("[SAP] 设置窗口已应用");
        }
    }
}
