/*
 * Static entry point for other mods, built on UIManagerEx, the page and control instance lists,
 * the event dispatcher and the debug window. Initialize must come first: it records the config
 * path and runs UIManagerEx.InitializeUI at once if the UI or the templates are ready, or
 * otherwise when NativeUIMakerMod raises OnTemplatesReady. Controls are reached by page name and
 * control name, resolved by walking the page hierarchy and matching the object found against that
 * control type's AllInstances list. Getters return neutral defaults when something is missing,
 * while ShowPage and ReloadUI throw when called too early.
 */
using System;
using UnityEngine;

namespace NativeUIMaker
{
    /// <summary>
    /// NativeUIMaker 外部调用 API - 供其他 Mod 使用
    /// 其他 Mod 调用示例：
    ///   // 1. 初始化（传入 config 路径）
    ///   NativeUIMakerAPI.Initialize(@"部署路径/NativeUIConfig.json");
    ///   // 2. 注册事件
    ///   NativeUIMakerAPI.OnUIEvent += (s, e) => { Debug.Log($"{e.ControlName} : {e.EventType}"); };
    ///   // 3. 操作 UI
    ///   NativeUIMakerAPI.ShowPage("野绘菠衣创建");
    ///   NativeUIMakerAPI.SetInputText("野绘菠衣创建", "CharacterPathInput", "Mods/MyMod/Character");
    ///   NativeUIMakerAPI.HidePage("野绘菠衣创建");
    /// </summary>
    public static class NativeUIMakerAPI
    {
        /// <summary>
        /// Set only after InitializeUI has run; from then on Initialize is ignored, even with a
        /// different path.
        /// </summary>
        private static bool _initialized = false;
        private static string _configPath;

        public static void Initialize(string configPath)
        {
            if (_initialized) return;
            // Checked after the initialized guard and before anything is stored, so an empty path
            // throws and leaves the stored path as it was.
            if (string.IsNullOrEmpty(configPath))
                throw new ArgumentException("configPath cannot be null or empty");
            _configPath = configPath;

            // Either readiness flag is enough to build immediately.
            if (UIManagerEx.IsUIReady || NativeUIMakerMod.TemplatesReady)
            {
                DoInitialize();
            }
            else
            {
                // Each call made before the title menu's templates exist queues another handler
                // and overwrites _configPath. The first handler to run initializes with the last
                // stored path, and the rest stop at the guard in DoInitialize.
                NativeUIMakerMod.OnTemplatesReady += () => DoInitialize();
            }
        }

        private static void DoInitialize()
        {
            if (_initialized) return;
            // The flag is set only after InitializeUI returns; if that call throws, the flag stays
            // false and a later Initialize can try again.
            UIManagerEx.InitializeUI(_configPath);
            _initialized = true;
        }

        public static bool IsUIReady => UIManagerEx.IsUIReady;

        public static void ShowPage(string pageName)
        {
            // Showing a page too early throws, whereas the hide methods below quietly do nothing.
            if (!IsUIReady) throw new InvalidOperationException("UI not ready, call Initialize first");
            UIManagerEx.ShowPage(pageName);
        }

        public static void HidePage(string pageName)
        {
            if (!IsUIReady) return;
            UIManagerEx.HidePage(pageName);
        }

        /// <summary>隐藏所有自建 NativeUI 页面</summary>
        public static void HideAllPages()
        {
            if (!IsUIReady) return;
            // Hides every NativePage in AllInstances, not only the current page.
            foreach (var p in NativePage.AllInstances)
                p.Hide();
        }

        public static NativePage GetCurrentPage()
        {
            // Unlike the page methods, there is no readiness check here; the result comes straight
            // from UIManagerEx.
            return UIManagerEx.GetCurrentPage();
        }

        /// <summary>获取指定页面的按钮控件</summary>
        public static NativeButton GetButton(string pageName, string buttonName)
        {
            // Pages are matched by GameObject name, and with duplicate names the first listed
            // wins. The control search is depth-first from the page root, includes inactive
            // children and stops at the first name match. The wrappers are not components, so the
            // control is the one in AllInstances on that object, or null if there is none.
            var page = System.Linq.Enumerable.FirstOrDefault(NativePage.AllInstances,
                p => p.gameObject.name == pageName);
            if (page == null) return null;
            return FindChildByName(page.gameObject.transform, buttonName) is GameObject go ? NativeButton.AllInstances.Find(c => c.gameObject == go) : null;
        }

        /// <summary>获取指定页面的文本标签</summary>
        public static NativeLabel GetLabel(string pageName, string labelName)
        {
            var page = System.Linq.Enumerable.FirstOrDefault(NativePage.AllInstances,
                p => p.gameObject.name == pageName);
            if (page == null) return null;
            return FindChildByName(page.gameObject.transform, labelName) is GameObject go ? NativeLabel.AllInstances.Find(c => c.gameObject == go) : null;
        }

        /// <summary>获取指定页面的滑块控件</summary>
        public static NativeSlider GetSlider(string pageName, string sliderName)
        {
            // Uses the same lookup as GetButton, matched against the NativeSlider.AllInstances
            // list that NativeSlider.Create fills.
            var page = System.Linq.Enumerable.FirstOrDefault(NativePage.AllInstances,
                p => p.gameObject.name == pageName);
            if (page == null) return null;
            return FindChildByName(page.gameObject.transform, sliderName) is GameObject go ? NativeSlider.AllInstances.Find(c => c.gameObject == go) : null;
        }

        /// <summary>获取指定页面的选项控件</summary>
        public static NativeOption GetOption(string pageName, string optionName)
        {
            var page = System.Linq.Enumerable.FirstOrDefault(NativePage.AllInstances,
                p => p.gameObject.name == pageName);
            if (page == null) return null;
            return FindChildByName(page.gameObject.transform, optionName) is GameObject go ? NativeOption.AllInstances.Find(c => c.gameObject == go) : null;
        }

        /// <summary>获取指定页面的箭头控件</summary>
        public static NativeArrow GetArrow(string pageName, string arrowName)
        {
            var page = System.Linq.Enumerable.FirstOrDefault(NativePage.AllInstances,
                p => p.gameObject.name == pageName);
            if (page == null) return null;
            return FindChildByName(page.gameObject.transform, arrowName) is GameObject go ? NativeArrow.AllInstances.Find(c => c.gameObject == go) : null;
        }

        /// <summary>获取指定页面的输入框控件</summary>
        public static NativeInput GetInput(string pageName, string inputName)
        {
            var page = System.Linq.Enumerable.FirstOrDefault(NativePage.AllInstances,
                p => p.gameObject.name == pageName);
            if (page == null) return null;
            return FindChildByName(page.gameObject.transform, inputName) is GameObject go ? NativeInput.AllInstances.Find(c => c.gameObject == go) : null;
        }

        // ──────────── 便捷操作 ────────────

        /// <summary>设置按钮标题</summary>
        public static void SetButtonTitle(string pageName, string buttonName, string title)
            => GetButton(pageName, buttonName)?.SetTitle(title);

        /// <summary>设置滑块值</summary>
        public static void SetSliderValue(string pageName, string sliderName, float value)
        {
            var s = GetSlider(pageName, sliderName);
            // Assigning Value goes through the slider's change event, so listeners and the
            // dispatcher see the new value; a slider that is not found is skipped.
            if (s != null) s.Value = value;
        }

        /// <summary>设置选项控件当前索引</summary>
        public static void SetOptionIndex(string pageName, string optionName, int index)
            => GetOption(pageName, optionName)?.SetValueWithoutNotify(index);

        /// <summary>设置输入框文本</summary>
        public static void SetInputText(string pageName, string inputName, string text)
            => GetInput(pageName, inputName)?.SetText(text);

        /// <summary>获取按钮标题</summary>
        public static string GetButtonTitle(string pageName, string buttonName)
            => GetButton(pageName, buttonName)?.GetTitle();

        /// <summary>获取滑块值</summary>
        public static float GetSliderValue(string pageName, string sliderName)
        {
            var s = GetSlider(pageName, sliderName);
            // A missing slider reads as 0, which cannot be told apart from a real 0.
            return s != null ? s.Value : 0f;
        }

        /// <summary>获取选项控件当前索引</summary>
        public static int GetOptionIndex(string pageName, string optionName)
        {
            var o = GetOption(pageName, optionName);
            // -1 marks a missing option.
            return o != null ? o.GetCurrentIndex() : -1;
        }

        /// <summary>获取选项控件当前值字符串</summary>
        public static string GetOptionValue(string pageName, string optionName)
        {
            var o = GetOption(pageName, optionName);
            // A missing option gives an empty string; GetInputText below does the same for inputs.
            return o != null ? o.GetCurrentValue() : "";
        }

        /// <summary>获取输入框文本</summary>
        public static string GetInputText(string pageName, string inputName)
        {
            var i = GetInput(pageName, inputName);
            return i != null ? i.GetText() : "";
        }

        /// <summary>显示调试窗口</summary>
        public static void ShowDebugWindow()
        {
            SetDebugWindowVisible(true);
        }

        /// <summary>隐藏调试窗口</summary>
        public static void HideDebugWindow()
        {
            SetDebugWindowVisible(false);
        }

        /// <summary>
        /// Cached after the first successful lookup; while it is still null, each call tries the
        /// lookup again.
        /// </summary>
        private static System.Reflection.FieldInfo _showWindowField;
        private static void SetDebugWindowVisible(bool visible)
        {
            var dw = DebugWindow.Instance;
            if (dw == null) return;
            if (_showWindowField == null)
                _showWindowField = typeof(DebugWindow).GetField("_showWindow",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Sets the private _showWindow field by reflection; with no DebugWindow instance, or
            // no such field, nothing happens.
            _showWindowField?.SetValue(dw, visible);
        }

        /// <summary>重新加载配置并重新构建所有 UI 页面</summary>
        public static void ReloadUI()
        {
            // Reloading needs the stored config path, so it throws until initialization has
            // completed.
            if (!_initialized) throw new InvalidOperationException("Not initialized");
            // The old pages go with their controls; ResetUI lets InitializeUI run again.
            foreach (var p in NativePage.AllInstances) if (p?.gameObject != null) UnityEngine.Object.Destroy(p.gameObject);
            UIManagerEx.ResetUI();
            UIManagerEx.InitializeUI(_configPath);
        }

        private static System.Reflection.MethodInfo _saveConfigMethod;

        /// <summary>通过调试窗口保存当前配置到文件</summary>
        public static void SaveCurrentConfig()
        {
            var dw = DebugWindow.Instance;
            if (dw == null) return;
            if (_saveConfigMethod == null)
                _saveConfigMethod = typeof(DebugWindow).GetMethod("SaveConfigToFile",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Calls the private SaveConfigToFile method with no arguments, found and cached the
            // same way as _showWindow; without a debug window, nothing is saved.
            _saveConfigMethod?.Invoke(dw, null);
        }

        // ──────────── 事件 ────────────

        /// <summary>UI 事件总线 - 所有控件交互事件通过此事件广播</summary>
        public static event EventHandler<NativeUIEventArgs> OnUIEvent
        {
            // Forwards to the dispatcher's event, so handlers added here or there share one
            // invocation list and receive every control's broadcast, with a null sender.
            add => NativeUIEventDispatcher.OnNativeUIEvent += value;
            remove => NativeUIEventDispatcher.OnNativeUIEvent -= value;
        }

        private static GameObject FindChildByName(Transform parent, string name)
        {
            // The node itself is tested before its children, so a control name equal to the page's
            // own name resolves to the page root, which no control list holds; the getters then
            // return null.
            if (parent.name == name) return parent.gameObject;
            foreach (Transform child in parent)
            {
                var r = FindChildByName(child, name);
                if (r != null) return r;
            }
            return null;
        }
    }
}
