/*
 * Chooses between Chinese and English text for the debug window and for the texts inside control
 * configurations. The choice comes from IsChinese, which uses a value set through SetForceChinese
 * if there is one. Otherwise it detects the game language through reflection and caches the result
 * until SetForceChinese is called again. Get looks up debug-window strings keyed by their Chinese
 * text. TranslateControlConfig rewrites a config's text fields in place using a separate two-way
 * table, which the static constructor builds from ControlTextTranslations. Text missing from a
 * table comes back unchanged, so an untranslated string keeps whatever language it was written in.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace NativeUIMaker
{
    /// <summary>
    /// 调试窗口和控件配置的语言切换工具。
    /// 游戏语言为中文(ZH)时显示中文，否则显示英文(EN)。
    /// </summary>
    public static class UILocale
    {
        /// <summary>
        /// Override set by SetForceChinese: true or false fixes the language, while null leaves the
        /// choice to detection.
        /// </summary>
        private static bool? _forceChinese = null;
        /// <summary>
        /// Result of the last DetectChinese call; it only means anything while _langCached is true.
        /// </summary>
        private static bool _cachedIsChinese = false;
        /// <summary>
        /// Set after the first detection so that the reflection lookups in DetectChinese run once
        /// rather than on every IsChinese read; SetForceChinese clears it.
        /// </summary>
        private static bool _langCached = false;

        /// <summary>
        /// Passing null returns to automatic detection; passing true or false overrides detection
        /// until this is called again.
        /// </summary>
        public static void SetForceChinese(bool? forceChinese)
        {
            _forceChinese = forceChinese;
            // Clearing the cache means the next unforced IsChinese read runs DetectChinese again,
            // so a game language change made since the last detection is picked up then.
            _langCached = false;
        }

        /// <summary>
        /// 检测游戏语言是否为中文
        /// </summary>
        public static bool IsChinese
        {
            get
            {
                // A forced value wins without touching the cache, so detection never runs while a
                // force is set.
                if (_forceChinese.HasValue) return _forceChinese.Value;
                // Detection runs lazily on the first unforced read, and whatever DetectChinese
                // returns then is kept until SetForceChinese clears the flag, even if the game
                // language changes later.
                if (!_langCached)
                {
                    _cachedIsChinese = DetectChinese();
                    _langCached = true;
                }
                return _cachedIsChinese;
            }
        }

        // 中文文本 -> 英文文本映射表（在静态构造函数中填充）
        private static readonly Dictionary<string, string> EnglishTranslations = new Dictionary<string, string>();

        // 控件配置文本的中英对照表
        private static readonly Dictionary<string, string> ControlTextTranslations = new Dictionary<string, string>
        {
            { "经典模式", "Classic" },
            { "钢魂模式", "Steel" },
            { "随机模式", "Random" },
            { "房间随机", "Room" },
            { "物品随机", "Item" },
            { "陷阱随机", "Trap" },
            { "怪物随机", "Enemy" },
            { "详细设置", "Detail" },
            { "返回模式选择", "Back" },
            { "确认并开始游戏", "Start" },
            { "开始随机", "Start Random" },
            { "生成随机种子", "Gen Seed" },
            { "随机种子:", "Seed:" },
            { "技能随机: 已启用", "Skill: On" },
            { "纹章随机: 已启用", "Crest: On" },
            { "上劈", "Up" },
            { "左劈", "Left" },
            { "右劈", "Right" },
            { "下劈 (默认)", "Down" },
            { "开", "On" },
            { "关", "Off" },
            { "重置种子世界", "Reset Seed" },
            { "技能随机模式", "Skill Mode" },
            { "总随机", "Total" },
            { "分类随机", "Type" },
            { "开局物品数量", "Items" },
            { "技能总数量（0-13）", "Total Skills" },
            { "垂直技能（0-5）", "Vertical" },
            { "水平技能（0-4）", "Horizontal" },
            { "特殊技能（0-4）", "Special" },
            { "攻击技能（0-5）", "Attack" },
            { "游戏模式", "Mode" },
            { "彻底疯狂", "Crazy" },
            { "纹章诅咒", "Crest" },
            { "全随机模式", "FullRand" },
            { "丝之心、疾跑和上冲", "SilkDashUp" },
            { "显示完成度", "Completion" },
            { "应用种子", "Apply Seed" },
            { "显示场景名", "Show Scene" },
            { "显示种子", "Show Seed" },
            { "陷阱难度", "Trap Diff" },
            { "初猎", "Easy" },
            { "专注", "Normal" },
            { "满溢", "Hard" },
            { "陷阱生命化", "Trap Life" },
            { "重置冰冻黑名单", "Reset Frost" },
            { "重置商店记录", "Reset Shop" },
            { "重置捡拾记录", "Reset Pickup" },
            { "随机缩放开关", "Rand Scale" },
            { "缩放最小值", "Min Scale" },
            { "缩放最大值", "Max Scale" },
            { "分裂选择:", "Split:" },
            { "疾风步", "Swift" },
            { "飞针", "Harpoon" },
            { "流浪者披风", "Cloak" },
            { "回血", "Heal" },
            { "劈方向", "Slash" },
            { "爬墙", "WallClimb" },
            { "警告：重置后当前种子世界将重新生成，所有拾取点会重生，技能触发器也会重置。", "Warning: Reset world!" },
            { "总体|垂直、水平、特殊、攻击", "Total|Vert,Hor,Spec,Atk" },
            { "输入种子", "Enter Seed" },
            { "房间种子", "Room Seed" },
            { "当前物品种子:", "Curr Item Seed:" },
            { "货币首次保底:", "First Pity:" },
            { "货币二次保底:", "Second Pity:" },
            { "丝矛保底次数:", "SilkSpear Pity:" },
            { "开局相关设置", "Startup Settings" },
            { "技能分类随机", "Skill Type Random" },
            { "辅助设置", "Aux Settings" },
            { "物品随机设置", "Item Random Settings" },
            { "物品随机池", "Item Pool" },
            { "纹章、技能、遗物类型开关", "Toggle Crests, Skills, Relics" },
            { "起始地点", "Start Location" },
            { "暂未实现", "Not Yet" },
            { "诅咒选项", "Curse Options" },
            { "纹章诅咒等", "Crest Curses etc." },
            { "重复物品", "Repeat Items" },
            { "配置各类物品最大获得次数", "Configure Max Dupes" },
            { "花费随机化", "Cost Random" },
            { "虚拟奖励池: 无限/有限", "Virtual Reward: Infinite/Limited" },
            { "商店随机: 已启用", "Shop Random: Enabled" },
            { "捡拾随机: 已启用", "Pickup Random: Enabled" },
            { "物品随机池类型", "Item Pool Types" },
            { "纹章", "Crests" },
            { "技能", "Skills" },
            { "遗物", "Relics" },
            { "重复物品数量配置", "Repeat Limit Config" },
            { "起始地点（暂未实现）", "Start Location (WIP)" },
            { "全随机模式分裂:上劈、左劈、右劈、冲刺左/右、飞针左/右、漂浮左/右、壁跳左/右、回血", "Full Random splits:Up/Left/Right Slash,Dash L/R,Harpoon L/R,Float L/R,WallJump L/R,Heal" },
            { "陷阱池：暗雷、跳跳乐、尖刺类、天花板障碍等", "Trap Pool: Dark Mines, Platforming, Spikes, Ceiling Hazards..." },
            { "血量调整：所有怪物血量与原始一致", "HP: All enemies have original HP" },
            { "禁用场景列表 (只读):Belltown_04, Bellshrine, Bone_East_Umbrella, Room_Pinstress ...", "Disabled Rooms (Read-only): ..." },
            { "纹章随机", "Crest Random" },
            { "技能类物品", "Skill Items" },
            { "遗物随机", "Relic Random" },
            { "疾风步           飞针         流浪者披风           回血          劈方向               爬墙", "SwiftStep      Harpoon    Wan's Cloak    Heal    SlashDirect   Walljump" },
            { "返回主页面", "Back to Main" },
            { "应用", "Apply" },
            { "返回", "Back" },
            { "确认并开始游戏\n", "Start" },
            { "开\n", "On\n" },
            { "关\n", "Off\n" },
            { "房间随机\n", "Room\n" },
            { "物品随机\n", "Item\n" },
            { "陷阱随机\n", "Trap\n" },
            { "怪物随机\n", "Enemy\n" },
            { "随机种子:\n", "Seed:\n" },
            { "房间种子:", "Room Seed:" },
            { "第一次保底次数 (默认30)", "First pity count (default 30)" },
            { "第二次保底次数 (默认1000)", "Second pity count (default 1000)" },
            { "丝矛保底触发次数 (默认10)", "SilkSpear pity trigger (default 10)" },
            { "全房间", "Full" },
            { "区域", "Map" },
            { "普通", "Normal" },
            { "全随机", "Full Random" },
            { "返回设置", "Back to Settings" },
            { "开始游戏", "Start Game" },
            { "输入...", "Enter..." },
            { "蓄力斩", "Charge Slash" },
            { "冲刺左", "Dash Left" },
            { "冲刺右", "Dash Right" },
            { "雪绒披风", "Double Jump" },
            { "风铃摇", "Eva Heal" },
            { "幻兽歌", "Fast Travel" },
            { "漂浮左", "Float Left" },
            { "漂浮右", "Float Right" },
            { "飞针左", "Harpoon Left" },
            { "飞针右", "Harpoon Right" },
            { "面具碎片", "Heart Piece" },
            { "丝线恢复上限+1", "Max Silk Regen +1" },
            { "丝之矛", "Needle Throw" },
            { "丝忆弦针", "Needolin" },
            { "深邃挽歌", "Needolin Memory" },
            { "其他物品", "Other Items" },
            { "格挡", "Parry" },
            { "符文之怒", "Silk Bomb" },
            { "苍白之爪", "Silk Boss Needle" },
            { "丝刃标", "Silk Charge" },
            { "丝轴碎片", "Spool Part" },
            { "灵丝升腾", "Super Jump" },
            { "灵丝风暴", "Thread Sphere" },
            { "纹章槽位解锁器", "Crest Slot Unlocker" },
            { "蛛攀术", "Wall Climb" },
            { "壁跳左", "Wall Jump Left" },
            { "壁跳右", "Wall Jump Right" },
            { "丝获得随机", "Silk Random" },
            { "随机种子计算", "Seed Calculator" },
            { "种子(可手填已验证种子):", "Seed (type verified seed):" },
            { "正在计算可行种子，请稍候…", "Calculating viable seed, please wait..." },
            { "丝矛保底触发次数 (默认5)", "SilkSpear pity trigger (default 5)" },
        };

        /// <summary>
        /// Chinese-to-English lookup built from ControlTextTranslations; TranslateFromChinese reads
        /// it for config texts.
        /// </summary>
        private static readonly Dictionary<string, string> ChineseToEnglish = new Dictionary<string, string>();
        /// <summary>
        /// Reverse lookup built from the same pairs. Several Chinese texts share one English value,
        /// such as Back, Start or Normal, and for each of these only one Chinese text is kept.
        /// </summary>
        private static readonly Dictionary<string, string> EnglishToChinese = new Dictionary<string, string>();

        /// <summary>
        /// Runs after the static field initializers above, so ControlTextTranslations is already
        /// filled when the loops below read it.
        /// </summary>
        static UILocale()
        {
            // Keys are the Chinese texts passed to Get, and values are their English display text.
            // Placeholders such as {0}, {1} and {2} appear in both, so the same format arguments
            // fit either language. Each entry of this collection initializer goes through
            // Dictionary.Add, so a key written twice here throws while the type initializes.
            var translationSource = new Dictionary<string, string>
            {
                // ===== NativeUI =====
                { "NativeUIMaker 调试窗口", "UI Debug" },
                { "=== 创建新按钮 ===", "=== New Button ===" },
                { "选择按钮样式:", "Style:" },
                { "图标按钮", "Icon" },
                { "纯文字按钮", "Text" },
                { "小型按钮", "Small" },
                { "图标文件路径 (绝对或相对路径，留空则不设置):", "Icon Path:" },
                { "切换文字序列（逗号分隔）:", "Toggle Texts:" },
                { "创建 {0}", "Create {0}" },
                { "新按钮", "NewBtn" },
                { "可编辑描述", "Desc" },
                { "按钮被点击", "Clicked" },
                { "=== 已创建的按钮 ===", "=== Buttons ===" },
                { "编辑按钮: {0}", "Edit Btn: {0}" },
                { "标题:", "Title:" },
                { "描述:", "Desc:" },
                { "位置 (x, y):", "Pos XY:" },
                { "尺寸 (宽, 高):", "Size WH:" },
                { "图标偏移 (x, y):", "Icon Offset:" },
                { "应用图标偏移", "Apply Icon" },
                { "标题文字偏移 (x, y):", "Title Offset:" },
                { "应用标题偏移", "Apply Title" },
                { "描述文字偏移 (x, y):", "Desc Offset:" },
                { "应用描述偏移", "Apply Desc" },
                { "允许拖拽 (按住鼠标左键拖动)", "Draggable" },
                { "设置切换文字序列（逗号分隔）:", "Set Toggle Texts:" },
                { "应用切换序列", "Apply Toggle" },
                { "应用更改", "Apply" },
                { "删除此控件", "Delete" },
                { "=== 创建新标签 ===", "=== New Label ===" },
                { "创建文本标签 (StandardLabel)", "Create Label" },
                { "新标签", "NewLabel" },
                { "=== 已创建的标签 ===", "=== Labels ===" },
                { "编辑标签: {0}", "Edit Label: {0}" },
                { "文本:", "Text:" },
                { "字体大小:", "Font Size:" },
                { "颜色 (R,G,B):", "Color RGB:" },
                { "固定到当前页面", "Pin to Current Page" },
                { "=== 创建新滑块 ===", "=== New Slider ===" },
                { "创建滑块 (NativeSlider)", "Create Slider" },
                { "新滑块", "NewSlider" },
                { "滑块 {0}: {1} 当前值={2}", "Slider {0}: {1} val={2}" },
                { "未命名", "Unnamed" },
                { "编辑滑块: {0}", "Edit Slider: {0}" },
                { "当前值: {0}", "Val: {0}" },
                { "标签:", "Label:" },
                { "滑块 X 偏移:", "Slider X Off:" },
                { "滑块宽度 (0=原生):", "Slider Width:" },
                { "标签 X 偏移:", "Label X Off:" },
                { "数值 X 偏移:", "Value X Off:" },
                { "最小值: {0}", "Min: {0}" },
                { "最大值: {0}", "Max: {0}" },
                { "整数步进:", "Int Step:" },
                { "=== 创建新选项行 (无滑块) ===", "=== New Option ===" },
                { "创建选项行 (NativeOption)", "Create Option" },
                { "新选项", "NewOpt" },
                { "这是描述文字", "Desc text" },
                { "选项 {0}: {1} 当前值={2}", "Opt {0}: {1} val={2}" },
                { "编辑选项行: {0}", "Edit Opt: {0}" },
                { "选项列表 (用逗号分隔):", "Options:" },
                { "当前选中: {0} (索引 {1})", "Selected: {0} (idx {1})" },
                { "上一个", "Prev" },
                { "下一个", "Next" },
                { "=== 创建新箭头 ===", "=== New Arrow ===" },
                { "左箭头", "Left" },
                { "右箭头", "Right" },
                { "上箭头", "Up" },
                { "下箭头", "Down" },
                { "=== 已创建的箭头 ===", "=== Arrows ===" },
                { "箭头 {0}: {1} 位置={2}", "Arrow {0}: {1} pos={2}" },
                { "编辑箭头: {0}", "Edit Arrow: {0}" },
                { "方向:", "Dir:" },
                { "左", "L" },
                { "右", "R" },
                { "上", "U" },
                { "下", "D" },
                { "播放动画 (闪烁)", "Flash" },
                { "可点击 (添加按钮)", "Clickable" },
                { "=== 创建新输入框 ===", "=== New Input ===" },
                { "创建输入框", "Create Input" },
                { "=== 已创建的输入框 ===", "=== Inputs ===" },
                { "输入框 {0}: {1}", "Input {0}: {1}" },
                { "编辑输入框", "Edit Input" },
                { "文本内容:", "Text:" },
                { "占位符:", "Placeholder:" },
                { "输入...", "Enter..." },
                { "扫描外部控件", "Scan External" },
                { "保存配置", "Save Config" },
                { "加载配置", "Load Config" },
                { "点击“扫描外部控件”以发现其他模组创建的UI元素。", "Click Scan to find UI from other mods." },
                { "外部按钮", "Ext Btns" },
                { "外部标签", "Ext Labels" },
                { "外部滑块", "Ext Sliders" },
                { "外部选项行", "Ext Options" },
                { "外部箭头", "Ext Arrows" },
                { "外部输入框", "Ext Inputs" },
                { "页面管理", "Page Mgmt" },
                { "可用页面:", "Pages:" },
                { "页面 {0}: {1}", "Page {0}: {1}" },
                { "当前页面: {0} 包含控件: {1}", "Curr: {0} ({1} ctls)" },
                { "保存页面配置", "Save Page" },
                { "加载页面配置", "Load Page" },
                { "刷新", "Refresh" },
                { "页面内控件列表:", "Page Controls:" },
                { "位置", "Pos" },
                { "隐藏窗口", "Hide" },
                { "本地控件", "Local" },
                { "外部控件", "External" },
                { "CN", "CN" },
                { "EN", "EN" },
                { "Auto", "Auto" },
                { "创建目标:", "Target:" },
                { "全局画布 (独立于页面)", "Global Canvas" },
                { "全局画布", "Global" },
                { "当前:", "Curr:" },
                { "未选中任何控件", "No sel" },
                { "控件已被销毁", "Destroyed" },
                { "选项1", "Opt1" },
                { "选项2", "Opt2" },
                { "按钮 {0}: {1}", "Btn {0}: {1}" },
                { "标签 {0}: {1}", "Label {0}: {1}" },
                { "箭头被点击", "Arrow clicked" },
                { "应用", "Apply" },
                { "关闭", "Close" },
                { "技能类物品", "Skill Items" },
                { "遗物", "Relic" },
                { "其他物品", "Other Items" },
                { "上劈", "Up Slash" },
                { "左劈", "Left Slash" },
                { "右劈", "Right Slash" },
                { "冲刺左", "Dash Left" },
                { "冲刺右", "Dash Right" },
                { "飞针左", "Harpoon Left" },
                { "飞针右", "Harpoon Right" },
                { "漂浮左", "Float Left" },
                { "漂浮右", "Float Right" },
                { "壁跳左", "Wall Jump Left" },
                { "壁跳右", "Wall Jump Right" },
                { "丝之矛", "Needle Throw" },
                { "灵丝风暴", "Thread Sphere" },
                { "丝刃标", "Silk Charge" },
                { "符文之怒", "Silk Bomb" },
                { "苍白之爪", "Silk Boss Needle" },
                { "丝忆弦针", "Needolin" },
                { "格挡", "Parry" },
                { "深邃挽歌", "Needolin Memory" },
                { "幻兽歌", "Fast Travel" },
                { "风铃摇", "Eva Heal" },
                { "雪绒披风", "Double Jump" },
                { "灵丝升腾", "Super Jump" },
                { "蛛攀术", "Wall Climb" },
                { "蓄力斩", "Charge Slash" },
                { "面具碎片", "Heart Piece" },
                { "丝轴碎片", "Spool Part" },
                { "丝线恢复上限+1", "Max Silk Regen +1" },
                { "纹章槽位解锁器", "Crest Slot Unlocker" },
                { "正在计算可行种子，请稍候…", "Calculating viable seed, please wait..." },
                { "正在预筛候选种子（第 ", "Pre-filtering candidate seeds (round " },
                { "预筛中… 候选: ", "Pre-filtering... Candidate: " },
                { "已找到预筛候选: ", "Candidate found: " },
                { "正在用游戏真实分配做最终确认（较慢，请耐心等待）…", "Final confirm with real game allocation (slow, please wait)..." },
                { "活种确认完成，可以开始游戏", "Seed confirmed, ready to start" },
                { "可行种子: ", "Viable seed: " },
                { "已采用手填种子", "Using manually entered seed" },
                { "种子: ", "Seed: " },
                { "计算已取消，返回设置页", "Canceled, back to settings" },
                { "计算已取消，保留当前种子", "Canceled, keeping current seed" },
                { "计算失败，保留当前种子", "Calculation failed, keeping current seed" },
                { "未找到完全活种，已采用最优解种子", "No full live seed, using best seed" },
                { "最优解种子: ", "Best seed: " },
                { "用户手填", "Manually entered" },
                { "开始游戏", "Start Game" },
                { "返回设置", "Back to Settings" },
                { "SeedInput 控件未就绪，跳过随机种子", "SeedInput not ready yet, skipping auto seed" },
            };

            // Copies the pairs into EnglishTranslations, which Get reads; a key already present is
            // skipped with a warning instead of replacing the earlier text.
            foreach (var kv in translationSource)
            {
                if (!EnglishTranslations.ContainsKey(kv.Key))
                    EnglishTranslations.Add(kv.Key, kv.Value);
                else
                    Debug.LogWarning("[UILocale] Duplicate key ignored: " + kv.Key);
            }

            // Fills both directions from the control table. Each direction skips keys it already
            // holds, so nothing throws on a repeated English value, and the first pair enumerated
            // decides which Chinese text that value maps back to.
            foreach (var kv in ControlTextTranslations)
            {
                if (!ChineseToEnglish.ContainsKey(kv.Key))
                    ChineseToEnglish.Add(kv.Key, kv.Value);
                if (!EnglishToChinese.ContainsKey(kv.Value))
                    EnglishToChinese.Add(kv.Value, kv.Key);
            }
        }

        /// <summary>
        /// 获取本地化文本。如果当前语言为中文则返回原文，否则返回英文翻译。
        /// </summary>
        public static string Get(string chineseText)
        {
            // Null or empty input comes back as is, which also keeps TryGetValue from receiving a
            // null key.
            if (string.IsNullOrEmpty(chineseText)) return chineseText;
            // In Chinese mode the argument is already the display text, so no lookup is made.
            if (IsChinese) return chineseText;
            // Unknown text falls back to the Chinese original. For example, Get("创建 {0}") gives
            // "Create {0}" in English mode. A text listed only in ControlTextTranslations, such as
            // 返回模式选择, comes back untranslated because Get never reads that table.
            return EnglishTranslations.TryGetValue(chineseText, out string en) ? en : chineseText;
        }

        /// <summary>
        /// 翻译控件配置中的所有文本字段
        /// </summary>
        public static void TranslateControlConfig(UIControlConfig cfg)
        {
            // Null configs are ignored; otherwise the fields are overwritten in place, so the
            // caller's object ends up holding the translated text.
            if (cfg == null) return;

            // The direction follows the current language: Chinese mode maps stored English texts
            // back to Chinese, and English mode maps Chinese texts to English. Texts not found in
            // the table keep their current value, so a field already in the target language
            // normally stays as it is.
            if (IsChinese)
            {
                // 从英文翻译回中文
                if (!string.IsNullOrEmpty(cfg.title)) cfg.title = TranslateFromEnglish(cfg.title);
                if (!string.IsNullOrEmpty(cfg.description)) cfg.description = TranslateFromEnglish(cfg.description);
                if (!string.IsNullOrEmpty(cfg.labelText)) cfg.labelText = TranslateFromEnglish(cfg.labelText);
                // Array elements are passed without an empty check because the helper returns null
                // or empty entries unchanged; the arrays themselves only need a null check, and
                // each slot is written back by index.
                if (cfg.toggleTexts != null)
                    for (int i = 0; i < cfg.toggleTexts.Length; i++)
                        cfg.toggleTexts[i] = TranslateFromEnglish(cfg.toggleTexts[i]);
                if (cfg.options != null)
                    for (int i = 0; i < cfg.options.Length; i++)
                        cfg.options[i] = TranslateFromEnglish(cfg.options[i]);
                if (!string.IsNullOrEmpty(cfg.inputText)) cfg.inputText = TranslateFromEnglish(cfg.inputText);
                if (!string.IsNullOrEmpty(cfg.placeholderText)) cfg.placeholderText = TranslateFromEnglish(cfg.placeholderText);
            }
            else
            {
                // 从中文翻译到英文
                if (!string.IsNullOrEmpty(cfg.title)) cfg.title = TranslateFromChinese(cfg.title);
                if (!string.IsNullOrEmpty(cfg.description)) cfg.description = TranslateFromChinese(cfg.description);
                if (!string.IsNullOrEmpty(cfg.labelText)) cfg.labelText = TranslateFromChinese(cfg.labelText);
                // Mirrors the Chinese branch field for field, but runs each text through
                // TranslateFromChinese and the ChineseToEnglish table.
                if (cfg.toggleTexts != null)
                    for (int i = 0; i < cfg.toggleTexts.Length; i++)
                        cfg.toggleTexts[i] = TranslateFromChinese(cfg.toggleTexts[i]);
                if (cfg.options != null)
                    for (int i = 0; i < cfg.options.Length; i++)
                        cfg.options[i] = TranslateFromChinese(cfg.options[i]);
                if (!string.IsNullOrEmpty(cfg.inputText)) cfg.inputText = TranslateFromChinese(cfg.inputText);
                if (!string.IsNullOrEmpty(cfg.placeholderText)) cfg.placeholderText = TranslateFromChinese(cfg.placeholderText);
            }
        }

        /// <summary>
        /// 从中文翻译到英文。优先精确匹配，其次去除尾部换行符后匹配。
        /// </summary>
        private static string TranslateFromChinese(string chinese)
        {
            // Null and empty strings return unchanged before any lookup.
            if (string.IsNullOrEmpty(chinese)) return chinese;
            // An exact match wins, so entries stored with their own trailing newline use their own
            // pair rather than the trimmed form: 开\n gives On\n, and 确认并开始游戏\n gives Start with no
            // newline.
            if (ChineseToEnglish.TryGetValue(chinese, out string en)) return en;
            // TrimEnd removes every trailing newline, not just one.
            string trimmed = chinese.TrimEnd('\n');
            // The trimmed text is only retried when something was removed, and a single newline is
            // put back. For example, 应用\n\n misses the exact lookup, trims to 应用, finds Apply and
            // returns Apply\n. A carriage return is not trimmed, so text ending in \r\n keeps its
            // original value.
            if (trimmed != chinese && ChineseToEnglish.TryGetValue(trimmed, out en))
                return en + (chinese.EndsWith("\n") ? "\n" : "");
            return chinese;
        }

        /// <summary>
        /// 从英文翻译到中文。优先精确匹配，其次去除尾部换行符后匹配。
        /// </summary>
        private static string TranslateFromEnglish(string english)
        {
            // Same two steps as TranslateFromChinese, but against the reverse table.
            if (string.IsNullOrEmpty(english)) return english;
            if (EnglishToChinese.TryGetValue(english, out string zh)) return zh;
            string trimmed = english.TrimEnd('\n');
            // For example, Start\n is not a key, so it trims to Start and returns the Chinese text
            // recorded for Start followed by one newline, while On\n is a key of its own and maps
            // straight to 开\n.
            if (trimmed != english && EnglishToChinese.TryGetValue(trimmed, out zh))
                return zh + (english.EndsWith("\n") ? "\n" : "");
            return english;
        }


        // 通过 FontManager._currentLanguage 静态字段或 GameSettings 检测游戏语言
        private static bool DetectChinese()
        {
            // 方法1: FontManager._currentLanguage（静态字段，运行时真实语言）
            try
            {
                // Type.GetType with an assembly-qualified name returns null instead of throwing
                // when the type or assembly is not found, and the null check below handles that
                // case.
                Type fontMgrType = Type.GetType("FontManager, Assembly-CSharp");
                if (fontMgrType != null)
                {
                    // The field is private and static, so it needs NonPublic and Static flags and
                    // is read with GetValue(null), with no instance.
                    FieldInfo fi = fontMgrType.GetField("_currentLanguage",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    if (fi != null)
                    {
                        // A null value skips the name test and falls through to the second method.
                        object val = fi.GetValue(null);
                        if (val != null)
                        {
                            // The value is compared by its upper-cased name. Any other language
                            // found here does not return false but falls through to the second
                            // check.
                            string lang = val.ToString().ToUpper();
                            // Language 枚举值可能是 "ZH" 或 "ZH_TW" 等
                            if (lang == "ZH" || lang == "ZH_TW") return true;
                        }
                    }
                }
            }
            catch { /* 静默失败，回退到下一个方法 */ }

            // 方法2: GameSettings.language 直接字段
            try
            {
                // If GameManager.instance is null, the null-conditional yields null and this check
                // is skipped.
                GameSettings gs = GameManager.instance?.gameSettings;
                if (gs != null)
                {
                    // The language field is read by reflection as a public instance field; if it
                    // is absent, fi is null and detection ends without a match.
                    FieldInfo fi = gs.GetType().GetField("language",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (fi != null)
                    {
                        object val = fi.GetValue(gs);
                        if (val != null)
                        {
                            string lang = val.ToString().ToUpper();
                            // Same name test as in the first method, applied to the settings
                            // value.
                            if (lang == "ZH" || lang == "ZH_TW") return true;
                        }
                    }
                }
            }
            catch { }

            // Reached when neither source reports ZH or ZH_TW, or when both failed. English is the
            // default, and IsChinese caches this false like any other result.
            return false;
        }
    }
}
