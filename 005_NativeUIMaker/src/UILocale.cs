/*
 * Translates UI text between Chinese and English according to the game's current language. Two
 * static tables hold the strings. One Chinese-to-English table serves Get for text the code builds
 * itself. A second table of control labels is split at type load into a Chinese-to-English map and
 * an English-to-Chinese map, which TranslateControlConfig uses to rewrite a UIControlConfig in
 * place. Every lookup goes through IsChinese, which returns a choice forced by SetForceChinese, or
 * else a value found once by reflection on the game's language settings and then cached. Any
 * string not found in a table is returned unchanged, so untranslated text still shows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NativeUIMaker
{
    /// <summary>
    /// 本地化控制类，根据游戏语言自动切换中英文显示。
    /// </summary>
    public static class UILocale
    {
        /// <summary>
        /// Language override: true or false wins over detection in IsChinese, and null lets
        /// detection decide. It is changed only through SetForceChinese.
        /// </summary>
        private static bool? _forceChinese = null;
        /// <summary>
        /// Result of the last DetectChinese call; it is only meaningful while _langCached is true.
        /// </summary>
        private static bool _cachedIsChinese = false;
        /// <summary>
        /// Guards _cachedIsChinese so that reflection-based detection runs at most once, until
        /// SetForceChinese clears this flag.
        /// </summary>
        private static bool _langCached = false;

        /// <summary>
        /// Chinese source text to English, read only by Get and filled in the static constructor
        /// from a local table. Some keys are format strings with placeholders, and their English
        /// values keep the same placeholders, e.g. 创建 {0} becomes Create {0}, and the slider line
        /// with {0}, {1} and {2} keeps all three.
        /// </summary>
        private static readonly Dictionary<string, string> EnglishTranslations = new Dictionary<string, string>();

        /// <summary>
        /// Chinese-to-English pairs for text stored in control configs. It is never read directly
        /// at run time; the static constructor uses it only to build the two lookup maps below.
        /// Entries ending in \n cover labels stored with a line break. Several Chinese keys share
        /// one English value, e.g. Back, Start and Easy, which matters when the reverse map is
        /// built.
        /// </summary>
        private static readonly Dictionary<string, string> ControlTextTranslations = new Dictionary<string, string>
        {
            // ---------- 主界面 ----------
            {"经典模式", "Classic"},
            {"钢魂模式", "Steel"},
            {"随机模式", "Random"},
            {"房间随机", "Room"},
            {"物品随机", "Item"},
            {"陷阱随机", "Trap"},
            {"怪物随机", "Enemy"},
            {"详细设置", "Detail"},
            {"返回模式选择", "Back"},
            {"确认并开始游戏", "Start"},
            {"开始随机", "Start Random"},
            {"生成随机种子", "Gen Seed"},
            {"随机种子:", "Seed:"},
            {"技能随机: 已启用", "Skill: On"},
            {"纹章随机: 已启用", "Crest: On"},
            {"上劈", "Up"},
            {"左劈", "Left"},
            {"右劈", "Right"},
            {"下劈 (默认)", "Down"},
            {"开", "On"},
            {"关", "Off"},
            {"重置种子世界", "Reset Seed"},
            {"技能随机模式", "Skill Mode"},
            {"总随机", "Total"},
            {"分类随机", "Type"},
            {"开局物品数量", "Items"},
            {"技能总数量（0-13）", "Total Skills"},
            {"垂直技能（0-5）", "Vertical"},
            {"水平技能（0-4）", "Horizontal"},
            {"特殊技能（0-4）", "Special"},
            {"攻击技能（0-5）", "Attack"},
            {"游戏模式", "Mode"},
            {"彻底疯狂", "Crazy"},
            {"纹章诅咒", "Crest"},
            {"全随机模式", "FullRand"},
            {"丝之心、疾跑和上冲", "SilkDashUp"},
            {"显示完成度", "Completion"},
            {"应用种子", "Apply Seed"},
            {"显示场景名", "Show Scene"},
            {"显示种子", "Show Seed"},
            {"陷阱难度", "Trap Diff"},
            {"初猎", "Easy"},
            {"专注", "Normal"},
            {"满溢", "Hard"},
            {"陷阱生命化", "Trap Life"},
            {"重置冰冻黑名单", "Reset Frost"},
            {"重置商店记录", "Reset Shop"},
            {"重置捡拾记录", "Reset Pickup"},
            {"随机缩放开关", "Rand Scale"},
            {"缩放最小值", "Min Scale"},
            {"缩放最大值", "Max Scale"},
            {"分裂选择:", "Split:"},
            {"疾风步", "Swift"},
            {"飞针", "Harpoon"},
            {"流浪者披风", "Cloak"},
            {"回血", "Heal"},
            {"劈方向", "Slash"},
            {"爬墙", "WallClimb"},
            {"警告：重置后当前种子世界将重新生成，所有拾取点会重生，技能触发器也会重置。", "Warning: Reset world!"},
            {"总体|垂直、水平、特殊、攻击", "Total|Vert,Hor,Spec,Atk"},
            {"输入种子", "Enter Seed"},
            {"房间种子", "Room Seed"},
            {"当前物品种子:", "Curr Item Seed:"},
            {"货币首次保底:", "First Pity:"},
            {"货币二次保底:", "Second Pity:"},
            {"丝矛保底次数:", "SilkSpear Pity:"},
            {"开局相关设置", "Startup Settings"},
            {"技能分类随机", "Skill Type Random"},
            {"辅助设置", "Aux Settings"},
            {"物品随机设置", "Item Random Settings"},
            {"物品随机池", "Item Pool"},
            {"纹章、技能、遗物类型开关", "Toggle Crests, Skills, Relics"},
            {"起始地点", "Start Location"},
            {"暂未实现", "Not Yet"},
            {"诅咒选项", "Curse Options"},
            {"纹章诅咒等", "Crest Curses etc."},
            {"重复物品", "Repeat Items"},
            {"配置各类物品最大获得次数", "Configure Max Dupes"},
            {"花费随机化", "Cost Random"},
            {"虚拟奖励池: 无限/有限", "Virtual Reward: Infinite/Limited"},
            {"商店随机: 已启用", "Shop Random: Enabled"},
            {"捡拾随机: 已启用", "Pickup Random: Enabled"},
            {"物品随机池类型", "Item Pool Types"},
            {"纹章", "Crests"},
            {"技能", "Skills"},
            {"遗物", "Relics"},
            {"重复物品数量配置", "Repeat Limit Config"},
            {"起始地点（暂未实现）", "Start Location (WIP)"},
            {"全随机模式分裂:上劈、左劈、右劈、冲刺左/右、飞针左/右、漂浮左/右、壁跳左/右、回血", "Full Random splits:Up/Left/Right Slash,Dash L/R,Harpoon L/R,Float L/R,WallJump L/R,Heal"},
            {"陷阱池：暗雷、跳跳乐、尖刺类、天花板障碍等", "Trap Pool: Dark Mines, Platforming, Spikes, Ceiling Hazards..."},
            {"血量调整：所有怪物血量与原始一致", "HP: All enemies have original HP"},
            {"禁用场景列表 (只读):Belltown_04, Bellshrine, Bone_East_Umbrella, Room_Pinstress ...", "Disabled Rooms (Read-only): ..."},
            {"纹章随机", "Crest Random"},
            {"技能类物品", "Skill Items"},
            {"遗物随机", "Relic Random"},
            {"疾风步           飞针         流浪者披风           回血          劈方向               爬墙", "SwiftStep      Harpoon    Wan's Cloak    Heal    SlashDirect   Walljump"},
            {"返回主页面", "Back to Main"},

            // ---------- 通用对话框 ----------
            {"应用", "Apply"},
            {"返回", "Back"},
            {"确认并开始游戏\n", "Start"},
            {"开\n", "On\n"},
            {"关\n", "Off\n"},
            {"房间随机\n", "Room\n"},
            {"物品随机\n", "Item\n"},
            {"陷阱随机\n", "Trap\n"},
            {"怪物随机\n", "Enemy\n"},
            {"随机种子:\n", "Seed:\n"},
            
            // ---------- Seed 组 ----------
            {"房间种子:", "Room Seed:"},
            {"第一次保底次数 (默认30)", "First pity count (default 30)"},
            {"第二次保底次数 (默认1000)", "Second pity count (default 1000)"},
            {"丝矛保底触发次数 (默认10)", "SilkSpear pity trigger (default 10)"},

            // ---------- Room 组 ----------
            {"全房间", "Full"},
            {"区域", "Map"},
            {"普通", "Normal"},
            {"全随机", "Full Random"},
            {"返回设置", "Back to Settings"},
            {"开始游戏", "Start Game"},
            {"输入...", "Enter..."},

            // ---------- 物品与技能 ----------
            {"蓄力斩", "Charge Slash"},
            {"冲刺左", "Dash Left"},
            {"冲刺右", "Dash Right"},
            {"雪绒披风", "Double Jump"},
            {"风铃摇", "Eva Heal"},
            {"幻兽歌", "Fast Travel"},
            {"漂浮左", "Float Left"},
            {"漂浮右", "Float Right"},
            {"飞针左", "Harpoon Left"},
            {"飞针右", "Harpoon Right"},
            {"面具碎片", "Heart Piece"},
            {"丝线恢复上限+1", "Max Silk Regen +1"},
            {"丝之矛", "Needle Throw"},
            {"丝忆弦针", "Needolin"},
            {"深邃挽歌", "Needolin Memory"},
            {"其他物品", "Other Items"},
            {"格挡", "Parry"},
            {"符文之怒", "Silk Bomb"},
            {"苍白之爪", "Silk Boss Needle"},
            {"丝刃标", "Silk Charge"},
            {"丝轴碎片", "Spool Part"},
            {"灵丝升腾", "Super Jump"},
            {"灵丝风暴", "Thread Sphere"},
            {"纹章槽位解锁器", "Crest Slot Unlocker"},
            {"蛛攀术", "Wall Climb"},
            {"壁跳左", "Wall Jump Left"},
            {"壁跳右", "Wall Jump Right"},
            {"丝获得随机", "Silk Random"},

            // ---------- 种子计算 ----------
            {"随机种子计算", "Seed Calculator"},
            {"种子(可手填已验证种子):", "Seed (type verified seed):"},
            {"正在计算可行种子，请稍候…", "Calculating viable seed, please wait..."},
            {"随机化进度", "Randomizer Progress"},
            {"耗时", "Time Elapsed"},
            {"尝试", "Attempts"},
            {"已试候选", "Candidates tried"},
            {"候选", "Candidate"},
            {"活种", "live seed"},
            {"死种", "dead seed"},
            {"可行种子", "Viable Seed"},
            {"种子", "Seed"},
            {"异常", "Exception"},
            {"模拟预筛未过", "failed sim pre-filter"},
            {"丝矛保底触发次数 (默认5)", "SilkSpear pity trigger (default 5)"},
            {"回到存档页面", "Back to Saves"},
            {"披风", "Cape"},
            {"能力随机（神龛/触发点）:", "Ability Random (shrines/triggers):"},
            {"关 = 技能神龛与能力触发点走原生流程（改动后需重开档生效）", "Off = shrines and ability triggers use vanilla flow (restart to apply)"},
            {"任务奖励", "Quest Rewards"},
            {"首领奖励", "Boss Rewards"},

            // ---------- 难度 ----------
            {"难度", "Difficulty"},
            {"难度：简单", "Difficulty: Easy"},
            {"难度分级（实验性）", "Difficulty (Experimental)"},
            {"难度分级（实验性）：影响技巧门容忍度与珍贵物品落点深浅", "Difficulty (experimental): affects technique tolerance and how deep valuable items land"},
            {"简单", "Easy"},
            {"困难", "Hard"},
            {"极限", "Extreme"},
            {"难度递增：技巧容忍度降低，珍贵物品更靠后。", "Higher difficulty = tighter technique tolerance, valuable items pushed further back."},
        };

        /// <summary>反向映射：中文 → 英文（从 ControlTextTranslations 构建）。</summary>
        private static readonly Dictionary<string, string> ChineseToEnglish = new Dictionary<string, string>();

        /// <summary>正向映射：英文 → 中文（从 ControlTextTranslations 构建）。</summary>
        private static readonly Dictionary<string, string> EnglishToChinese = new Dictionary<string, string>();

        /// <summary>静态构造：填充英文翻译表并构建双向映射表。</summary>
        static UILocale()
        {
            // Local table copied into EnglishTranslations below. A collection initializer calls
            // Add for each pair, so a Chinese key can appear here only once. Some keys also occur
            // in ControlTextTranslations with different English: 上劈 is Up Slash here but Up there.
            // Get and TranslateControlConfig can therefore render the same word differently.
            var englishEntries = new Dictionary<string, string>
            {
                // ---------- 调试窗口 ----------
                {"NativeUIMaker 调试窗口", "UI Debug"},
                {"=== 创建新按钮 ===", "=== New Button ==="},
                {"选择按钮样式:", "Style:"},
                {"图标按钮", "Icon"},
                {"纯文字按钮", "Text"},
                {"小型按钮", "Small"},
                {"图标文件路径 (绝对或相对路径，留空则不设置):", "Icon Path:"},
                {"切换文字序列（逗号分隔）:", "Toggle Texts:"},
                {"创建 {0}", "Create {0}"},
                {"新按钮", "NewBtn"},
                {"可编辑描述", "Desc"},
                {"按钮被点击", "Clicked"},
                {"=== 已创建的按钮 ===", "=== Buttons ==="},
                {"编辑按钮: {0}", "Edit Btn: {0}"},
                {"标题:", "Title:"},
                {"描述:", "Desc:"},
                {"位置 (x, y):", "Pos XY:"},
                {"尺寸 (宽, 高):", "Size WH:"},
                {"图标偏移 (x, y):", "Icon Offset:"},
                {"应用图标偏移", "Apply Icon"},
                {"标题文字偏移 (x, y):", "Title Offset:"},
                {"应用标题偏移", "Apply Title"},
                {"描述文字偏移 (x, y):", "Desc Offset:"},
                {"应用描述偏移", "Apply Desc"},
                {"允许拖拽 (按住鼠标左键拖动)", "Draggable"},
                {"设置切换文字序列（逗号分隔）:", "Set Toggle Texts:"},
                {"应用切换序列", "Apply Toggle"},
                {"应用更改", "Apply"},
                {"删除此控件", "Delete"},
                {"=== 创建新标签 ===", "=== New Label ==="},
                {"创建文本标签 (StandardLabel)", "Create Label"},
                {"新标签", "NewLabel"},
                {"=== 已创建的标签 ===", "=== Labels ==="},
                {"编辑标签: {0}", "Edit Label: {0}"},
                {"文本:", "Text:"},
                {"字体大小:", "Font Size:"},
                {"颜色 (R,G,B):", "Color RGB:"},
                {"固定到当前页面", "Pin to Current Page"},
                {"=== 创建新滑块 ===", "=== New Slider ==="},
                {"创建滑块 (NativeSlider)", "Create Slider"},
                {"新滑块", "NewSlider"},
                {"=== 已创建的滑块 ===", "=== Sliders ==="},
                {"滑块 {0}: {1} 当前值={2}", "Slider {0}: {1} val={2}"},
                {"滑块 {0}: {1} 值={2}", "Slider {0}: {1} val={2}"},
                {"未命名", "Unnamed"},
                {"编辑滑块: {0}", "Edit Slider: {0}"},
                {"当前值: {0}", "Val: {0}"},
                {"标签:", "Label:"},
                {"滑块 X 偏移:", "Slider X Off:"},
                {"滑块宽度 (0=原生):", "Slider Width:"},
                {"标签 X 偏移:", "Label X Off:"},
                {"数值 X 偏移:", "Value X Off:"},
                {"最小值: {0}", "Min: {0}"},
                {"最大值: {0}", "Max: {0}"},
                {"整数步进:", "Int Step:"},
                {"整数步进", "Int Step"},
                {"=== 创建新选项行 (无滑块) ===", "=== New Option ==="},
                {"创建选项行 (NativeOption)", "Create Option"},
                {"新选项", "NewOpt"},
                {"这是描述文字", "Desc text"},
                {"=== 已创建的选项行 ===", "=== Options ==="},
                {"选项 {0}: {1} 当前值={2}", "Opt {0}: {1} val={2}"},
                {"选项 {0}: {1} 当前={2}", "Opt {0}: {1} val={2}"},
                {"编辑选项行: {0}", "Edit Opt: {0}"},
                {"选项列表 (用逗号分隔):", "Options:"},
                {"当前选中: {0} (索引 {1})", "Selected: {0} (idx {1})"},
                {"上一个", "Prev"},
                {"下一个", "Next"},
                {"=== 创建新箭头 ===", "=== New Arrow ==="},
                {"创建新箭头", "New Arrow"},
                {"左箭头", "Left"},
                {"右箭头", "Right"},
                {"上箭头", "Up"},
                {"下箭头", "Down"},
                {"=== 已创建的箭头 ===", "=== Arrows ==="},
                {"箭头 {0}: {1} 位置={2}", "Arrow {0}: {1} pos={2}"},
                {"编辑箭头: {0}", "Edit Arrow: {0}"},
                {"方向:", "Dir:"},
                {"左", "L"},
                {"右", "R"},
                {"上", "U"},
                {"下", "D"},
                {"播放动画 (闪烁)", "Flash"},
                {"可点击 (添加按钮)", "Clickable"},
                {"=== 创建新输入框 ===", "=== New Input ==="},
                {"创建输入框", "Create Input"},
                {"=== 已创建的输入框 ===", "=== Inputs ==="},
                {"输入框 {0}: {1}", "Input {0}: {1}"},
                {"编辑输入框", "Edit Input"},
                {"文本内容:", "Text:"},
                {"占位符:", "Placeholder:"},
                {"输入...", "Enter..."},
                {"扫描外部控件", "Scan External"},
                {"保存配置", "Save Config"},
                {"加载配置", "Load Config"},
                {"点击“扫描外部控件”以发现其他模组创建的UI元素。", "Click Scan to find UI from other mods."},
                {"外部按钮", "Ext Btns"},
                {"外部标签", "Ext Labels"},
                {"外部滑块", "Ext Sliders"},
                {"外部选项行", "Ext Options"},
                {"外部箭头", "Ext Arrows"},
                {"外部输入框", "Ext Inputs"},
                {"页面管理", "Page Mgmt"},
                {"可用页面:", "Pages:"},
                {"页面 {0}: {1}", "Page {0}: {1}"},
                {"当前页面: {0} 包含控件: {1}", "Curr: {0} ({1} ctls)"},
                {"保存页面配置", "Save Page"},
                {"加载页面配置", "Load Page"},
                {"刷新", "Refresh"},
                {"页面内控件列表:", "Page Controls:"},
                {"位置", "Pos"},
                {"隐藏窗口", "Hide"},
                {"本地控件", "Local"},
                {"外部控件", "External"},
                {"CN", "CN"},
                {"EN", "EN"},
                {"Auto", "Auto"},
                {"创建目标:", "Target:"},
                {"全局画布 (独立于页面)", "Global Canvas"},
                {"全局画布", "Global"},
                {"当前:", "Curr:"},
                {"未选中任何控件", "No sel"},
                {"控件已被销毁", "Destroyed"},
                {"选项1", "Opt1"},
                {"选项2", "Opt2"},
                {"按钮 {0}: {1}", "Btn {0}: {1}"},
                {"标签 {0}: {1}", "Label {0}: {1}"},
                {"箭头被点击", "Arrow clicked"},
                {"应用", "Apply"},
                {"关闭", "Close"},
                
                // ---------- 物品与技能 ----------
                {"技能类物品", "Skill Items"},
                {"遗物", "Relic"},
                {"其他物品", "Other Items"},
                {"上劈", "Up Slash"},
                {"左劈", "Left Slash"},
                {"右劈", "Right Slash"},
                {"冲刺左", "Dash Left"},
                {"冲刺右", "Dash Right"},
                {"飞针左", "Harpoon Left"},
                {"飞针右", "Harpoon Right"},
                {"漂浮左", "Float Left"},
                {"漂浮右", "Float Right"},
                {"壁跳左", "Wall Jump Left"},
                {"壁跳右", "Wall Jump Right"},
                {"丝之矛", "Needle Throw"},
                {"灵丝风暴", "Thread Sphere"},
                {"丝刃标", "Silk Charge"},
                {"符文之怒", "Silk Bomb"},
                {"苍白之爪", "Silk Boss Needle"},
                {"丝忆弦针", "Needolin"},
                {"格挡", "Parry"},
                {"深邃挽歌", "Needolin Memory"},
                {"幻兽歌", "Fast Travel"},
                {"风铃摇", "Eva Heal"},
                {"雪绒披风", "Double Jump"},
                {"灵丝升腾", "Super Jump"},
                {"蛛攀术", "Wall Climb"},
                {"蓄力斩", "Charge Slash"},
                {"面具碎片", "Heart Piece"},
                {"丝轴碎片", "Spool Part"},
                {"丝线恢复上限+1", "Max Silk Regen +1"},
                {"纹章槽位解锁器", "Crest Slot Unlocker"},
                
                // ---------- 种子计算 ----------
                {"正在计算可行种子，请稍候…", "Calculating viable seed, please wait..."},
                {"正在预筛候选种子（第 ", "Pre-filtering candidate seeds (round "},
                {"预筛中… 候选: ", "Pre-filtering... Candidate: "},
                {"已找到预筛候选: ", "Candidate found: "},
                {"正在用游戏真实分配做最终确认（较慢，请耐心等待）…", "Final confirm with real game allocation (slow, please wait)..."},
                {"活种确认完成，可以开始游戏", "Seed confirmed, ready to start"},
                {"可行种子: ", "Viable seed: "},
                {"已采用手填种子", "Using manually entered seed"},
                {"种子: ", "Seed: "},
                {"计算已取消，返回设置页", "Canceled, back to settings"},
                {"计算已取消，保留当前种子", "Canceled, keeping current seed"},
                {"计算失败，保留当前种子", "Calculation failed, keeping current seed"},
                {"未找到完全活种，已采用最优解种子", "No full live seed, using best seed"},
                {"最优解种子: ", "Best seed: "},
                {"用户手填", "Manually entered"},
                {"开始游戏", "Start Game"},
                {"返回设置", "Back to Settings"},
                {"SeedInput 控件未就绪，跳过随机种子", "SeedInput not ready yet, skipping auto seed"},
                {"尝试", "Attempts"},
                {"已试候选", "Candidates tried"},
                {"候选", "Candidate"},
                {"随机化进度", "Randomizer Progress"},
                {"耗时", "Time Elapsed"},
                {"活种", "live seed"},
                {"死种", "dead seed"},
                {"可行种子", "Viable Seed"},
                {"种子", "Seed"},
                {"异常", "Exception"},
                {"模拟预筛未过", "failed sim pre-filter"},
                {"难度：", "Difficulty: "},
                {"简单", "Easy"},
                {"普通", "Normal"},
                {"困难", "Hard"},
                {"极限", "Extreme"},
                {"初猎", "Easy"},
                {"专注", "Normal"},
                {"满溢", "Hard"},
            };

            // Copies each pair into EnglishTranslations. A key already present is skipped and
            // logged through ModLog.Warning instead of throwing, so the first English value for a
            // key is the one kept.
            foreach (var kvp in englishEntries)
            {
                if (!EnglishTranslations.ContainsKey(kvp.Key))
                    EnglishTranslations.Add(kvp.Key, kvp.Value);
                else
                    ModLog.Warning("[UILocale] Duplicate key ignored: " + kvp.Key);
            }

            // Builds both lookup maps from the one control table. Each direction keeps only the
            // first pair it meets for a given key. A Chinese string therefore always maps to its
            // own English, but an English string shared by several Chinese entries maps back to
            // just one of them. For example, Back turns back into either 返回模式选择 or 返回, so an
            // English-to-Chinese round trip can change the original wording.
            foreach (var kvp in ControlTextTranslations)
            {
                string chinese = kvp.Key;
                string english = kvp.Value;
                if (!ChineseToEnglish.ContainsKey(chinese))
                    ChineseToEnglish.Add(chinese, english);
                // A later Chinese entry whose English value is already taken is left out of the
                // reverse map rather than overwriting the earlier one.
                if (!EnglishToChinese.ContainsKey(english))
                    EnglishToChinese.Add(english, chinese);
            }
        }

        /// <summary>
        /// 强制设置语言环境。传 true=强制中文 false=强制英文 null=自动判断。
        /// 设置后会清除语言缓存。
        /// </summary>
        public static void SetForceChinese(bool? forceChinese)
        {
            // Stores the override; passing null hands IsChinese back to detection. Because the
            // cache is reset as well, DetectChinese runs again on the next read, which picks up a
            // language that was not yet available when detection first ran.
            _forceChinese = forceChinese;
            _langCached = false; // 清除缓存，下次 IsChinese 重新检测
        }

        /// <summary>
        /// True when UI text should stay Chinese. The forced value is checked first, then the
        /// cached detection. The first read with no override triggers DetectChinese. That answer
        /// stays until SetForceChinese resets the cache, including a false found before the game's
        /// settings existed.
        /// </summary>
        public static bool IsChinese
        {
            get
            {
                // An override returns here without reading or filling the cache.
                if (_forceChinese.HasValue)
                    return _forceChinese.Value;
                if (!_langCached)
                {
                    // The cache is filled only here, on the first read after a reset.
                    _cachedIsChinese = DetectChinese();
                    _langCached = true;
                }
                return _cachedIsChinese;
            }
        }

        /// <summary>
        /// Chinese-to-English lookup for text built in code, using EnglishTranslations only and not
        /// the control table. Example: in English mode, Get("刷新") gives Refresh. An unlisted string
        /// is returned as given, so it still displays, in Chinese.
        /// </summary>
        public static string Get(string chineseText)
        {
            // Null and empty are returned before IsChinese is read, so they never trigger language
            // detection.
            if (string.IsNullOrEmpty(chineseText)) return chineseText;
            // Chinese mode needs no table, since the argument is already the Chinese text.
            if (IsChinese) return chineseText;
            // Exact match only. Unlike TranslateFromChinese, nothing here trims trailing line
            // breaks.
            return EnglishTranslations.TryGetValue(chineseText, out var en) ? en : chineseText;
        }

        /// <summary>
        /// Rewrites a control config's visible strings in place into the current language. In
        /// Chinese mode each string is looked up as English and turned into Chinese; otherwise each
        /// is looked up as Chinese and turned into English. A string that is not a key of the map
        /// in use is left as it is.
        /// </summary>
        public static void TranslateControlConfig(UIControlConfig cfg)
        {
            // A null config is ignored instead of throwing.
            if (cfg == null) return;
            // The direction is chosen once per call from IsChinese, so every field of one config
            // is converted the same way.
            if (IsChinese)
            {
                // These empty checks only skip a call; the helpers also return null or empty input
                // unchanged.
                if (!string.IsNullOrEmpty(cfg.title)) cfg.title = TranslateFromEnglish(cfg.title);
                if (!string.IsNullOrEmpty(cfg.description)) cfg.description = TranslateFromEnglish(cfg.description);
                if (!string.IsNullOrEmpty(cfg.labelText)) cfg.labelText = TranslateFromEnglish(cfg.labelText);
                // Elements are replaced inside the same array object, so any other holder of that
                // array sees the translated text too. Null elements come back unchanged from the
                // helper.
                if (cfg.toggleTexts != null)
                    for (int i = 0; i < cfg.toggleTexts.Length; i++) cfg.toggleTexts[i] = TranslateFromEnglish(cfg.toggleTexts[i]);
                if (cfg.options != null)
                    for (int i = 0; i < cfg.options.Length; i++) cfg.options[i] = TranslateFromEnglish(cfg.options[i]);
                // Input text and placeholder are converted too, so input box text that matches a
                // table entry switches language, e.g. Enter... becomes 输入... here.
                if (!string.IsNullOrEmpty(cfg.inputText)) cfg.inputText = TranslateFromEnglish(cfg.inputText);
                if (!string.IsNullOrEmpty(cfg.placeholderText)) cfg.placeholderText = TranslateFromEnglish(cfg.placeholderText);
            }
            else
            {
                // English mode mirrors the Chinese branch field for field, using the opposite
                // lookup.
                if (!string.IsNullOrEmpty(cfg.title)) cfg.title = TranslateFromChinese(cfg.title);
                if (!string.IsNullOrEmpty(cfg.description)) cfg.description = TranslateFromChinese(cfg.description);
                if (!string.IsNullOrEmpty(cfg.labelText)) cfg.labelText = TranslateFromChinese(cfg.labelText);
                if (cfg.toggleTexts != null)
                    for (int i = 0; i < cfg.toggleTexts.Length; i++) cfg.toggleTexts[i] = TranslateFromChinese(cfg.toggleTexts[i]);
                if (cfg.options != null)
                    for (int i = 0; i < cfg.options.Length; i++) cfg.options[i] = TranslateFromChinese(cfg.options[i]);
                // inputText / placeholderText 也要翻译，确保输入框内容正确
                if (!string.IsNullOrEmpty(cfg.inputText)) cfg.inputText = TranslateFromChinese(cfg.inputText);
                if (!string.IsNullOrEmpty(cfg.placeholderText)) cfg.placeholderText = TranslateFromChinese(cfg.placeholderText);
            }
        }

        /// <summary>
        /// 将中文文本翻译为英文。查 ChineseToEnglish，查不到则原样返回。
        /// </summary>
        private static string TranslateFromChinese(string chinese)
        {
            // Two attempts: the exact key first, then the key with its trailing line feeds
            // removed.
            if (string.IsNullOrEmpty(chinese)) return chinese;
            if (ChineseToEnglish.TryGetValue(chinese, out var en)) return en;
            // 带末尾换行的变体
            string trimmed = chinese.TrimEnd('\n');
            // The trimmed != chinese test skips a second lookup that would only repeat the first.
            // Worked case: 经典模式\n has no entry of its own, so it is trimmed to 经典模式, found as
            // Classic, and one \n is added back to give Classic\n. TrimEnd removes every trailing
            // \n but only one is restored, so 经典模式\n\n also becomes Classic\n. Text ending in \r\n
            // keeps its \r after trimming and does not match here.
            if (trimmed != chinese && ChineseToEnglish.TryGetValue(trimmed, out en))
                return en + (chinese.EndsWith("\n") ? "\n" : "");
            // Unknown text comes back unchanged, so mixed or typed-in strings pass through.
            return chinese;
        }

        /// <summary>
        /// 将英文文本翻译为中文。查 EnglishToChinese，查不到则原样返回。
        /// </summary>
        private static string TranslateFromEnglish(string english)
        {
            // Mirror of TranslateFromChinese over EnglishToChinese, with the same handling of
            // trailing line breaks.
            if (string.IsNullOrEmpty(english)) return english;
            if (EnglishToChinese.TryGetValue(english, out var zh)) return zh;
            // 带末尾换行的变体
            string trimmed = english.TrimEnd('\n');
            // Example: On\n has its own entry and maps straight to 开\n at the first lookup.
            // Classic\n has none, so it is trimmed, found as 经典模式, and returned with one \n added
            // back.
            if (trimmed != english && EnglishToChinese.TryGetValue(trimmed, out zh))
                return zh + (english.EndsWith("\n") ? "\n" : "");
            return english;
        }

        /// <summary>
        /// 从游戏语言配置检测是否为中文。由 IsChinese 缓存调用。
        /// </summary>
        private static bool DetectChinese()
        {
            // 1. 从 FontManager 静态字段检测
            try
            {
                // First source: a private static field of the game's FontManager type, read by
                // reflection. Type.GetType with an assembly-qualified name returns null when the
                // type is not found, which skips to the fallback.
                var fontManagerType = Type.GetType("FontManager, Assembly-CSharp");
                if (fontManagerType != null)
                {
                    // Static and NonPublic are both needed to find a private static field; if the
                    // field is not found, GetField returns null and this source is skipped.
                    var currentLanguageField = fontManagerType.GetField("_currentLanguage",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    if (currentLanguageField != null)
                    {
                        // GetValue takes null as its target because the field is static.
                        var lang = currentLanguageField.GetValue(null);
                        if (lang != null)
                        {
                            // The value is compared by its upper-cased ToString text, so ZH or
                            // ZH_TW in any casing counts as Chinese. Any other language falls
                            // through to the next source instead of returning false.
                            string langStr = lang.ToString().ToUpper();
                            if (langStr == "ZH" || langStr == "ZH_TW") return true;
                        }
                    }
                }
            }
            catch { }

            // 2. fallback：从 GameSettings.language
            try
            {
                // Second source, reached when the first gave no Chinese answer or threw, since the
                // empty catch swallows reflection errors. If GameManager.instance is null,
                // settings is null and this source is skipped.
                var settings = GameManager.instance?.gameSettings;
                if (settings != null)
                {
                    // A public instance field named language, read by reflection and compared the
                    // same way as the first source.
                    var langField = settings.GetType().GetField("language",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (langField != null)
                    {
                        var lang = langField.GetValue(settings);
                        if (lang != null)
                        {
                            string langStr = lang.ToString().ToUpper();
                            if (langStr == "ZH" || langStr == "ZH_TW") return true;
                        }
                    }
                }
            }
            catch { }

            // Neither source reported Chinese, so English is the default, and IsChinese caches
            // this false until the cache is reset.
            return false;
        }
    }
}
