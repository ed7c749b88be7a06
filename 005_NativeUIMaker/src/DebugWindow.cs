/*
 * Runs an in-game IMGUI debug window that creates, selects, edits, reparents and saves the
 * plugin's Native* UI controls: buttons, labels, sliders, option rows, arrows and input boxes.
 * OnGUI draws a draggable window with three tabs. The first lists controls created here, the
 * second lists controls found by scanning each type's AllInstances that were not created here, and
 * the third manages pages. Every selection goes through UpdateEditFieldsFromControl, which copies
 * the control's state into edit values and text buffers; the per-type editors parse those buffers
 * each frame and push them back only when a button is pressed. Layouts are written as JSON with
 * Json.NET under the plugin directory, either for the whole scene (matched back by object name
 * among scanned controls) or for one page (matched by name inside that page's hierarchy). Update
 * adds an F9 visibility toggle and a LeftControl shortcut that flips dragging on the selected
 * control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using BepInEx;
using BepInEx.Configuration;
namespace NativeUIMaker
{
    /// <summary>
    /// A single instance is made by Create and kept across scene loads. All window state lives in
    /// instance fields. The static drag properties let other code read which GameObject the window
    /// currently has selected.
    /// </summary>
    public class DebugWindow : MonoBehaviour
    {
        /// <summary>
        /// Set only by Create. A non-null value makes later Create calls do nothing, so at most one
        /// window exists.
        /// </summary>
        private static DebugWindow _instance;
        /// <summary>
        /// Screen-space x, y, width, height. GUI.Window returns the moved rect each frame and OnGUI
        /// stores it back, which is how a drag of the window persists.
        /// </summary>
        private Rect _windowRect = new Rect(50f, 50f, 800f, 1500f);
        private bool _showWindow = true;
        private Vector2 _scrollPos;
        /// <summary>
        /// 0 shows the local tab, 1 the external tab, and any other value the page tab.
        /// </summary>
        private int _selectedTab = 0;

        /// <summary>
        /// Holds one control of any of the six Native* types, or null. Every editor, the pin action
        /// and the Ctrl shortcut dispatch on its runtime type with pattern matching.
        /// </summary>
        private object _selectedControl = null;
        /// <summary>
        /// GameObjects that carry a NativeArrow, rebuilt on every scan. Buttons living on one of
        /// these objects are kept out of the external button list so an arrow is not listed twice.
        /// </summary>
        private HashSet<GameObject> _arrowGameObjectSet = new HashSet<GameObject>();

        /// <summary>
        /// Hash-set copies of the _all* lists, rebuilt by BuildLocalControlSets. A scan uses them
        /// to exclude controls created from this window with a constant-time lookup.
        /// </summary>
        private HashSet<NativeButton> _localButtonSet = new HashSet<NativeButton>();
        private HashSet<NativeLabel> _localLabelSet = new HashSet<NativeLabel>();
        private HashSet<NativeSlider> _localSliderSet = new HashSet<NativeSlider>();
        private HashSet<NativeOption> _localOptionSet = new HashSet<NativeOption>();
        private HashSet<NativeArrow> _localArrowSet = new HashSet<NativeArrow>();
        private HashSet<NativeInput> _localInputSet = new HashSet<NativeInput>();

        /// <summary>
        /// Edit values for the selected control, filled by UpdateEditFieldsFromControl. They reach
        /// the control only when an apply button is pressed, except the draggable toggles, which
        /// act at once.
        /// </summary>
        private string _editTitle = "";
        private string _editDesc = "";
        private Vector2 _editPos = Vector2.zero;
        private Vector2 _editSize = Vector2.zero;
        private string _editLabelText = "";
        private int _editFontSize = 30;
        private Color _editColor = Color.white;
        private string _editSliderLabel = "";
        private float _editSliderMin, _editSliderMax, _editSliderValue;
        private bool _editSliderWhole;
        private float _editSliderXOffset = 0, _editSliderWidth = 0, _editLabelXOffset = 0, _editValueXOffset = 0;
        private string _editOptionLabel = "";
        private string _editOptionDesc = "";
        /// <summary>
        /// Null before any option row is selected. The option editor treats null and an empty array
        /// the same way: no index controls and no option update on apply.
        /// </summary>
        private string[] _editOptionOptions;
        private int _editOptionIndex = 0;
        private int _editArrowDirection = 0;
        private bool _editArrowPlayAnim = true;
        private bool _editArrowClickable = true;
        private bool _editArrowDraggable = true;
        private string _editInputText = "";
        private string _editInputPlaceholder = "";
        private string _editToggleTextsInput = "";
        private Vector2 _editIconOffset = Vector2.zero;
        private Vector2 _editTitleOffset = Vector2.zero;
        private Vector2 _editDescOffset = Vector2.zero;

        /// <summary>
        /// Raw text behind each numeric field. IMGUI text fields need a string that survives
        /// between frames, and keeping it apart from the parsed number lets partial input such as
        /// "-" or "1." stay on screen while it is typed.
        /// </summary>
        private string _strPosX = "0", _strPosY = "0", _strSizeW = "0", _strSizeH = "0";
        private string _strIconOffX = "0", _strIconOffY = "0", _strTitleOffX = "0", _strTitleOffY = "0", _strDescOffX = "0", _strDescOffY = "0";
        private string _strFontSize = "30";
        /// <summary>
        /// "R,G,B" with two decimals per channel, the same format UpdateEditFieldsFromControl
        /// writes.
        /// </summary>
        private string _strColor = "1.00,1.00,1.00";
        /// <summary>
        /// The colour text that was parsed last. The label editor re-parses only when the field
        /// differs from this, and a fresh selection sets both to the same text so nothing is
        /// re-parsed.
        /// </summary>
        private string _lastParsedColor = "";
        private string _strSliderMin = "0", _strSliderMax = "100", _strSliderValue = "0";
        private string _strSliderXOff = "0", _strSliderWidth = "0", _strLabelXOff = "0", _strValueXOff = "0";

        /// <summary>
        /// Controls created from this window, in creation order. Entries can turn into destroyed
        /// Unity objects; the list drawers skip those, and RemoveFromList drops an entry when it is
        /// deleted here.
        /// </summary>
        private List<NativeButton> _allButtons = new List<NativeButton>();
        private List<NativeLabel> _allLabels = new List<NativeLabel>();
        private List<NativeSlider> _allSliders = new List<NativeSlider>();
        private List<NativeOption> _allOptions = new List<NativeOption>();
        private List<NativeArrow> _allArrows = new List<NativeArrow>();
        private List<NativeInput> _allInputs = new List<NativeInput>();
        /// <summary>
        /// Cast to and from int for the toolbar and for indexing _styleNames. The enum values must
        /// therefore run 0, 1, 2 in the same order as the toolbar captions.
        /// </summary>
        private ButtonStyle _selectedCreateStyle = ButtonStyle.IconButton;
        private string[] _styleNames = new string[] { "图标按钮", "纯文字按钮", "小型按钮" };
        /// <summary>
        /// Initial comma-separated texts for new buttons; the parsing rules are in
        /// DrawCreateButtonSection.
        /// </summary>
        private string _toggleTextsInput = "选项1,选项2,选项3";
        private string _iconPathInput = "";

        /// <summary>
        /// Null means new controls go under UIParent's default parent instead of a page.
        /// </summary>
        private NativePage _selectedCreateTargetPage = null;
        /// <summary>
        /// Entry 0 is the global-canvas choice. Entry i + 1 names the i-th non-null page, in
        /// AllInstances order, at the time of the last rebuild.
        /// </summary>
        private string[] _pageNamesForDropdown = new string[0];
        /// <summary>
        /// Page count at the last rebuild. The initial -1 never equals a real count, so the first
        /// call always builds the names.
        /// </summary>
        private int _pageDropdownVersion = -1;
        private int _selectedPageDropdownIndex = 0;

        /// <summary>
        /// Controls that exist in some type's AllInstances but were not created here.
        /// ScanExternalControls fills them; CleanAllExternalLists and CleanInvalidControls drop
        /// destroyed entries.
        /// </summary>
        private List<NativeButton> _externalButtons = new List<NativeButton>();
        private List<NativeLabel> _externalLabels = new List<NativeLabel>();
        private List<NativeSlider> _externalSliders = new List<NativeSlider>();
        private List<NativeOption> _externalOptions = new List<NativeOption>();
        private List<NativeArrow> _externalArrows = new List<NativeArrow>();
        private List<NativeInput> _externalInputs = new List<NativeInput>();

        /// <summary>
        /// Until the first scan, the external tab shows only its hint text and the scan, save and
        /// load buttons.
        /// </summary>
        private bool _externalScanned = false;

        /// <summary>
        /// Page chosen in the page tab. _pageControlsCache holds snapshots of that page's controls
        /// and is rebuilt on selection, refresh, page save and pin.
        /// </summary>
        private NativePage _selectedPage = null;
        private List<UIControlConfig> _pageControlsCache = new List<UIControlConfig>();

        /// <summary>
        /// Locale cache state. OnGUI refills the _loc* strings when the cache is flagged invalid or
        /// when UILocale.IsChinese no longer matches the value recorded at the last fill.
        /// </summary>
        private bool _cachedIsChinese = true;
        private bool _localeCacheValid = false;
        private string _locApplyChanges, _locDeleteControl, _locDestroyed, _locNoSelection, _locDraggable, _locHideWindow;
        private string _locLocal, _locExternal, _locPageMgmt;
        private string _locTitle, _locDesc, _locPosXY, _locSizeWH, _locApplyIcon, _locApplyTitle, _locApplyDesc;
        private string _locText, _locFontSize, _locColorRGB;
        private string _locLabel, _locSliderXOff, _locSliderWidth, _locLabelXOff, _locValueXOff, _locMin, _locMax, _locIntStep;
        private string _locOptions, _locSelected, _locPrev, _locNext;
        private string _locDir, _locLeft, _locRight, _locUp, _locDown, _locFlash, _locClickable;
        private string _locPlaceholder,_locEnter;
        private string _locScanExternal, _locSaveConfig, _locLoadConfig, _locClickScanHint;
        private string _locExtBtns, _locExtLabels, _locExtSliders, _locExtOptions, _locExtArrows, _locExtInputs;
        private string _locPages, _locSavePage, _locLoadPage, _locRefresh, _locPageControls;
        private string _locPos, _locTarget, _locGlobalCanvas, _locGlobal, _locCurr;
        private string _locCreateBtn, _locCreateLabel, _locCreateSlider, _locCreateOption, _locCreateArrow, _locCreateInput;
        private string _locStyle, _locIcon, _locTextBtn, _locSmall, _locIconPath, _locToggleTexts, _locSetToggleTexts, _locApplyToggle;
        private string _locNewBtn, _locNewLabel, _locNewSlider, _locNewOpt, _locDescText, _locDescTextLabel, _locArrowClicked, _locClicked;
        private string _locEditButton, _locEditLabel, _locEditSlider, _locEditOption, _locEditArrow, _locEditInput;
        private string _locIconOffset, _locTitleOffset, _locDescOffset;
        private string _locCurrentValue, _locTextContent;
        private string _locWindowTitle, _locAuto;
        private string _locPinToPage;

        /// <summary>
        /// The throttled clean in CleanAllExternalLists does its work on one call out of this many.
        /// </summary>
        private const int EXTERNAL_CLEAN_INTERVAL = 30;
        private int _externalCleanFrameCounter = 0;
        /// <summary>
        /// Renames duplicates in the external lists only; the local lists are left as they are.
        /// SaveConfigToFile runs this before writing, because loading matches entries to objects by
        /// name.
        /// </summary>
        private void EnsureUniqueNames()
        {

            EnsureUniqueNamesInList(_externalButtons);
            EnsureUniqueNamesInList(_externalLabels);
            EnsureUniqueNamesInList(_externalSliders);
            EnsureUniqueNamesInList(_externalOptions);
            EnsureUniqueNamesInList(_externalArrows);
            EnsureUniqueNamesInList(_externalInputs);
        }

        /// <summary>
        /// Two passes over the items' GameObjects. The first counts each name. The second keeps the
        /// first holder of a repeated name and suffixes the rest with their occurrence number.
        /// Items that are none of the six control types are ignored.
        /// </summary>
        private void EnsureUniqueNamesInList<T>(List<T> list) where T : class
        {
            if (list == null) return;

            // Counts are taken from the names as they stand before any renaming in this call.
            var nameCount = new Dictionary<string, int>();

            var goList = new List<GameObject>();
            foreach (var item in list)
            {
                GameObject go = null;
                if (item is NativeButton btn) go = btn.gameObject;
                else if (item is NativeLabel lbl) go = lbl.gameObject;
                else if (item is NativeSlider sld) go = sld.gameObject;
                else if (item is NativeOption opt) go = opt.gameObject;
                else if (item is NativeArrow arr) go = arr.gameObject;
                else if (item is NativeInput inp) go = inp.gameObject;

                if (go != null) goList.Add(go);
            }

            foreach (var go in goList)
            {
                string baseName = go.name;
                if (nameCount.ContainsKey(baseName))
                    nameCount[baseName]++;
                else
                    nameCount[baseName] = 1;
            }

            // Running occurrence number per repeated name. Example: three objects named "Arrow"
            // stay "Arrow", then become "Arrow_2" and "Arrow_3", in list order.
            var currentIndex = new Dictionary<string, int>();
            foreach (var go in goList)
            {
                string baseName = go.name;
                // A name held by only one object is left untouched.
                if (nameCount[baseName] <= 1) continue;
                if (!currentIndex.ContainsKey(baseName))
                    currentIndex[baseName] = 1;
                else
                    currentIndex[baseName]++;
                // Occurrence 1 keeps its name, so only the second and later holders get a suffix.
                if (currentIndex[baseName] > 1)
                {
                    string newName = $"{baseName}_{currentIndex[baseName]}";
                    go.name = newName;
                    UnityEngine.Debug.Log($"[DebugWindow] 为避免重名，已将控件 {baseName} 重命名为 {newName}");
                }
            }
        }
        /// <summary>
        /// Fetches the translations used by the window title and the editor panels and records the
        /// current language. The creation sections, list drawers and page tab call UILocale.Get
        /// directly each frame instead of reading these fields.
        /// </summary>
        private void RefreshLocaleCache()
        {
            _locApplyChanges = UILocale.Get("应用更改");
            _locDeleteControl = UILocale.Get("删除此控件");
            _locDestroyed = UILocale.Get("控件已被销毁");
            _locNoSelection = UILocale.Get("未选中任何控件");
            _locDraggable = UILocale.Get("允许拖拽 (按住鼠标左键拖动)");
            _locHideWindow = UILocale.Get("隐藏窗口");
            _locLocal = UILocale.Get("本地控件");
            _locExternal = UILocale.Get("外部控件");
            _locPageMgmt = UILocale.Get("页面管理");
            _locTitle = UILocale.Get("标题:");
            _locDesc = UILocale.Get("描述:");
            _locPosXY = UILocale.Get("位置 (x, y):");
            _locSizeWH = UILocale.Get("尺寸 (宽, 高):");
            _locApplyIcon = UILocale.Get("应用图标偏移");
            _locApplyTitle = UILocale.Get("应用标题偏移");
            _locApplyDesc = UILocale.Get("应用描述偏移");
            _locText = UILocale.Get("文本:");
            _locFontSize = UILocale.Get("字体大小:");
            _locColorRGB = UILocale.Get("颜色 (R,G,B):");
            _locLabel = UILocale.Get("标签:");
            _locSliderXOff = UILocale.Get("滑块 X 偏移:");
            _locSliderWidth = UILocale.Get("滑块宽度 (0=原生):");
            _locLabelXOff = UILocale.Get("标签 X 偏移:");
            _locValueXOff = UILocale.Get("数值 X 偏移:");
            _locMin = UILocale.Get("最小值: {0}");
            _locMax = UILocale.Get("最大值: {0}");
            _locIntStep = UILocale.Get("整数步进");
            _locOptions = UILocale.Get("选项列表 (用逗号分隔):");
            _locSelected = UILocale.Get("当前选中: {0} (索引 {1})");
            _locPrev = UILocale.Get("上一个");
            _locNext = UILocale.Get("下一个");
            _locDir = UILocale.Get("方向:");
            _locLeft = UILocale.Get("左");
            _locRight = UILocale.Get("右");
            _locUp = UILocale.Get("上");
            _locDown = UILocale.Get("下");
            _locFlash = UILocale.Get("播放动画 (闪烁)");
            _locClickable = UILocale.Get("可点击 (添加按钮)");
            _locPlaceholder = UILocale.Get("占位符:");
            _locEnter = UILocale.Get("输入...");
            _locScanExternal = UILocale.Get("扫描外部控件");
            _locSaveConfig = UILocale.Get("保存配置");
            _locLoadConfig = UILocale.Get("加载配置");
            _locClickScanHint = UILocale.Get("点击“扫描外部控件”以发现其他模组创建的UI元素。");
            _locExtBtns = UILocale.Get("外部按钮");
            _locExtLabels = UILocale.Get("外部标签");
            _locExtSliders = UILocale.Get("外部滑块");
            _locExtOptions = UILocale.Get("外部选项行");
            _locExtArrows = UILocale.Get("外部箭头");
            _locExtInputs = UILocale.Get("外部输入框");
            _locPages = UILocale.Get("可用页面:");
            _locSavePage = UILocale.Get("保存页面配置");
            _locLoadPage = UILocale.Get("加载页面配置");
            _locRefresh = UILocale.Get("刷新");
            _locPageControls = UILocale.Get("页面内控件列表:");
            _locPos = UILocale.Get("位置");
            _locTarget = UILocale.Get("创建目标:");
            _locGlobalCanvas = UILocale.Get("全局画布 (独立于页面)");
            _locGlobal = UILocale.Get("全局画布");
            _locCurr = UILocale.Get("当前:");
            _locCreateBtn = UILocale.Get("=== 创建新按钮 ===");
            _locStyle = UILocale.Get("选择按钮样式:");
            _locIcon = UILocale.Get("图标按钮");
            _locTextBtn = UILocale.Get("纯文字按钮");
            _locSmall = UILocale.Get("小型按钮");
            _locIconPath = UILocale.Get("图标文件路径 (绝对或相对路径，留空则不设置):");
            _locToggleTexts = UILocale.Get("切换文字序列（逗号分隔）:");
            _locSetToggleTexts = UILocale.Get("设置切换文字序列（逗号分隔）:");
            _locApplyToggle = UILocale.Get("应用切换序列");
            _locNewBtn = UILocale.Get("新按钮");
            _locNewLabel = UILocale.Get("新标签");
            _locNewSlider = UILocale.Get("新滑块");
            _locNewOpt = UILocale.Get("新选项");
            _locDescText = UILocale.Get("这是描述文字");
            _locDescTextLabel = UILocale.Get("可编辑描述");
            _locArrowClicked = UILocale.Get("箭头被点击");
            _locClicked = UILocale.Get("按钮被点击");
            _locEditButton = UILocale.Get("编辑按钮: {0}");
            _locEditLabel = UILocale.Get("编辑标签: {0}");
            _locEditSlider = UILocale.Get("编辑滑块: {0}");
            _locEditOption = UILocale.Get("编辑选项行: {0}");
            _locEditArrow = UILocale.Get("编辑箭头: {0}");
            _locEditInput = UILocale.Get("编辑输入框");
            _locIconOffset = UILocale.Get("图标偏移 (x, y):");
            _locTitleOffset = UILocale.Get("标题文字偏移 (x, y):");
            _locDescOffset = UILocale.Get("描述文字偏移 (x, y):");
            _locCurrentValue = UILocale.Get("当前值: {0}");
            _locTextContent = UILocale.Get("文本内容:");
            _locWindowTitle = UILocale.Get("NativeUIMaker 调试窗口");
            _locAuto = UILocale.Get("Auto");
            _locPinToPage = UILocale.Get("固定到当前页面");
            _locCreateLabel = UILocale.Get("创建文本标签 (StandardLabel)");
            _locCreateSlider = UILocale.Get("创建滑块 (NativeSlider)");
            _locCreateOption = UILocale.Get("创建选项行 (NativeOption)");
            _locCreateArrow = UILocale.Get("创建新箭头");
            _locCreateInput = UILocale.Get("创建输入框");
            // Records which language these strings were fetched for. OnGUI compares this value
            // with UILocale.IsChinese to notice a language change made elsewhere.
            _cachedIsChinese = UILocale.IsChinese;
            _localeCacheValid = true;
        }

        /// <summary>
        /// Throttled prune of destroyed external controls, called on every draw of the external
        /// tab. The counter is post-incremented: the call that sees 0 does the work, the next 29
        /// calls return at once, and the 30th call works again.
        /// </summary>
        private void CleanAllExternalLists()
        {
            if (_externalCleanFrameCounter++ % EXTERNAL_CLEAN_INTERVAL != 0) return;

            // The == null test uses Unity's overloaded equality, so a component whose object was
            // destroyed also counts as null and is removed.
            _externalButtons.RemoveAll(b => b == null || b.gameObject == null);
            _externalLabels.RemoveAll(l => l == null || l.gameObject == null);
            _externalSliders.RemoveAll(s => s == null || s.gameObject == null);
            _externalOptions.RemoveAll(o => o == null || o.gameObject == null);
            _externalArrows.RemoveAll(a => a == null || a.gameObject == null);
            _externalInputs.RemoveAll(i => i == null || i.gameObject == null);
        }
        /// <summary>
        /// Base folder for both config files, taken from NativeUIMakerMod.PluginDirectory.
        /// </summary>
        private string PluginDirectory
        {
            get { return NativeUIMakerMod.PluginDirectory; }
        }
        /// <summary>
        /// Set to the selected control's GameObject whenever a selection is synced. Cleared when
        /// the selection is deleted, found destroyed, or emptied, so outside readers never see a
        /// stale object through this property.
        /// </summary>
        public static GameObject CurrentlySelectedForDrag { get; private set; }
        /// <summary>
        /// Read-only views of the temporary drag state. In this class the state is only cleared, by
        /// UpdateEditFieldsFromControl when a new control is selected.
        /// </summary>
        public static bool TempDragEnabled => _tempDragEnabled;
        public static GameObject TempDragTarget => _tempDragTarget;
        private static bool _tempDragEnabled = false;
        private static GameObject _tempDragTarget = null;
        /// <summary>
        /// Idempotent. The host GameObject is marked DontDestroyOnLoad so the window and its lists
        /// survive scene changes.
        /// </summary>
        public static void Create()
        {
            if (_instance != null)
                return;
            GameObject go = new GameObject("DebugWindow");
            _instance = go.AddComponent<DebugWindow>();
            UnityEngine.Object.DontDestroyOnLoad(go);
        }

        public static DebugWindow Instance => _instance;

        /// <summary>
        /// Maps the selection to its GameObject by runtime type. Returns null when nothing is
        /// selected or the object is none of the six control types.
        /// </summary>
        public GameObject GetSelectedGameObject()
        {
            if (_selectedControl == null) return null;
            if (_selectedControl is NativeButton btn) return btn.gameObject;
            if (_selectedControl is NativeLabel lbl) return lbl.gameObject;
            if (_selectedControl is NativeSlider sld) return sld.gameObject;
            if (_selectedControl is NativeOption opt) return opt.gameObject;
            if (_selectedControl is NativeArrow arr) return arr.gameObject;
            if (_selectedControl is NativeInput inp) return inp.gameObject;
            return null;
        }

        /// <summary>
        /// Lets code outside the window re-read the selected control into the edit fields after it
        /// has changed the control, so the editor does not show old values.
        /// </summary>
        public void RefreshEditFieldsForSelected()
        {
            if (_selectedControl == null) return;
            UpdateEditFieldsFromControl();
        }
        /// <summary>
        /// Unity may call OnGUI several times per frame, once per IMGUI event. The locale check is
        /// a field compare, so the strings are only fetched again after a language change.
        /// </summary>
        private void OnGUI()
        {
            if (!_showWindow) return;

            if (!_localeCacheValid || _cachedIsChinese != UILocale.IsChinese)
                RefreshLocaleCache();

            // GUI.Window tells windows apart by the id 123456; the returned rect carries the
            // user's drag.
            _windowRect = GUI.Window(123456, _windowRect, DrawWindow, _locWindowTitle);
        }

        /// <summary>
        /// Layout order: language buttons, tab bar, scrolling tab content, the editor for the
        /// selected control, and the hide button. The editor sits outside the scroll view, so it
        /// stays visible whichever tab is open.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            // Each language button forces or clears the locale in UILocale and marks the cache
            // invalid, so the next OnGUI fetches every cached string again; null clears the forced
            // choice.
            if (GUILayout.Button("CN", GUILayout.Width(50)))
            {
                UILocale.SetForceChinese(true);
                _localeCacheValid = false;
            }
            if (GUILayout.Button("EN", GUILayout.Width(50)))
            {
                UILocale.SetForceChinese(false);
                _localeCacheValid = false;
            }
            if (GUILayout.Button(_locAuto, GUILayout.Width(50)))
            {
                UILocale.SetForceChinese(null);
                _localeCacheValid = false;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(10);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_locLocal, GUILayout.Height(30))) _selectedTab = 0;
            if (GUILayout.Button(_locExternal, GUILayout.Height(30))) _selectedTab = 1;
            if (GUILayout.Button(_locPageMgmt, GUILayout.Height(30))) _selectedTab = 2;
            GUILayout.EndHorizontal();

            // ExpandHeight lets the tab content take the space left over, with the editor pinned
            // below it.
            _scrollPos = GUILayout.BeginScrollView(_scrollPos, GUILayout.ExpandHeight(true));

            if (_selectedTab == 0)
                DrawLocalControlsTab();
            else if (_selectedTab == 1)
                DrawExternalControlsTab();
            else
                DrawPageManagementTab();

            GUILayout.EndScrollView();

            // Drawn for every tab. It shows a no-selection message when nothing is picked.
            DrawUnifiedEditor();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_locHideWindow))
                _showWindow = false;
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            // Called last, so the buttons and fields above receive their clicks before the rest of
            // the window acts as a drag handle.
            GUI.DragWindow();
        }

        /// <summary>
        /// The target selector comes first because every creation section passes GetCurrentParent,
        /// which reads the page chosen there.
        /// </summary>
        private void DrawLocalControlsTab()
        {
            DrawCreateTargetSelector();

            GUILayout.Space(10);
            DrawCreateButtonSection();
            DrawLocalButtonsList();

            GUILayout.Space(10);
            DrawCreateLabelSection();
            DrawLocalLabelsList();

            GUILayout.Space(10);
            DrawCreateSliderSection();
            DrawLocalSlidersList();

            GUILayout.Space(10);
            DrawCreateOptionSection();
            DrawLocalOptionsList();

            GUILayout.Space(10);
            DrawCreateArrowSection();
            DrawLocalArrowsList();

            GUILayout.Space(10);
            DrawCreateInputSection();
            DrawLocalInputsList();
        }

        /// <summary>
        /// Rebuilds the page names only when needed: when the page count has changed, or when a
        /// destroyed page is still in AllInstances. Example: with pages A, B, C and B destroyed but
        /// still listed, the count stays 3, the null scan triggers, and the names become global, A,
        /// C. The selection is then kept if its page survives, otherwise it falls back to global.
        /// </summary>
        private void RefreshPageDropdownList()
        {
            int currentCount = NativePage.AllInstances.Count;
            bool needRefresh = _pageDropdownVersion != currentCount;

            // The null scan is skipped when only the global entry exists. In that case the count
            // comparison alone decides.
            if (!needRefresh && _pageNamesForDropdown.Length > 1)
            {
                for (int i = 0; i < NativePage.AllInstances.Count; i++)
                {
                    if (NativePage.AllInstances[i] == null)
                    {
                        needRefresh = true;
                        break;
                    }
                }
            }

            if (!needRefresh) return;

            // Recording the count before building means a later frame with the same count and no
            // destroyed pages skips the rebuild.
            _pageDropdownVersion = currentCount;

            // Destroyed pages are filtered here, so the dropdown positions line up with this
            // filtered list.
            var validPages = NativePage.AllInstances.Where(p => p != null).ToList();
            string[] newNames = new string[validPages.Count + 1];
            newNames[0] = UILocale.Get("全局画布 (独立于页面)");
            for (int i = 0; i < validPages.Count; i++)
            {
                newNames[i + 1] = validPages[i].gameObject.name;
            }
            _pageNamesForDropdown = newNames;

            // Re-finds the chosen page in the fresh list. Its position plus one becomes the
            // dropdown index, because entry 0 is the global choice.
            if (_selectedCreateTargetPage != null)
            {
                int idx = validPages.IndexOf(_selectedCreateTargetPage);
                if (idx >= 0)
                    _selectedPageDropdownIndex = idx + 1;
                else
                {
                    _selectedCreateTargetPage = null;
                    _selectedPageDropdownIndex = 0;
                }
            }
            else
            {
                _selectedPageDropdownIndex = 0;
            }
        }
        /// <summary>
        /// A one-column selection grid of the names from RefreshPageDropdownList. When the chosen
        /// row changes, row 0 clears the target page. Any other row maps to AllInstances at row -
        /// 1, and a row past the end of that list also clears the target.
        /// </summary>
        private void DrawCreateTargetSelector()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(UILocale.Get("创建目标:"), GUILayout.Width(60));

            RefreshPageDropdownList();

            // xCount 1 stacks the page names vertically in a 200-pixel column.
            int selectedIndex = GUILayout.SelectionGrid(_selectedPageDropdownIndex, _pageNamesForDropdown, 1, GUILayout.Width(200));
            if (selectedIndex != _selectedPageDropdownIndex)
            {
                _selectedPageDropdownIndex = selectedIndex;

                if (selectedIndex == 0)
                {
                    _selectedCreateTargetPage = null;
                }
                else
                {
                    var validPages = NativePage.AllInstances.ToList();
                    if (selectedIndex - 1 < validPages.Count)
                        _selectedCreateTargetPage = validPages[selectedIndex - 1];
                    else
                        _selectedCreateTargetPage = null;
                }
            }

            // Shows which parent the next created control will receive.
            if (_selectedCreateTargetPage != null)
                GUILayout.Label(UILocale.Get("当前:") + " " + _selectedCreateTargetPage.gameObject.name);
            else
                GUILayout.Label(UILocale.Get("当前:") + " " + UILocale.Get("全局画布"));
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Shared parent for every creation and for pinning. It is the chosen page's RectTransform
        /// while that page and its RectTransform are alive, otherwise UIParent's default parent.
        /// </summary>
        private RectTransform GetCurrentParent()
        {
            if (_selectedCreateTargetPage != null && _selectedCreateTargetPage.rectTransform != null)
                return _selectedCreateTargetPage.rectTransform;
            return UIParent.GetDefaultParent();
        }

        /// <summary>
        /// The icon-path field appears only for the icon style. On create, the button gets position
        /// zero, size 400 x 100 and placeholder title and description. It then gets an optional
        /// icon and its toggle texts, and becomes the selection.
        /// </summary>
        private void DrawCreateButtonSection()
        {
            GUILayout.Label(UILocale.Get("=== 创建新按钮 ==="));

            GUILayout.Label(UILocale.Get("选择按钮样式:"));
            // The toolbar returns the clicked index, which is cast straight back to ButtonStyle.
            _selectedCreateStyle = (ButtonStyle)GUILayout.Toolbar((int)_selectedCreateStyle, new[] { UILocale.Get("图标按钮"), UILocale.Get("纯文字按钮"), UILocale.Get("小型按钮") });

            if (_selectedCreateStyle == ButtonStyle.IconButton)
            {
                GUILayout.Label(UILocale.Get("图标文件路径 (绝对或相对路径，留空则不设置):"));
                _iconPathInput = GUILayout.TextField(_iconPathInput);
            }

            GUILayout.Label(UILocale.Get("切换文字序列（逗号分隔）:"));
            _toggleTextsInput = GUILayout.TextField(_toggleTextsInput);

            // The caption names the chosen style by looking up _styleNames at the style's integer
            // value.
            if (GUILayout.Button(string.Format(UILocale.Get("创建 {0}"), UILocale.Get(_styleNames[(int)_selectedCreateStyle]))))
            {
                var btn = NativeButton.Create(GetCurrentParent(), _selectedCreateStyle);
                if (btn != null)
                {
                    btn.SetPosition(Vector2.zero);
                    btn.SetSize(400, 100);
                    btn.SetTitle(UILocale.Get("新按钮"));
                    btn.SetDescription(UILocale.Get("可编辑描述"));

                    // An icon is loaded only for the icon style with a non-empty path. If
                    // LoadSpriteFromFile returns null, SetIcon is not called.
                    if (_selectedCreateStyle == ButtonStyle.IconButton && !string.IsNullOrEmpty(_iconPathInput))
                    {
                        Sprite loadedSprite = NativeButton.LoadSpriteFromFile(_iconPathInput);
                        if (loadedSprite != null)
                            btn.SetIcon(loadedSprite);
                    }

                    // Splits on commas and trims each piece. Example: "On, Off" gives ["On",
                    // "Off"], which becomes the toggle sequence. "Start" gives one piece, which
                    // becomes both the title and the description.
                    string[] parts = _toggleTextsInput.Split(',').Select(s => s.Trim()).ToArray();
                    if (parts.Length >= 2)
                        btn.SetToggleTexts(parts);
                    else if (parts.Length == 1)
                    {
                        btn.SetTitle(parts[0]);
                        btn.SetDescription(parts[0]);
                    }
                    else
                        btn.AddClickListener(() => Debug.Log(UILocale.Get("按钮被点击")));

                    // Registers the button as local, so scans leave it out of the external list.
                    // Selecting it and syncing fills the editor straight away.
                    _allButtons.Add(btn);
                    _selectedControl = btn;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        /// <summary>
        /// New labels are 400 x 60 at the parent's origin, with placeholder text, and are selected
        /// at once.
        /// </summary>
        private void DrawCreateLabelSection()
        {
            GUILayout.Label(UILocale.Get("=== 创建新标签 ==="));
            if (GUILayout.Button(UILocale.Get("创建文本标签 (StandardLabel)")))
            {
                var lbl = NativeLabel.Create(GetCurrentParent());
                if (lbl != null)
                {
                    lbl.SetPosition(Vector2.zero);
                    lbl.SetSize(400, 60);
                    lbl.SetText(UILocale.Get("新标签"));
                    _allLabels.Add(lbl);
                    _selectedControl = lbl;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        /// <summary>
        /// New sliders are 600 x 60 with a whole-number range of 0 to 100. The range is set before
        /// Value so that 50 lands inside it.
        /// </summary>
        private void DrawCreateSliderSection()
        {
            GUILayout.Label(UILocale.Get("=== 创建新滑块 ==="));
            if (GUILayout.Button(UILocale.Get("创建滑块 (NativeSlider)")))
            {
                var sld = NativeSlider.Create(GetCurrentParent());
                if (sld != null)
                {
                    sld.SetPosition(Vector2.zero);
                    sld.SetSize(600, 60);
                    sld.SetLabel(UILocale.Get("新滑块"));
                    sld.SetMinMax(0, 100, true);
                    sld.Value = 50;
                    _allSliders.Add(sld);
                    _selectedControl = sld;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        /// <summary>
        /// New option rows are 600 x 80, with two placeholder choices and the first one selected.
        /// </summary>
        private void DrawCreateOptionSection()
        {
            GUILayout.Label(UILocale.Get("=== 创建新选项行 (无滑块) ==="));
            if (GUILayout.Button(UILocale.Get("创建选项行 (NativeOption)")))
            {
                var opt = NativeOption.Create(GetCurrentParent());
                if (opt != null)
                {
                    opt.SetPosition(Vector2.zero);
                    opt.SetSize(600, 80);
                    opt.SetLabel(UILocale.Get("新选项"));
                    opt.SetDescription(UILocale.Get("这是描述文字"));
                    opt.SetOptions(new string[] { UILocale.Get("选项1"), UILocale.Get("选项2") }, 0);
                    _allOptions.Add(opt);
                    _selectedControl = opt;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        /// <summary>
        /// Four buttons, one per NativeArrow.Direction, all routed through CreateArrow.
        /// </summary>
        private void DrawCreateArrowSection()
        {
            GUILayout.Label(UILocale.Get("=== 创建新箭头 ==="));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(UILocale.Get("左箭头")))
                CreateArrow(NativeArrow.Direction.Left);
            if (GUILayout.Button(UILocale.Get("右箭头")))
                CreateArrow(NativeArrow.Direction.Right);
            if (GUILayout.Button(UILocale.Get("上箭头")))
                CreateArrow(NativeArrow.Direction.Up);
            if (GUILayout.Button(UILocale.Get("下箭头")))
                CreateArrow(NativeArrow.Direction.Down);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Arrows are 80 x 80 at the origin. They are made clickable with a callback that only
        /// writes a log line, then registered as local and selected.
        /// </summary>
        private void CreateArrow(NativeArrow.Direction dir)
        {
            var arr = NativeArrow.Create(GetCurrentParent(), dir);
            if (arr != null)
            {
                arr.SetPosition(Vector2.zero);
                arr.SetSize(80, 80);
                arr.SetClickable(true, () => Debug.Log(UILocale.Get("箭头被点击")));
                _allArrows.Add(arr);
                _selectedControl = arr;
                UpdateEditFieldsFromControl();
            }
        }

        /// <summary>
        /// New input boxes are 300 x 60 with empty text.
        /// </summary>
        private void DrawCreateInputSection()
        {
            GUILayout.Label(UILocale.Get("=== 创建新输入框 ==="));
            if (GUILayout.Button(UILocale.Get("创建输入框")))
            {
                var inp = NativeInput.Create(GetCurrentParent());
                if (inp != null)
                {
                    inp.SetPosition(Vector2.zero);
                    inp.SetSize(300, 60);
                    inp.SetText("");
                    _allInputs.Add(inp);
                    _selectedControl = inp;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        /// <summary>
        /// The number shown is the list index. Destroyed entries are skipped but keep their slots,
        /// so the numbering can have gaps. Clicking an entry selects it and syncs the editor.
        /// </summary>
        private void DrawLocalButtonsList()
        {
            GUILayout.Label(UILocale.Get("=== 已创建的按钮 ==="));
            for (int i = 0; i < _allButtons.Count; i++)
            {
                var btn = _allButtons[i];
                if (btn == null || btn.gameObject == null) continue;
                if (GUILayout.Button(string.Format(UILocale.Get("按钮 {0}: {1}"), i, btn.GetTitle())))
                {
                    _selectedControl = btn;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        private void DrawLocalLabelsList()
        {
            GUILayout.Label(UILocale.Get("=== 已创建的标签 ==="));
            for (int i = 0; i < _allLabels.Count; i++)
            {
                var lbl = _allLabels[i];
                if (lbl == null || lbl.gameObject == null) continue;
                if (GUILayout.Button(string.Format(UILocale.Get("标签 {0}: {1}"), i, lbl.GetText())))
                {
                    _selectedControl = lbl;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        private void DrawLocalSlidersList()
        {
            GUILayout.Label(UILocale.Get("=== 已创建的滑块 ==="));
            for (int i = 0; i < _allSliders.Count; i++)
            {
                var sld = _allSliders[i];
                if (sld == null || sld.gameObject == null) continue;
                // Shows the slider's live Value next to its label, so a change made in the game is
                // visible without selecting it.
                if (GUILayout.Button(string.Format(UILocale.Get("滑块 {0}: {1} 当前值={2}"), i, sld.GetLabel(), sld.Value)))
                {
                    _selectedControl = sld;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        private void DrawLocalOptionsList()
        {
            GUILayout.Label(UILocale.Get("=== 已创建的选项行 ==="));
            for (int i = 0; i < _allOptions.Count; i++)
            {
                var opt = _allOptions[i];
                if (opt == null || opt.gameObject == null) continue;
                if (GUILayout.Button(string.Format(UILocale.Get("选项 {0}: {1} 当前值={2}"), i, opt.GetLabel(), opt.GetCurrentValue())))
                {
                    _selectedControl = opt;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        private void DrawLocalArrowsList()
        {
            GUILayout.Label(UILocale.Get("=== 已创建的箭头 ==="));
            for (int i = 0; i < _allArrows.Count; i++)
            {
                var arr = _allArrows[i];
                if (arr == null || arr.gameObject == null) continue;
                // Shows the direction enum and current position, since arrows have no text to tell
                // them apart.
                if (GUILayout.Button(string.Format(UILocale.Get("箭头 {0}: {1} 位置={2}"), i, arr.GetDirection(), arr.GetPosition())))
                {
                    _selectedControl = arr;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        private void DrawLocalInputsList()
        {
            GUILayout.Label(UILocale.Get("=== 已创建的输入框 ==="));
            for (int i = 0; i < _allInputs.Count; i++)
            {
                var inp = _allInputs[i];
                if (inp == null || inp.gameObject == null) continue;
                if (GUILayout.Button(string.Format(UILocale.Get("输入框 {0}: {1}"), i, inp.GetText())))
                {
                    _selectedControl = inp;
                    UpdateEditFieldsFromControl();
                }
            }
        }
        /// <summary>
        /// Prunes destroyed entries on one call in 30, then draws scan, save and load. Save and
        /// load work even before a scan: save collects whatever the lists hold, and load runs its
        /// own scan.
        /// </summary>
        private void DrawExternalControlsTab()
        {
            CleanAllExternalLists();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(UILocale.Get("扫描外部控件"), GUILayout.Height(30)))
            {
                ScanExternalControls();
                _externalScanned = true;
            }
            if (GUILayout.Button(UILocale.Get("保存配置"), GUILayout.Height(30)))
                SaveConfigToFile();
            if (GUILayout.Button(UILocale.Get("加载配置"), GUILayout.Height(30)))
                LoadConfigFromFile();
            GUILayout.EndHorizontal();

            if (!_externalScanned)
            {
                GUILayout.Label(UILocale.Get("点击“扫描外部控件”以发现其他模组创建的UI元素。"));
                return;
            }

            DrawExternalButtonsList();
            GUILayout.Space(10);
            DrawExternalLabelsList();
            GUILayout.Space(10);
            DrawExternalSlidersList();
            GUILayout.Space(10);
            DrawExternalOptionsList();
            GUILayout.Space(10);
            DrawExternalArrowsList();
            GUILayout.Space(10);
            DrawExternalInputsList();
        }

        /// <summary>
        /// Rebuilds all six external lists. For each type it takes every live instance in
        /// AllInstances that is not in the matching local set. A button on the same GameObject as
        /// an arrow is left to the arrow list.
        /// </summary>
        private void ScanExternalControls()
        {
            CleanInvalidControls();

            _externalButtons.Clear();
            _externalLabels.Clear();
            _externalSliders.Clear();
            _externalOptions.Clear();
            _externalArrows.Clear();
            _externalInputs.Clear();
            // The arrow-object set is cleared and refilled on every scan, so it only holds arrows
            // alive at this moment.
            _arrowGameObjectSet.Clear();

            foreach (var arr in NativeArrow.AllInstances)
                if (arr != null && arr.gameObject != null)
                    _arrowGameObjectSet.Add(arr.gameObject);

            // Must run before the filtering loops, because the _all* lists change as controls are
            // created or deleted here.
            BuildLocalControlSets();

            foreach (var btn in NativeButton.AllInstances)
            {
                if (btn == null || btn.gameObject == null) continue;
                if (_arrowGameObjectSet.Contains(btn.gameObject)) continue;
                if (_localButtonSet.Contains(btn)) continue;
                _externalButtons.Add(btn);
            }
            foreach (var lbl in NativeLabel.AllInstances)
            {
                if (lbl == null || lbl.gameObject == null) continue;
                if (_localLabelSet.Contains(lbl)) continue;
                _externalLabels.Add(lbl);
            }
            foreach (var sld in NativeSlider.AllInstances)
            {
                if (sld == null || sld.gameObject == null) continue;
                if (_localSliderSet.Contains(sld)) continue;
                _externalSliders.Add(sld);
            }
            foreach (var opt in NativeOption.AllInstances)
            {
                if (opt == null || opt.gameObject == null) continue;
                if (_localOptionSet.Contains(opt)) continue;
                _externalOptions.Add(opt);
            }
            foreach (var arr in NativeArrow.AllInstances)
            {
                if (arr == null || arr.gameObject == null) continue;
                if (_localArrowSet.Contains(arr)) continue;
                _externalArrows.Add(arr);
            }
            foreach (var inp in NativeInput.AllInstances)
            {
                if (inp == null || inp.gameObject == null) continue;
                if (_localInputSet.Contains(inp)) continue;
                _externalInputs.Add(inp);
            }

            // Logs the count found for each type after the scan.
            UnityEngine.Debug.Log($"扫描完成: 按钮={_externalButtons.Count}, 标签={_externalLabels.Count}, 滑块={_externalSliders.Count}, 选项={_externalOptions.Count}, 箭头={_externalArrows.Count}, 输入框={_externalInputs.Count}");
        }

        /// <summary>
        /// Copies each local list into its hash set, skipping null references.
        /// </summary>
        private void BuildLocalControlSets()
        {
            _localButtonSet.Clear(); foreach (var b in _allButtons) if (b != null) _localButtonSet.Add(b);
            _localLabelSet.Clear(); foreach (var l in _allLabels) if (l != null) _localLabelSet.Add(l);
            _localSliderSet.Clear(); foreach (var s in _allSliders) if (s != null) _localSliderSet.Add(s);
            _localOptionSet.Clear(); foreach (var o in _allOptions) if (o != null) _localOptionSet.Add(o);
            _localArrowSet.Clear(); foreach (var a in _allArrows) if (a != null) _localArrowSet.Add(a);
            _localInputSet.Clear(); foreach (var i in _allInputs) if (i != null) _localInputSet.Add(i);
        }

        /// <summary>
        /// The heading counts every entry in the list, including destroyed ones the throttled clean
        /// has not yet pruned; the rows skip those.
        /// </summary>
        private void DrawExternalButtonsList()
        {
            GUILayout.Label($"{UILocale.Get("外部按钮")} ({_externalButtons.Count})");
            for (int i = 0; i < _externalButtons.Count; i++)
            {
                var btn = _externalButtons[i];
                if (btn == null || btn.gameObject == null) continue;
                if (GUILayout.Button(string.Format(UILocale.Get("按钮 {0}: {1}"), i, btn.GetTitle())))
                {
                    _selectedControl = btn;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        private void DrawExternalLabelsList()
        {
            GUILayout.Label($"{UILocale.Get("外部标签")} ({_externalLabels.Count})");
            for (int i = 0; i < _externalLabels.Count; i++)
            {
                var lbl = _externalLabels[i];
                if (lbl == null || lbl.gameObject == null) continue;
                if (GUILayout.Button(string.Format(UILocale.Get("标签 {0}: {1}"), i, lbl.GetText())))
                {
                    _selectedControl = lbl;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        private void DrawExternalSlidersList()
        {
            GUILayout.Label($"{UILocale.Get("外部滑块")} ({_externalSliders.Count})");
            for (int i = 0; i < _externalSliders.Count; i++)
            {
                var sld = _externalSliders[i];
                if (sld == null || sld.gameObject == null) continue;
                if (GUILayout.Button(string.Format(UILocale.Get("滑块 {0}: {1} 值={2}"), i, sld.GetLabel(), sld.Value)))
                {
                    _selectedControl = sld;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        private void DrawExternalOptionsList()
        {
            GUILayout.Label($"{UILocale.Get("外部选项行")} ({_externalOptions.Count})");
            for (int i = 0; i < _externalOptions.Count; i++)
            {
                var opt = _externalOptions[i];
                if (opt == null || opt.gameObject == null) continue;
                if (GUILayout.Button(string.Format(UILocale.Get("选项 {0}: {1} 当前={2}"), i, opt.GetLabel(), opt.GetCurrentValue())))
                {
                    _selectedControl = opt;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        private void DrawExternalArrowsList()
        {
            GUILayout.Label($"{UILocale.Get("外部箭头")} ({_externalArrows.Count})");
            for (int i = 0; i < _externalArrows.Count; i++)
            {
                var arr = _externalArrows[i];
                if (arr == null || arr.gameObject == null) continue;
                if (GUILayout.Button(string.Format(UILocale.Get("箭头 {0}: {1} 位置={2}"), i, arr.GetDirection(), arr.GetPosition())))
                {
                    _selectedControl = arr;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        private void DrawExternalInputsList()
        {
            GUILayout.Label($"{UILocale.Get("外部输入框")} ({_externalInputs.Count})");
            for (int i = 0; i < _externalInputs.Count; i++)
            {
                var inp = _externalInputs[i];
                if (inp == null || inp.gameObject == null) continue;
                if (GUILayout.Button(string.Format(UILocale.Get("输入框 {0}: {1}"), i, inp.GetText())))
                {
                    _selectedControl = inp;
                    UpdateEditFieldsFromControl();
                }
            }
        }

        /// <summary>
        /// Resolves the selection's GameObject first. If it reads as null because the object was
        /// destroyed, the selection and the drag target are cleared and a message is shown.
        /// Otherwise the matching type editor is drawn, followed by the pin button.
        /// </summary>
        private void DrawUnifiedEditor()
        {
            if (_selectedControl == null)
            {
                GUILayout.Label(_locNoSelection);
                return;
            }

            GameObject selectedGO = null;
            if (_selectedControl is NativeButton btn) selectedGO = btn.gameObject;
            else if (_selectedControl is NativeLabel lbl) selectedGO = lbl.gameObject;
            else if (_selectedControl is NativeSlider sld) selectedGO = sld.gameObject;
            else if (_selectedControl is NativeOption opt) selectedGO = opt.gameObject;
            else if (_selectedControl is NativeArrow arr) selectedGO = arr.gameObject;
            else if (_selectedControl is NativeInput inp) selectedGO = inp.gameObject;

            // Unity's null check also catches destroyed objects, so a control removed by other
            // code drops the selection here on the next frame.
            if (selectedGO == null)
            {
                _selectedControl = null;
                CurrentlySelectedForDrag = null;
                GUILayout.Label(_locDestroyed);
                return;
            }

            GUILayout.BeginVertical("box");

            if (_selectedControl is NativeButton button)
                DrawButtonEditor(button);
            else if (_selectedControl is NativeLabel label)
                DrawLabelEditor(label);
            else if (_selectedControl is NativeSlider slider)
                DrawSliderEditor(slider);
            else if (_selectedControl is NativeOption option)
                DrawOptionEditor(option);
            else if (_selectedControl is NativeArrow arrow)
                DrawArrowEditor(arrow);
            else if (_selectedControl is NativeInput input)
                DrawInputEditor(input);

            GUILayout.Space(10);
            GUILayout.BeginHorizontal();
            // Moves the selected control under the target chosen in the local tab's selector,
            // whichever tab is open.
            if (GUILayout.Button(_locPinToPage, GUILayout.Height(30)))
            {
                PinSelectedControlToTargetPage();
            }
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
        }
        /// <summary>
        /// Redraws the fields from the text buffers and re-parses them every frame. Icon, title and
        /// description offsets each have their own apply button and are also applied by the main
        /// apply. The draggable toggle acts at once, and the toggle-text field has its own apply.
        /// </summary>
        private void DrawButtonEditor(NativeButton btn)
        {
            if (btn == null || btn.gameObject == null)
            {
                _selectedControl = null;
                CurrentlySelectedForDrag = null;
                GUILayout.Label(_locDestroyed);
                return;
            }

            GUILayout.Label(string.Format(_locEditButton, btn.GetTitle()));
            GUILayout.Label(_locTitle);
            _editTitle = GUILayout.TextField(_editTitle);
            GUILayout.Label(_locDesc);
            _editDesc = GUILayout.TextField(_editDesc);
            GUILayout.Label(_locPosXY);
            _strPosX = GUILayout.TextField(_strPosX);
            _strPosY = GUILayout.TextField(_strPosY);
            // float.TryParse writes 0 on failure, so an unparsable position field becomes 0 in the
            // edit value until it is corrected.
            float.TryParse(_strPosX, out _editPos.x);
            float.TryParse(_strPosY, out _editPos.y);
            GUILayout.Label(_locSizeWH);
            _strSizeW = GUILayout.TextField(_strSizeW);
            _strSizeH = GUILayout.TextField(_strSizeH);
            float.TryParse(_strSizeW, out _editSize.x);
            float.TryParse(_strSizeH, out _editSize.y);

            // Icon offset fields are shown only when the button reports an icon, matching the
            // HasIcon check in the main apply.
            if (btn.HasIcon())
            {
                GUILayout.Label(_locIconOffset);
                _strIconOffX = GUILayout.TextField(_strIconOffX);
                _strIconOffY = GUILayout.TextField(_strIconOffY);
                float.TryParse(_strIconOffX, out _editIconOffset.x);
                float.TryParse(_strIconOffY, out _editIconOffset.y);
                if (GUILayout.Button(_locApplyIcon))
                    btn.SetIconOffset(_editIconOffset);
            }
            GUILayout.Label(_locTitleOffset);
            _strTitleOffX = GUILayout.TextField(_strTitleOffX);
            _strTitleOffY = GUILayout.TextField(_strTitleOffY);
            float.TryParse(_strTitleOffX, out _editTitleOffset.x);
            float.TryParse(_strTitleOffY, out _editTitleOffset.y);
            if (GUILayout.Button(_locApplyTitle))
                btn.SetTitleOffset(_editTitleOffset);

            GUILayout.Label(_locDescOffset);
            _strDescOffX = GUILayout.TextField(_strDescOffX);
            _strDescOffY = GUILayout.TextField(_strDescOffY);
            float.TryParse(_strDescOffX, out _editDescOffset.x);
            float.TryParse(_strDescOffY, out _editDescOffset.y);
            if (GUILayout.Button(_locApplyDesc))
                btn.SetDescOffset(_editDescOffset);

            // Compares the control's live flag with the toggle's result, so SetDraggable runs only
            // on the frame the user clicks it.
            bool oldDraggable = btn.IsDraggable();
            bool newDraggable = GUILayout.Toggle(oldDraggable, _locDraggable);
            if (newDraggable != oldDraggable)
                btn.SetDraggable(newDraggable);

            GUILayout.Label(_locSetToggleTexts);
            _editToggleTextsInput = GUILayout.TextField(_editToggleTextsInput);
            if (GUILayout.Button(_locApplyToggle))
            {
                // Two or more trimmed pieces become the toggle sequence, and the editor then
                // re-reads the button so the edit buffers match what it now reports. A single
                // piece becomes both title and description and clears any sequence.
                string[] parts = _editToggleTextsInput.Split(',').Select(s => s.Trim()).ToArray();
                if (parts.Length >= 2)
                {
                    btn.SetToggleTexts(parts);
                    UpdateEditFieldsFromControl();
                }
                else if (parts.Length == 1)
                {
                    btn.SetTitle(parts[0]);
                    btn.SetDescription(parts[0]);
                    btn.SetToggleTexts(null);
                }
                else
                {
                    btn.SetToggleTexts(null);
                }
            }

            // Writes the parsed edit values to the button in one go; offsets are re-applied even
            // if their own buttons were used.
            if (GUILayout.Button(_locApplyChanges))
            {
                // Description first: on a text-style button both are one Text, and the title edit must stick.
                btn.SetDescription(_editDesc);
                btn.SetTitle(_editTitle);
                btn.SetPosition(_editPos);
                btn.SetSize(_editSize.x, _editSize.y);
                if (btn.HasIcon())
                    btn.SetIconOffset(_editIconOffset);
                btn.SetTitleOffset(_editTitleOffset);
                btn.SetDescOffset(_editDescOffset);
            }
            // Destroys the control, drops it from the lists via RemoveFromList, and clears the
            // selection and drag target so nothing points at the removed object.
            if (GUILayout.Button(_locDeleteControl))
            {
                btn.Destroy();
                RemoveFromList(btn);
                _selectedControl = null;
                CurrentlySelectedForDrag = null;
            }
        }

        /// <summary>
        /// Same buffer-and-parse pattern as the button editor, plus font size and RGB colour. Text,
        /// position, size, font and colour are pushed together by apply; dragging toggles at once.
        /// </summary>
        private void DrawLabelEditor(NativeLabel lbl)
        {
            if (lbl == null || lbl.gameObject == null)
            {
                _selectedControl = null;
                CurrentlySelectedForDrag = null;
                GUILayout.Label(_locDestroyed);
                return;
            }

            GUILayout.Label(string.Format(_locEditLabel, lbl.GetText()));
            GUILayout.Label(_locText);
            _editLabelText = GUILayout.TextField(_editLabelText);
            GUILayout.Label(_locPosXY);
            _strPosX = GUILayout.TextField(_strPosX);
            _strPosY = GUILayout.TextField(_strPosY);
            float.TryParse(_strPosX, out _editPos.x);
            float.TryParse(_strPosY, out _editPos.y);
            GUILayout.Label(_locSizeWH);
            _strSizeW = GUILayout.TextField(_strSizeW);
            _strSizeH = GUILayout.TextField(_strSizeH);
            float.TryParse(_strSizeW, out _editSize.x);
            float.TryParse(_strSizeH, out _editSize.y);
            GUILayout.Label(_locFontSize);
            _strFontSize = GUILayout.TextField(_strFontSize);
            // A non-integer entry sets the font size edit value to 0 through int.TryParse.
            int.TryParse(_strFontSize, out _editFontSize);
            GUILayout.Label(_locColorRGB);
            _strColor = GUILayout.TextField(_strColor);

            // Parses only when the text changed. Exactly three comma-separated floats are needed.
            // Example: "1,0.5,0" gives opaque orange (1, 0.5, 0, 1). Any other shape keeps the
            // last valid colour, and alpha is always 1.
            if (_strColor != _lastParsedColor)
            {
                _lastParsedColor = _strColor;
                string[] parts = _strColor.Split(',');
                if (parts.Length == 3 &&
                    float.TryParse(parts[0], out float r) &&
                    float.TryParse(parts[1], out float g) &&
                    float.TryParse(parts[2], out float b))
                {
                    _editColor = new Color(r, g, b, 1f);
                }
            }

            bool oldDraggable = lbl.IsDraggable();
            bool newDraggable = GUILayout.Toggle(oldDraggable, _locDraggable);
            if (newDraggable != oldDraggable)
                lbl.SetDraggable(newDraggable);

            // Applies text, rect, font size and colour in one go.
            if (GUILayout.Button(_locApplyChanges))
            {
                lbl.SetText(_editLabelText);
                lbl.SetPosition(_editPos);
                lbl.SetSize(_editSize.x, _editSize.y);
                lbl.SetFontSize(_editFontSize);
                lbl.SetColor(_editColor);
            }
            if (GUILayout.Button(_locDeleteControl))
            {
                lbl.Destroy();
                RemoveFromList(lbl);
                _selectedControl = null;
                CurrentlySelectedForDrag = null;
            }
        }

        /// <summary>
        /// Shows label, rect, layout offsets, width, range, value and whole-number step. The min,
        /// max and value captions show the last parsed numbers next to each field.
        /// </summary>
        private void DrawSliderEditor(NativeSlider sld)
        {
            if (sld == null || sld.gameObject == null)
            {
                _selectedControl = null;
                CurrentlySelectedForDrag = null;
                GUILayout.Label(_locDestroyed);
                return;
            }

            GUILayout.Label(string.Format(_locEditSlider, sld.GetLabel()));
            GUILayout.Label(_locLabel);
            _editSliderLabel = GUILayout.TextField(_editSliderLabel);
            GUILayout.Label(_locPosXY);
            _strPosX = GUILayout.TextField(_strPosX);
            _strPosY = GUILayout.TextField(_strPosY);
            float.TryParse(_strPosX, out _editPos.x);
            float.TryParse(_strPosY, out _editPos.y);
            GUILayout.Label(_locSizeWH);
            _strSizeW = GUILayout.TextField(_strSizeW);
            _strSizeH = GUILayout.TextField(_strSizeH);
            float.TryParse(_strSizeW, out _editSize.x);
            float.TryParse(_strSizeH, out _editSize.y);

            GUILayout.Label(_locSliderXOff);
            _strSliderXOff = GUILayout.TextField(_strSliderXOff);
            float.TryParse(_strSliderXOff, out _editSliderXOffset);
            GUILayout.Label(_locSliderWidth);
            _strSliderWidth = GUILayout.TextField(_strSliderWidth);
            float.TryParse(_strSliderWidth, out _editSliderWidth);
            GUILayout.Label(_locLabelXOff);
            _strLabelXOff = GUILayout.TextField(_strLabelXOff);
            float.TryParse(_strLabelXOff, out _editLabelXOffset);
            GUILayout.Label(_locValueXOff);
            _strValueXOff = GUILayout.TextField(_strValueXOff);
            float.TryParse(_strValueXOff, out _editValueXOffset);

            GUILayout.Label(string.Format(_locMin, _editSliderMin));
            _strSliderMin = GUILayout.TextField(_strSliderMin);
            float.TryParse(_strSliderMin, out _editSliderMin);
            GUILayout.Label(string.Format(_locMax, _editSliderMax));
            _strSliderMax = GUILayout.TextField(_strSliderMax);
            float.TryParse(_strSliderMax, out _editSliderMax);
            GUILayout.Label(string.Format(_locCurrentValue, _editSliderValue));
            _strSliderValue = GUILayout.TextField(_strSliderValue);
            float.TryParse(_strSliderValue, out _editSliderValue);
            _editSliderWhole = GUILayout.Toggle(_editSliderWhole, _locIntStep);

            bool oldDraggable = sld.IsDraggable();
            bool newDraggable = GUILayout.Toggle(oldDraggable, _locDraggable);
            if (newDraggable != oldDraggable)
                sld.SetDraggable(newDraggable);

            // Reads position and size before applying label, offsets, width, range and value, then
            // writes them back last, so the slider keeps its rect. The position and size text
            // fields are not used by this button.
            if (GUILayout.Button(_locApplyChanges))
            {
                Vector2 oldPos = sld.GetPosition();
                Vector2 oldSize = sld.GetSize();

                sld.SetLabel(_editSliderLabel);
                sld.SetSliderXOffset(_editSliderXOffset);
                sld.SetSliderWidth(_editSliderWidth);
                sld.SetLabelXOffset(_editLabelXOffset);
                sld.SetValueXOffset(_editValueXOffset);
                // The range is set before Value so the new value is placed inside the new bounds.
                sld.SetMinMax(_editSliderMin, _editSliderMax, _editSliderWhole);
                sld.Value = _editSliderValue;

                sld.SetPosition(oldPos);
                sld.SetSize(oldSize.x, oldSize.y);
            }
            if (GUILayout.Button(_locDeleteControl))
            {
                sld.Destroy();
                RemoveFromList(sld);
                _selectedControl = null;
                CurrentlySelectedForDrag = null;
            }
        }

        /// <summary>
        /// Edits label, description, rect and the option list. The list is typed as one
        /// comma-separated string, and a current index is stepped with previous and next buttons.
        /// </summary>
        private void DrawOptionEditor(NativeOption opt)
        {
            if (opt == null || opt.gameObject == null)
            {
                _selectedControl = null;
                CurrentlySelectedForDrag = null;
                GUILayout.Label(_locDestroyed);
                return;
            }

            GUILayout.Label(string.Format(_locEditOption, opt.GetLabel()));
            GUILayout.Label(_locLabel);
            _editOptionLabel = GUILayout.TextField(_editOptionLabel);
            GUILayout.Label(_locDesc);
            _editOptionDesc = GUILayout.TextField(_editOptionDesc);
            GUILayout.Label(_locPosXY);
            _strPosX = GUILayout.TextField(_strPosX);
            _strPosY = GUILayout.TextField(_strPosY);
            float.TryParse(_strPosX, out _editPos.x);
            float.TryParse(_strPosY, out _editPos.y);
            GUILayout.Label(_locSizeWH);
            _strSizeW = GUILayout.TextField(_strSizeW);
            _strSizeH = GUILayout.TextField(_strSizeH);
            float.TryParse(_strSizeW, out _editSize.x);
            float.TryParse(_strSizeH, out _editSize.y);

            GUILayout.Label(_locOptions);
            // The array is joined for display every frame and rebuilt only when the user edits the
            // text. Example: typing "Low, High" gives ["Low", "High"], which then shows as
            // "Low,High".
            string optionsStr = _editOptionOptions != null ? string.Join(",", _editOptionOptions) : "";
            string newStr = GUILayout.TextField(optionsStr);
            if (newStr != optionsStr)
            {
                _editOptionOptions = newStr.Split(',').Select(s => s.Trim()).ToArray();
            }

            if (_editOptionOptions != null && _editOptionOptions.Length > 0)
            {
                // Keeps the index valid after the list shrinks. Example: index 2 with a new
                // two-item list becomes 1.
                _editOptionIndex = Mathf.Clamp(_editOptionIndex, 0, _editOptionOptions.Length - 1);
                GUILayout.Label(string.Format(_locSelected, _editOptionOptions[_editOptionIndex], _editOptionIndex));
                GUILayout.BeginHorizontal();
                // Wraps around. Example: index 0 in a three-item list goes to (0 - 1 + 3) % 3 = 2;
                // next from 2 goes to 0.
                if (GUILayout.Button(_locPrev))
                    _editOptionIndex = (_editOptionIndex - 1 + _editOptionOptions.Length) % _editOptionOptions.Length;
                if (GUILayout.Button(_locNext))
                    _editOptionIndex = (_editOptionIndex + 1) % _editOptionOptions.Length;
                GUILayout.EndHorizontal();
            }

            bool oldDraggable = opt.IsDraggable();
            bool newDraggable = GUILayout.Toggle(oldDraggable, _locDraggable);
            if (newDraggable != oldDraggable)
                opt.SetDraggable(newDraggable);

            // The option list and index are sent only when at least one option exists; label,
            // description and rect are always sent.
            if (GUILayout.Button(_locApplyChanges))
            {
                opt.SetLabel(_editOptionLabel);
                opt.SetDescription(_editOptionDesc);
                opt.SetPosition(_editPos);
                opt.SetSize(_editSize.x, _editSize.y);
                if (_editOptionOptions != null && _editOptionOptions.Length > 0)
                    opt.SetOptions(_editOptionOptions, _editOptionIndex);
            }
            if (GUILayout.Button(_locDeleteControl))
            {
                opt.Destroy();
                RemoveFromList(opt);
                _selectedControl = null;
                CurrentlySelectedForDrag = null;
            }
        }

        /// <summary>
        /// Unlike the other editors, the clickable and draggable toggles here only change buffered
        /// values, and both reach the arrow when apply is pressed.
        /// </summary>
        private void DrawArrowEditor(NativeArrow arr)
        {
            if (arr == null || arr.gameObject == null)
            {
                _selectedControl = null;
                CurrentlySelectedForDrag = null;
                GUILayout.Label(_locDestroyed);
                return;
            }

            GUILayout.Label(string.Format(_locEditArrow, arr.GetDirection()));
            GUILayout.Label(_locPosXY);
            _strPosX = GUILayout.TextField(_strPosX);
            _strPosY = GUILayout.TextField(_strPosY);
            float.TryParse(_strPosX, out _editPos.x);
            float.TryParse(_strPosY, out _editPos.y);
            GUILayout.Label(_locSizeWH);
            _strSizeW = GUILayout.TextField(_strSizeW);
            _strSizeH = GUILayout.TextField(_strSizeH);
            float.TryParse(_strSizeW, out _editSize.x);
            float.TryParse(_strSizeH, out _editSize.y);
            _editArrowClickable = GUILayout.Toggle(_editArrowClickable, _locClickable);
            _editArrowDraggable = GUILayout.Toggle(_editArrowDraggable, _locDraggable);

            if (GUILayout.Button(_locApplyChanges))
            {
                arr.SetPosition(_editPos);
                arr.SetSize(_editSize.x, _editSize.y);
                // Clickability is re-applied together with a callback that writes the cached click
                // message to the log.
                arr.SetClickable(_editArrowClickable, () => Debug.Log(_locArrowClicked));
                arr.SetDraggable(_editArrowDraggable);
            }
            if (GUILayout.Button(_locDeleteControl))
            {
                arr.Destroy();
                RemoveFromList(arr);
                _selectedControl = null;
                CurrentlySelectedForDrag = null;
            }
        }

        /// <summary>
        /// Edits text, placeholder text and rect. Draggable toggles at once, and everything else
        /// waits for apply.
        /// </summary>
        private void DrawInputEditor(NativeInput inp)
        {
            if (inp == null || inp.gameObject == null)
            {
                _selectedControl = null;
                CurrentlySelectedForDrag = null;
                GUILayout.Label(_locDestroyed);
                return;
            }

            GUILayout.Label(_locEditInput);
            GUILayout.Label(_locTextContent);
            _editInputText = GUILayout.TextField(_editInputText);
            GUILayout.Label(_locPlaceholder);
            _editInputPlaceholder = GUILayout.TextField(_editInputPlaceholder);
            GUILayout.Label(_locPosXY);
            _strPosX = GUILayout.TextField(_strPosX);
            _strPosY = GUILayout.TextField(_strPosY);
            float.TryParse(_strPosX, out _editPos.x);
            float.TryParse(_strPosY, out _editPos.y);
            GUILayout.Label(_locSizeWH);
            _strSizeW = GUILayout.TextField(_strSizeW);
            _strSizeH = GUILayout.TextField(_strSizeH);
            float.TryParse(_strSizeW, out _editSize.x);
            float.TryParse(_strSizeH, out _editSize.y);

            bool oldDraggable = inp.IsDraggable();
            bool newDraggable = GUILayout.Toggle(oldDraggable, _locDraggable);
            if (newDraggable != oldDraggable)
                inp.SetDraggable(newDraggable);

            if (GUILayout.Button(_locApplyChanges))
            {
                inp.SetText(_editInputText);
                // The placeholder is a Graphic, so it is updated only when it is a
                // UnityEngine.UI.Text.
                var ph = inp.inputField.placeholder as Text;
                if (ph != null) ph.text = _editInputPlaceholder;
                inp.SetPosition(_editPos);
                inp.SetSize(_editSize.x, _editSize.y);
            }
            if (GUILayout.Button(_locDeleteControl))
            {
                inp.Destroy();
                RemoveFromList(inp);
                _selectedControl = null;
                CurrentlySelectedForDrag = null;
            }
        }
        /// <summary>
        /// Central sync for every selection. It first ends any temporary drag mode and checks the
        /// selection is still alive. It then copies the control's state into the edit values for
        /// its type and formats every text buffer, finally publishing the selected GameObject as
        /// the drag target. Buffers for fields the type does not have keep the values from earlier
        /// selections.
        /// </summary>
        private void UpdateEditFieldsFromControl()
        {
            if (_tempDragEnabled)
            {
                _tempDragEnabled = false;
                _tempDragTarget = null;
                UnityEngine.Debug.Log("[DebugWindow] 由于选中新控件，临时拖拽模式已关闭");
            }

            if (_selectedControl == null)
            {
                CurrentlySelectedForDrag = null;
                return;
            }

            GameObject selectedGO = null;
            if (_selectedControl is NativeButton btn) selectedGO = btn.gameObject;
            else if (_selectedControl is NativeLabel lbl) selectedGO = lbl.gameObject;
            else if (_selectedControl is NativeSlider sld) selectedGO = sld.gameObject;
            else if (_selectedControl is NativeOption opt) selectedGO = opt.gameObject;
            else if (_selectedControl is NativeArrow arr) selectedGO = arr.gameObject;
            else if (_selectedControl is NativeInput inp) selectedGO = inp.gameObject;

            if (selectedGO == null)
            {
                _selectedControl = null;
                CurrentlySelectedForDrag = null;
                return;
            }

            if (_selectedControl is NativeButton btnE)
            {
                _editTitle = btnE.GetTitle();
                _editDesc = btnE.GetDescription();
                _editPos = btnE.GetPosition();
                _editSize = btnE.GetSize();
                _editIconOffset = btnE.GetIconOffset();
                _editTitleOffset = btnE.GetTitleOffset();
                _editDescOffset = btnE.GetDescOffset();
                if (btnE.toggleTexts != null && btnE.toggleTexts.Length > 0)
                {
                    _editToggleTextsInput = string.Join(",", btnE.toggleTexts);
                }
                else
                {
                    _editToggleTextsInput = "";
                }
            }
            else if (_selectedControl is NativeLabel lblE)
            {
                _editLabelText = lblE.GetText();
                _editPos = lblE.GetPosition();
                _editSize = lblE.GetSize();
                // Falls back to font size 30 and white when the label has no text component.
                _editFontSize = lblE.textComponent?.fontSize ?? 30;
                _editColor = lblE.textComponent?.color ?? Color.white;
            }
            else if (_selectedControl is NativeSlider sldE)
            {
                _editSliderLabel = sldE.GetLabel();
                _editPos = sldE.GetPosition();
                _editSize = sldE.GetSize();
                // Falls back to 0 to 100 with whole numbers when the inner Slider is missing, the
                // same defaults used when saving.
                _editSliderMin = sldE.slider?.minValue ?? 0f;
                _editSliderMax = sldE.slider?.maxValue ?? 100f;
                _editSliderValue = sldE.Value;
                _editSliderWhole = sldE.slider?.wholeNumbers ?? true;
                _editSliderXOffset = sldE.GetSliderXOffset();
                _editSliderWidth = sldE.GetSliderWidth();
                _editLabelXOffset = sldE.GetLabelXOffset();
                _editValueXOffset = sldE.GetValueXOffset();
            }
            else if (_selectedControl is NativeOption optE)
            {
                _editOptionLabel = optE.GetLabel();
                _editOptionDesc = optE.GetDescription();
                _editPos = optE.GetPosition();
                _editSize = optE.GetSize();
                _editOptionOptions = optE.GetOptions();
                _editOptionIndex = optE.GetCurrentIndex();
            }
            else if (_selectedControl is NativeArrow arrE)
            {
                _editPos = arrE.GetPosition();
                _editSize = arrE.GetSize();
                _editArrowDirection = (int)arrE.GetDirection();
                _editArrowClickable = arrE.IsClickable();
                _editArrowDraggable = arrE.IsDraggable();
            }
            else if (_selectedControl is NativeInput inpE)
            {
                _editInputText = inpE.GetText();
                _editPos = inpE.GetPosition();
                _editSize = inpE.GetSize();
                var ph = inpE.inputField.placeholder as Text;
                // Shows a localized hint text when the placeholder is not a Text component.
                _editInputPlaceholder = ph != null ? ph.text : UILocale.Get("输入...");
            }

            // F0 rounds to whole numbers. Example: x = 12.6 shows as "13". Because the editors
            // re-parse these strings each frame, pressing apply without editing writes back the
            // rounded value.
            _strPosX = _editPos.x.ToString("F0");
            _strPosY = _editPos.y.ToString("F0");
            _strSizeW = _editSize.x.ToString("F0");
            _strSizeH = _editSize.y.ToString("F0");
            _strIconOffX = _editIconOffset.x.ToString("F0");
            _strIconOffY = _editIconOffset.y.ToString("F0");
            _strTitleOffX = _editTitleOffset.x.ToString("F0");
            _strTitleOffY = _editTitleOffset.y.ToString("F0");
            _strDescOffX = _editDescOffset.x.ToString("F0");
            _strDescOffY = _editDescOffset.y.ToString("F0");
            _strFontSize = _editFontSize.ToString();
            // Two decimals per channel. Example: (1, 0.5, 0) becomes "1.00,0.50,0.00".
            _strColor = $"{_editColor.r:F2},{_editColor.g:F2},{_editColor.b:F2}";
            // Marked as already parsed, so the label editor does not parse the text it was just
            // given.
            _lastParsedColor = _strColor;
            _strSliderMin = _editSliderMin.ToString("F1");
            _strSliderMax = _editSliderMax.ToString("F1");
            _strSliderValue = _editSliderValue.ToString("F1");
            _strSliderXOff = _editSliderXOffset.ToString("F1");
            _strSliderWidth = _editSliderWidth.ToString("F1");
            _strLabelXOff = _editLabelXOffset.ToString("F1");
            _strValueXOff = _editValueXOffset.ToString("F1");

            // Points outside readers at the newly selected object, or at null if the type matched
            // none of the six.
            CurrentlySelectedForDrag = GetSelectedGameObject();
        }

        /// <summary>
        /// Removes the control from its local list by runtime type. Input boxes are also removed
        /// from the external list at once; other types leave the external lists when the next clean
        /// finds them destroyed.
        /// </summary>
        private void RemoveFromList(object control)
        {
            if (control is NativeButton btn) { _allButtons.Remove(btn); return; }
            if (control is NativeLabel lbl) { _allLabels.Remove(lbl); return; }
            if (control is NativeSlider sld) { _allSliders.Remove(sld); return; }
            if (control is NativeOption opt) { _allOptions.Remove(opt); return; }
            if (control is NativeArrow arr) { _allArrows.Remove(arr); return; }
            if (control is NativeInput inp)
            {
                _externalInputs.Remove(inp);
                _allInputs.Remove(inp);
            }
        }

        /// <summary>
        /// Lists every live page. Picking one selects it and snapshots its controls. Save, load and
        /// refresh then act on that page, and the snapshot is listed with each control's type, name
        /// and rounded position.
        /// </summary>
        private void DrawPageManagementTab()
        {
            var pages = NativePage.AllInstances;
            GUILayout.Label(UILocale.Get("可用页面:"));

            for (int i = 0; i < pages.Count; i++)
            {
                var p = pages[i];
                if (p != null && GUILayout.Button(string.Format(UILocale.Get("页面 {0}: {1}"), i, p.gameObject.name)))
                {
                    _selectedPage = p;
                    RefreshPageControlsCache();
                }
            }

            if (_selectedPage == null) return;

            GUILayout.Label(string.Format(UILocale.Get("当前页面: {0} 包含控件: {1}"), _selectedPage.gameObject.name, _pageControlsCache.Count));

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(UILocale.Get("保存页面配置")))
                SavePageConfig();
            if (GUILayout.Button(UILocale.Get("加载页面配置")))
                LoadPageConfig();
            if (GUILayout.Button(UILocale.Get("刷新")))
                RefreshPageControlsCache();
            GUILayout.EndHorizontal();

            GUILayout.Label(UILocale.Get("页面内控件列表:"));
            foreach (var cfg in _pageControlsCache)
            {
                GUILayout.Label($"  {cfg.type}: {cfg.name} - {UILocale.Get("位置")}({cfg.position.x:F0},{cfg.position.y:F0})");
            }
        }

        /// <summary>
        /// Rebuilds the snapshot from every type's AllInstances, keeping controls whose GameObject
        /// is the page itself or anything below it.
        /// </summary>
        private void RefreshPageControlsCache()
        {
            if (_selectedPage == null) return;
            _pageControlsCache.Clear();

            CacheRegion(NativeButton.AllInstances);
            CacheRegion(NativeLabel.AllInstances);
            CacheRegion(NativeSlider.AllInstances);
            CacheRegion(NativeOption.AllInstances);
            CacheRegion(NativeArrow.AllInstances);
            CacheRegion(NativeInput.AllInstances);
        }

        /// <summary>
        /// Generic over the six instance lists. An item that is none of the six types gives no
        /// GameObject and is skipped.
        /// </summary>
        private void CacheRegion<T>(List<T> instances) where T : class
        {
            foreach (var ctrl in instances)
            {
                GameObject go = null;
                if (ctrl is NativeButton btn) go = btn.gameObject;
                else if (ctrl is NativeLabel lbl) go = lbl.gameObject;
                else if (ctrl is NativeSlider sld) go = sld.gameObject;
                else if (ctrl is NativeOption opt) go = opt.gameObject;
                else if (ctrl is NativeArrow arr) go = arr.gameObject;
                else if (ctrl is NativeInput inp) go = inp.gameObject;

                // The ancestor test counts the page's own object as inside the page.
                if (go == null || !IsChildOf(go.transform, _selectedPage.gameObject.transform)) continue;

                _pageControlsCache.Add(GetControlConfig(ctrl));
            }
        }

        /// <summary>
        /// Walks up the transform parents from child. It is true as soon as parent is reached,
        /// including when child is parent itself, and false once the root is passed.
        /// </summary>
        private bool IsChildOf(Transform child, Transform parent)
        {
            while (child != null)
            {
                if (child == parent) return true;
                child = child.parent;
            }
            return false;
        }

        /// <summary>
        /// Builds a snapshot of one control. The type string must match the names tested in
        /// ApplyConfigToControlInPage and LoadConfigFromFile. Fields that do not apply to a type
        /// stay at UIControlConfig's defaults, and the page field is left unset here.
        /// </summary>
        private UIControlConfig GetControlConfig(object ctrl)
        {
            var cfg = new UIControlConfig();

            if (ctrl is NativeButton btn)
            {
                cfg.type = "Button";
                cfg.name = btn.gameObject.name;
                cfg.position = btn.GetPosition();
                cfg.size = btn.GetSize();
                cfg.title = btn.GetTitle();
                cfg.description = btn.GetDescription();
                cfg.draggable = btn.IsDraggable();
                cfg.iconOffset = btn.GetIconOffset();
                cfg.titleOffset = btn.GetTitleOffset();
                cfg.descOffset = btn.GetDescOffset();
                cfg.style = (int)btn.Style;
                cfg.fontSize = btn.ExpectedFontSize;
                if (btn.toggleTexts != null && btn.toggleTexts.Length > 0)
                {
                    cfg.toggleTexts = btn.toggleTexts;
                    cfg.toggleIndex = btn.currentToggleIndex;
                }
            }
            else if (ctrl is NativeLabel lbl)
            {
                cfg.type = "Label";
                cfg.name = lbl.gameObject.name;
                cfg.position = lbl.GetPosition();
                cfg.size = lbl.GetSize();
                cfg.labelText = lbl.GetText();
                // Font size and colour fall back to 30 and white when the label has no text
                // component, the same defaults as the editor.
                cfg.fontSize = lbl.textComponent?.fontSize ?? 30;
                cfg.color = lbl.textComponent?.color ?? Color.white;
                cfg.draggable = lbl.IsDraggable();
            }
            else if (ctrl is NativeSlider sld)
            {
                cfg.type = "Slider";
                cfg.name = sld.gameObject.name;
                cfg.position = sld.GetPosition();
                cfg.size = sld.GetSize();
                cfg.labelText = sld.GetLabel();
                cfg.minValue = sld.slider?.minValue ?? 0f;
                cfg.maxValue = sld.slider?.maxValue ?? 100f;
                cfg.value = sld.Value;
                cfg.wholeNumbers = sld.slider?.wholeNumbers ?? true;
                cfg.draggable = sld.IsDraggable();
                cfg.sliderXOffset = sld.GetSliderXOffset();
                cfg.sliderWidth = sld.GetSliderWidth();
                cfg.labelXOffset = sld.GetLabelXOffset();
                cfg.valueXOffset = sld.GetValueXOffset();
                // Reads 0 when the slider has no label text. Loading ignores fontSize for sliders,
                // and for labels it applies only values above 0.
                cfg.fontSize = sld.labelText?.fontSize ?? 0;
                cfg.sliderGap = sld.GetBarGap();
            }
            else if (ctrl is NativeOption opt)
            {
                cfg.type = "Option";
                cfg.name = opt.gameObject.name;
                cfg.position = opt.GetPosition();
                cfg.size = opt.GetSize();
                cfg.labelText = opt.GetLabel();
                cfg.description = opt.GetDescription();
                cfg.options = opt.GetOptions();
                cfg.optionIndex = opt.GetCurrentIndex();
                cfg.fontSize = opt.labelText?.fontSize ?? 0;
                cfg.draggable = opt.IsDraggable();
            }
            else if (ctrl is NativeArrow arr)
            {
                cfg.type = "Arrow";
                cfg.name = arr.gameObject.name;
                cfg.position = arr.GetPosition();
                cfg.size = arr.GetSize();
                cfg.direction = (int)arr.GetDirection();
                cfg.clickable = arr.IsClickable();
                cfg.draggable = arr.IsDraggable();
            }
            else if (ctrl is NativeInput inp)
            {
                cfg.type = "Input";
                cfg.name = inp.gameObject.name;
                cfg.position = inp.GetPosition();
                // Input boxes record their RectTransform sizeDelta directly instead of calling a
                // size getter.
                cfg.size = inp.rectTransform.sizeDelta;
                cfg.inputText = inp.GetText();
                cfg.fontSize = inp.inputField.textComponent?.fontSize ?? 0;
                var ph = inp.inputField.placeholder as Text;
                cfg.placeholderText = ph != null ? ph.text : "";
            }

            return cfg;
        }

        /// <summary>
        /// Refreshes the snapshot so the file holds the current state. Spaces in the page name
        /// become underscores. Example: page "Main Menu" writes
        /// PageConfigs/PageConfig_Main_Menu.json. The folder is created if needed and an existing
        /// file is overwritten.
        /// </summary>
        private void SavePageConfig()
        {
            if (_selectedPage == null) return;
            RefreshPageControlsCache();

            var data = new ConfigData { controls = _pageControlsCache };
            string pageName = _selectedPage.gameObject.name.Replace(" ", "_");
            var configDir = Path.Combine(PluginDirectory, "PageConfigs");
            Directory.CreateDirectory(configDir);
            string path = Path.Combine(configDir, $"PageConfig_{pageName}.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(data, SlimJson.Settings));
            UnityEngine.Debug.Log($"页面配置已保存至 {path}");
        }

        /// <summary>
        /// Derives the same path as SavePageConfig and returns silently when the file is missing or
        /// the JSON reads as null. Each entry is applied by name within the page, then canvases are
        /// forced to update so layout reflects the new values at once.
        /// </summary>
        private void LoadPageConfig()
        {
            if (_selectedPage == null) return;
            string pageName = _selectedPage.gameObject.name.Replace(" ", "_");
            string path = Path.Combine(Path.Combine(PluginDirectory, "PageConfigs"), $"PageConfig_{pageName}.json");
            if (!File.Exists(path)) return;

            var data = JsonConvert.DeserializeObject<ConfigData>(File.ReadAllText(path));
            if (data == null) return;

            foreach (var cfg in data.controls)
                ApplyConfigToControlInPage(cfg);

            Canvas.ForceUpdateCanvases();

            UnityEngine.Debug.Log($"已加载页面配置 {path}");
        }

        /// <summary>
        /// Finds the first object named cfg.name under the page and applies the saved state if it
        /// carries a control of cfg.type (found in that type's AllInstances).
        /// </summary>
        private void ApplyConfigToControlInPage(UIControlConfig cfg)
        {
            // Depth-first search from the page root, so when two objects under the page share a
            // name, the first one reached takes the entry.
            var targetGO = FindChildByName(_selectedPage.gameObject.transform, cfg.name);
            if (targetGO == null)
            {
                return;
            }

            if (cfg.type == "Button")
            {
                var btn = NativeButton.AllInstances.Find(c => c.gameObject == targetGO);
                if (btn != null)
                {
                    // The saved style is applied before any other setter, so the rest act on the
                    // button in its saved style.
                    if ((int)btn.Style != cfg.style)
                        btn.SetStyle((ButtonStyle)cfg.style);

                    btn.SetPosition(cfg.position);
                    btn.SetSize(cfg.size.x, cfg.size.y);
                    if (!string.IsNullOrEmpty(cfg.title)) btn.SetTitle(cfg.title.Trim());
                    if (!string.IsNullOrEmpty(cfg.description)) btn.SetDescription(cfg.description.Trim());
                    btn.SetDraggable(cfg.draggable);
                    btn.SetIconOffset(cfg.iconOffset);
                    btn.SetTitleOffset(cfg.titleOffset);
                    btn.SetDescOffset(cfg.descOffset);

                    if (cfg.toggleTexts != null && cfg.toggleTexts.Length > 0)
                    {
                        btn.SetToggleTexts(cfg.toggleTexts);
                        // The saved toggle index is applied only when it points inside the saved
                        // sequence. Example: index 3 with three texts is ignored.
                        if (cfg.toggleIndex >= 0 && cfg.toggleIndex < cfg.toggleTexts.Length)
                        {
                            btn.SetToggleIndex(cfg.toggleIndex);
                        }
                    }
                }
            }
            else if (cfg.type == "Label")
            {
                var lbl = NativeLabel.AllInstances.Find(c => c.gameObject == targetGO);
                if (lbl != null)
                {
                    lbl.SetPosition(cfg.position);
                    lbl.SetSize(cfg.size.x, cfg.size.y);
                    if (!string.IsNullOrEmpty(cfg.labelText)) lbl.SetText(cfg.labelText.Trim());
                    // A font size of 0 or less in the file leaves the label's current size.
                    if (cfg.fontSize > 0) lbl.SetFontSize(cfg.fontSize);
                    lbl.SetColor(cfg.color);
                    lbl.SetDraggable(cfg.draggable);
                }
            }
            else if (cfg.type == "Slider")
            {
                var sld = NativeSlider.AllInstances.Find(c => c.gameObject == targetGO);
                if (sld != null)
                {
                    if (!string.IsNullOrEmpty(cfg.labelText)) sld.SetLabel(cfg.labelText.Trim());
                    sld.SetMinMax(cfg.minValue, cfg.maxValue, cfg.wholeNumbers);
                    // The range is set before the value so the saved value lands inside the saved
                    // bounds.
                    sld.SetValueWithoutNotify(cfg.value);

                    sld.SetDraggable(cfg.draggable);

                    sld.SetSliderXOffset(cfg.sliderXOffset);
                    sld.SetSliderWidth(cfg.sliderWidth);
                    sld.SetLabelXOffset(cfg.labelXOffset);
                    sld.SetValueXOffset(cfg.valueXOffset);

                    // Position and size are applied after the slider's inner offsets and width.
                    sld.SetPosition(cfg.position);
                    sld.SetSize(cfg.size.x, cfg.size.y);
                }
            }
            else if (cfg.type == "Option")
            {
                var opt = NativeOption.AllInstances.Find(c => c.gameObject == targetGO);
                if (opt != null)
                {
                    opt.SetPosition(cfg.position);
                    opt.SetSize(cfg.size.x, cfg.size.y);
                    if (!string.IsNullOrEmpty(cfg.labelText)) opt.SetLabel(cfg.labelText.Trim());
                    if (!string.IsNullOrEmpty(cfg.description)) opt.SetDescription(cfg.description.Trim());
                    if (cfg.options != null && cfg.options.Length > 0)
                        opt.SetOptions(cfg.options, cfg.optionIndex);
                    opt.SetDraggable(cfg.draggable);
                }
            }
            else if (cfg.type == "Arrow")
            {
                var arr = NativeArrow.AllInstances.Find(c => c.gameObject == targetGO);
                if (arr != null)
                {
                    arr.SetPosition(cfg.position);
                    arr.SetSize(cfg.size.x, cfg.size.y);
                    // Clickability is restored with a callback that only logs the click.
                    arr.SetClickable(cfg.clickable, () => UnityEngine.Debug.Log(UILocale.Get("箭头被点击")));
                    arr.SetDraggable(cfg.draggable);
                }
            }
            else if (cfg.type == "Input")
            {
                var inp = NativeInput.AllInstances.Find(c => c.gameObject == targetGO);
                if (inp != null)
                {
                    inp.SetPosition(cfg.position);
                    inp.SetSize(cfg.size.x, cfg.size.y);
                    inp.SetText(cfg.inputText);
                    var ph = inp.inputField.placeholder as Text;
                    if (ph != null) ph.text = cfg.placeholderText;
                }
            }
        }

        /// <summary>
        /// Recursive pre-order search. The starting transform is tested before its children, and
        /// the first match wins.
        /// </summary>
        private GameObject FindChildByName(Transform parent, string name)
        {
            if (parent.name == name) return parent.gameObject;
            foreach (Transform child in parent)
            {
                var found = FindChildByName(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Unthrottled version of CleanAllExternalLists, used before scanning and saving.
        /// </summary>
        private void CleanInvalidControls()
        {
            _externalButtons.RemoveAll(b => b == null || b.gameObject == null);
            _externalLabels.RemoveAll(l => l == null || l.gameObject == null);
            _externalSliders.RemoveAll(s => s == null || s.gameObject == null);
            _externalOptions.RemoveAll(o => o == null || o.gameObject == null);
            _externalArrows.RemoveAll(a => a == null || a.gameObject == null);
            _externalInputs.RemoveAll(i => i == null || i.gameObject == null);
        }
        /// <summary>
        /// Walks from the object up through its parents and, at each level, checks it against every
        /// page. The nearest enclosing page's name is returned, or null when the object sits under
        /// no page. The cost is hierarchy depth times page count.
        /// </summary>
        private string GetPageNameForControl(GameObject go)
        {
            Transform t = go.transform;
            while (t != null)
            {
                foreach (var page in NativePage.AllInstances)
                {
                    if (page.gameObject == t.gameObject)
                        return page.gameObject.name;
                }
                t = t.parent;
            }
            return null;
        }

        /// <summary>
        /// Prunes destroyed externals, drops external buttons that sit on an arrow's object, and
        /// de-duplicates external names. It then writes every local and external control as one
        /// list to NativeUIMaker_Config.json, locals first, overwriting any earlier file.
        /// </summary>
        private void SaveConfigToFile()
        {
            CleanInvalidControls();
            // After CleanInvalidControls every remaining button is live, so reading btn.gameObject
            // here is on existing objects.
            _externalButtons.RemoveAll(btn =>
                NativeArrow.AllInstances.Any(arr => arr != null && arr.gameObject == btn.gameObject));

            EnsureUniqueNames();

            string path = Path.Combine(PluginDirectory, "NativeUIMaker_Config.json");
            var data = new ConfigData();

            CollectControls(_allButtons, "Button", data);
            CollectControls(_allLabels, "Label", data);
            CollectControls(_allSliders, "Slider", data);
            CollectControls(_allOptions, "Option", data);
            CollectControls(_allArrows, "Arrow", data);
            CollectControls(_allInputs, "Input", data);

            CollectControls(_externalButtons, "Button", data);
            CollectControls(_externalLabels, "Label", data);
            CollectControls(_externalSliders, "Slider", data);
            CollectControls(_externalOptions, "Option", data);
            CollectControls(_externalArrows, "Arrow", data);
            CollectControls(_externalInputs, "Input", data);

            File.WriteAllText(path, JsonConvert.SerializeObject(data, SlimJson.Settings));
            UnityEngine.Debug.Log($"配置已保存至 {path}，共 {data.controls.Count} 项");
        }
        /// <summary>
        /// Appends one entry per usable item. Null items are skipped, and so are items whose
        /// GameObject cannot be read or is missing. An exception while reading a control's state
        /// logs an error and skips that entry, so one broken control does not stop the save.
        /// </summary>
        private void CollectControls<T>(List<T> list, string typeName, ConfigData data) where T : class
        {
            foreach (var item in list)
            {
                if (item == null) continue;

                GameObject go = null;
                try
                {
                    if (item is NativeButton btn) go = btn.gameObject;
                    else if (item is NativeLabel lbl) go = lbl.gameObject;
                    else if (item is NativeSlider sld) go = sld.gameObject;
                    else if (item is NativeOption opt) go = opt.gameObject;
                    else if (item is NativeArrow arr) go = arr.gameObject;
                    else if (item is NativeInput inp) go = inp.gameObject;
                }
                catch { continue; }

                if (go == null) continue;

                string pageName = GetPageNameForControl(go);

                var config = new UIControlConfig();

                // The saved type comes from the item's runtime type, checked with NativeArrow
                // first. typeName is used only when the item is none of the six.
                if (item is NativeArrow) config.type = "Arrow";
                else if (item is NativeButton) config.type = "Button";
                else if (item is NativeLabel) config.type = "Label";
                else if (item is NativeSlider) config.type = "Slider";
                else if (item is NativeOption) config.type = "Option";
                else if (item is NativeInput) config.type = "Input";
                else config.type = typeName;

                config.name = go.name;

                // Null for controls outside every page.
                config.page = pageName;
                try
                {
                    if (item is NativeButton btn)
                    {
                        config.position = btn.GetPosition();
                        config.size = btn.GetSize();
                        config.title = btn.GetTitle();
                        config.description = btn.GetDescription();
                        config.draggable = btn.IsDraggable();
                        config.iconOffset = btn.GetIconOffset();
                        config.titleOffset = btn.GetTitleOffset();
                        config.descOffset = btn.GetDescOffset();
                        config.style = (int)btn.Style;
                        config.fontSize = btn.ExpectedFontSize;
                        if (btn.toggleTexts != null && btn.toggleTexts.Length > 0)
                        {
                            config.toggleTexts = btn.toggleTexts;
                            config.toggleIndex = btn.currentToggleIndex;
                        }
                    }
                    else if (item is NativeLabel lbl)
                    {
                        config.position = lbl.GetPosition();
                        config.size = lbl.GetSize();
                        config.labelText = lbl.GetText();
                        config.fontSize = lbl.textComponent?.fontSize ?? 30;
                        config.color = lbl.textComponent?.color ?? Color.white;
                        config.draggable = lbl.IsDraggable();
                    }
                    else if (item is NativeSlider sld)
                    {
                        config.position = sld.GetPosition();
                        config.size = sld.GetSize();
                        config.labelText = sld.GetLabel();
                        config.minValue = sld.slider?.minValue ?? 0f;
                        config.maxValue = sld.slider?.maxValue ?? 100f;
                        config.value = sld.Value;
                        config.wholeNumbers = sld.slider?.wholeNumbers ?? true;
                        config.draggable = sld.IsDraggable();
                        config.sliderXOffset = sld.GetSliderXOffset();
                        config.sliderWidth = sld.GetSliderWidth();
                        config.labelXOffset = sld.GetLabelXOffset();
                        config.valueXOffset = sld.GetValueXOffset();
                        config.fontSize = sld.labelText?.fontSize ?? 0;
                        config.sliderGap = sld.GetBarGap();
                    }
                    else if (item is NativeOption opt)
                    {
                        config.position = opt.GetPosition();
                        config.size = opt.GetSize();
                        config.labelText = opt.GetLabel();
                        config.description = opt.GetDescription();
                        config.options = opt.GetOptions();
                        config.optionIndex = opt.GetCurrentIndex();
                        config.fontSize = opt.labelText?.fontSize ?? 0;
                        config.draggable = opt.IsDraggable();
                    }
                    else if (item is NativeArrow arr)
                    {

                        config.position = arr.GetPosition();
                        config.size = arr.GetSize();
                        config.direction = (int)arr.GetDirection();
                        config.clickable = arr.IsClickable();
                        config.draggable = arr.IsDraggable();
                    }
                    else if (item is NativeInput inp)
                    {
                        config.position = inp.GetPosition();
                        config.size = inp.rectTransform.sizeDelta;
                        config.inputText = inp.GetText();
                        config.fontSize = inp.inputField.textComponent?.fontSize ?? 0;
                        var ph = inp.inputField.placeholder as Text;
                        config.placeholderText = ph != null ? ph.text : "";
                    }
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogError($"保存控件 {config.name} 时出错: {ex.Message}");
                    continue;
                }

                data.controls.Add(config);
            }
        }
        /// <summary>
        /// Reads NativeUIMaker_Config.json and passes each entry through
        /// UILocale.TranslateControlConfig. It then rescans, so only controls now in the external
        /// lists can be matched, by exact GameObject name and type. Entries with no match are
        /// skipped without a log line.
        /// </summary>
        private void LoadConfigFromFile()
        {
            string path = Path.Combine(PluginDirectory, "NativeUIMaker_Config.json");
            if (!File.Exists(path)) return;

            var data = JsonConvert.DeserializeObject<ConfigData>(File.ReadAllText(path));
            if (data == null) return;

            // Every entry is translated before any matching or applying begins.
            foreach (var cfg in data.controls)
                UILocale.TranslateControlConfig(cfg);

            // The scan rebuilds the external lists from the current AllInstances and leaves out
            // controls created in this window.
            ScanExternalControls();

            foreach (var cfg in data.controls)
            {
                object target = null;
                if (cfg.type == "Button")
                    target = _externalButtons.Find(b => b.gameObject.name == cfg.name);
                else if (cfg.type == "Label")
                    target = _externalLabels.Find(l => l.gameObject.name == cfg.name);
                else if (cfg.type == "Slider")
                    target = _externalSliders.Find(s => s.gameObject.name == cfg.name);
                else if (cfg.type == "Option")
                    target = _externalOptions.Find(o => o.gameObject.name == cfg.name);
                else if (cfg.type == "Arrow")
                {
                    target = _externalArrows.Find(a => a.gameObject.name == cfg.name);
                    if (target == null)
                    {
                        // Strips a trailing "_<digits>" added by name de-duplication. Example:
                        // "Arrow_2" becomes "Arrow". The first arrow of that name is left for the
                        // entry without a suffix, so the next one is taken. It is renamed to the
                        // saved name so the next lookup finds it.
                        string baseName = Regex.Replace(cfg.name, @"_\d+$", "");
                        var arr = _externalArrows.Where(a => a.gameObject.name == baseName).Skip(1).FirstOrDefault();
                        if (arr != null)
                        {
                            arr.gameObject.name = cfg.name;
                            target = arr;
                            UnityEngine.Debug.Log($"[DebugWindow] 箭头名称不匹配，已将 {baseName} 重命名为 {cfg.name}");
                        }
                    }
                }
                else if (cfg.type == "Input")
                    target = _externalInputs.Find(i => i.gameObject.name == cfg.name);

                // Entries whose control no longer exists, or whose name matches nothing, are
                // skipped.
                if (target == null) continue;

                if (target is NativeButton btn)
                {
                    // As in the page loader, the style is switched before the other setters run.
                    if ((int)btn.Style != cfg.style)
                        btn.SetStyle((ButtonStyle)cfg.style);

                    btn.SetPosition(cfg.position);
                    btn.SetSize(cfg.size.x, cfg.size.y);
                    if (!string.IsNullOrEmpty(cfg.title)) btn.SetTitle(cfg.title.Trim());
                    if (!string.IsNullOrEmpty(cfg.description)) btn.SetDescription(cfg.description.Trim());
                    btn.SetDraggable(cfg.draggable);
                    btn.SetIconOffset(cfg.iconOffset);
                    btn.SetTitleOffset(cfg.titleOffset);
                    btn.SetDescOffset(cfg.descOffset);

                    if (cfg.toggleTexts != null && cfg.toggleTexts.Length > 0)
                    {
                        btn.SetToggleTexts(cfg.toggleTexts);
                        // The saved toggle index is applied only when it lies inside the saved
                        // sequence.
                        if (cfg.toggleIndex >= 0 && cfg.toggleIndex < cfg.toggleTexts.Length)
                        {
                            btn.SetToggleIndex(cfg.toggleIndex);
                        }
                    }
                }
                else if (target is NativeLabel lbl)
                {
                    lbl.SetPosition(cfg.position);
                    lbl.SetSize(cfg.size.x, cfg.size.y);
                    if (!string.IsNullOrEmpty(cfg.labelText)) lbl.SetText(cfg.labelText.Trim());
                    // A font size of 0 or less in the file leaves the label's current size.
                    if (cfg.fontSize > 0) lbl.SetFontSize(cfg.fontSize);
                    lbl.SetColor(cfg.color);
                    lbl.SetDraggable(cfg.draggable);
                }
                else if (target is NativeSlider sld)
                {
                    if (!string.IsNullOrEmpty(cfg.labelText)) sld.SetLabel(cfg.labelText.Trim());
                    sld.SetMinMax(cfg.minValue, cfg.maxValue, cfg.wholeNumbers);
                    // The range comes before the value, and position and size are applied last,
                    // after the inner offsets and width.
                    sld.SetValueWithoutNotify(cfg.value);
                    sld.SetDraggable(cfg.draggable);
                    sld.SetSliderXOffset(cfg.sliderXOffset);
                    sld.SetSliderWidth(cfg.sliderWidth);
                    sld.SetLabelXOffset(cfg.labelXOffset);
                    sld.SetValueXOffset(cfg.valueXOffset);
                    sld.SetPosition(cfg.position);
                    sld.SetSize(cfg.size.x, cfg.size.y);
                }
                else if (target is NativeOption opt)
                {
                    opt.SetPosition(cfg.position);
                    opt.SetSize(cfg.size.x, cfg.size.y);
                    if (!string.IsNullOrEmpty(cfg.labelText)) opt.SetLabel(cfg.labelText.Trim());
                    if (!string.IsNullOrEmpty(cfg.description)) opt.SetDescription(cfg.description.Trim());
                    if (cfg.options != null && cfg.options.Length > 0)
                        opt.SetOptions(cfg.options, cfg.optionIndex);
                    opt.SetDraggable(cfg.draggable);
                }
                else if (target is NativeArrow arr)
                {
                    arr.SetPosition(cfg.position);
                    arr.SetSize(cfg.size.x, cfg.size.y);
                    arr.SetClickable(cfg.clickable, () => UnityEngine.Debug.Log(UILocale.Get("箭头被点击")));
                    arr.SetDraggable(cfg.draggable);
                }
                else if (target is NativeInput inp)
                {
                    inp.SetPosition(cfg.position);
                    inp.SetSize(cfg.size.x, cfg.size.y);
                    inp.SetText(cfg.inputText);
                    var ph = inp.inputField.placeholder as Text;
                    if (ph != null) ph.text = cfg.placeholderText;
                }
            }

            // Forces a canvas layout pass so all loaded positions and sizes take effect this
            // frame.
            Canvas.ForceUpdateCanvases();

            UnityEngine.Debug.Log($"配置加载完成，共 {data.controls.Count} 项");
        }
        /// <summary>
        /// Moves the selection under GetCurrentParent with worldPositionStays true, so it keeps its
        /// world placement during the move. It then centres anchors and pivot, re-syncs the editor,
        /// and refreshes the page snapshot when the page tab is open. It does nothing, with a log
        /// line, when there is no selection, the object is gone, or no parent is available.
        /// </summary>
        private void PinSelectedControlToTargetPage()
        {
            if (_selectedControl == null)
            {
                UnityEngine.Debug.LogWarning("[DebugWindow] 未选中任何控件，无法固定到页面");
                return;
            }

            GameObject go = GetSelectedGameObject();
            if (go == null)
            {
                UnityEngine.Debug.LogWarning("[DebugWindow] 控件的 GameObject 无效");
                return;
            }

            RectTransform targetParent = GetCurrentParent();
            if (targetParent == null)
            {
                UnityEngine.Debug.LogError("[DebugWindow] 无法获取目标父物体");
                return;
            }

            // A control already directly under the target is left alone; one deeper under it is
            // still moved up to be a direct child.
            if (go.transform.parent == targetParent)
            {
                UnityEngine.Debug.Log($"[DebugWindow] 控件 {go.name} 已经在目标页面中，无需移动");
                return;
            }

            Transform oldParent = go.transform.parent;
            go.transform.SetParent(targetParent, true);

            RectTransform rect = go.GetComponent<RectTransform>();
            if (rect != null)
            {
                // Centring anchors and pivot makes later SetPosition values relative to the new
                // parent's centre.
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
            }

            UnityEngine.Debug.Log($"[DebugWindow] 已将控件 {go.name} 从 {oldParent?.name ?? "null"} 移动到 {targetParent.name}");

            // Re-reads position and size, which are now relative to the new parent.
            UpdateEditFieldsFromControl();

            // Refreshed only when the page tab is open with a page selected, since the snapshot is
            // only shown there.
            if (_selectedTab == 2 && _selectedPage != null)
            {
                RefreshPageControlsCache();
            }
        }

        /// <summary>
        /// Runs every frame, even while the window is hidden, so F9 can always bring it back.
        /// LeftControl flips dragging on the selected control only when no IMGUI field has keyboard
        /// focus, so pressing Ctrl while typing in a field does not trigger it.
        /// </summary>
        private void Update()
        {

            if (Input.GetKeyDown(KeyCode.F9))
                _showWindow = !_showWindow;

            // GetKeyDown is true only on the frame the key goes down, so holding Ctrl flips the
            // state once.
            if (Input.GetKeyDown(KeyCode.LeftControl) && GUIUtility.keyboardControl == 0)
            {

                if (_selectedControl != null)
                {
                    bool newDraggable = false;

                    if (_selectedControl is NativeButton btn)
                    {
                        newDraggable = !btn.IsDraggable();
                        btn.SetDraggable(newDraggable);
                    }
                    else if (_selectedControl is NativeLabel lbl)
                    {
                        newDraggable = !lbl.IsDraggable();
                        lbl.SetDraggable(newDraggable);
                    }
                    else if (_selectedControl is NativeSlider sld)
                    {
                        newDraggable = !sld.IsDraggable();
                        sld.SetDraggable(newDraggable);
                    }
                    else if (_selectedControl is NativeOption opt)
                    {
                        newDraggable = !opt.IsDraggable();
                        opt.SetDraggable(newDraggable);
                    }
                    else if (_selectedControl is NativeArrow arr)
                    {
                        newDraggable = !arr.IsDraggable();
                        arr.SetDraggable(newDraggable);
                    }
                    else if (_selectedControl is NativeInput inp)
                    {
                        newDraggable = !inp.IsDraggable();
                        inp.SetDraggable(newDraggable);
                    }

                    // Re-syncs the editor after the flip, which also clears any temporary drag
                    // mode and re-publishes the drag target.
                    UpdateEditFieldsFromControl();

                    UnityEngine.Debug.Log($"[DebugWindow] 控件 {GetSelectedGameObject()?.name} 拖拽状态切换为: {(newDraggable ? "开启" : "关闭")}");
                }
                else
                {
                    UnityEngine.Debug.Log("[DebugWindow] 未选中任何控件，无法切换拖拽状态");
                }
            }
        }
    }
}
