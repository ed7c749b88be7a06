/*
 * Wraps the UI manager, page registry, debug window and event dispatcher behind one static facade
 * keyed by page and component names. Initialize stores the config path and runs the real setup
 * either at once or when the UI-ready event fires. Component lookups find a page by GameObject
 * name and then search its hierarchy depth-first. The Get/Set helpers turn a missing page or
 * component into a silent no-op or a default value. The debug window is reached by reflection on
 * its private members, with the lookups cached in static fields.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace NativeUIMaker
{
   /// <summary>
   /// NativeUIMaker 统一 API
   /// 提供便捷的方法来控制游戏原生 UI
   /// </summary>
   public static class NativeUIMakerAPI
   {
      // ========== 初始化 ==========

      private static bool _initialized = false;
      /// <summary>
      /// Kept so that deferred initialization and ReloadUI both reuse the path given to Initialize.
      /// </summary>
      private static string _configPath;
      /// <summary>
      /// Resolved on first use and cached. It stays null if no such private field exists, and then
      /// the lookup is repeated on every call.
      /// </summary>
      private static FieldInfo _showWindowField;
      private static MethodInfo _saveConfigMethod;

      /// <summary>
      /// 初始化 UI 系统（必须调用）
      /// </summary>
      /// <param name="configPath">配置文件路径</param>
      public static void Initialize(string configPath)
      {
         // _initialized only becomes true inside DoInitialize. Calls made before the UI is ready
         // therefore pass this check, each overwriting _configPath and adding another handler;
         // DoInitialize's own guard stops the extra handlers from initializing twice.
         if (_initialized) return;
         if (string.IsNullOrEmpty(configPath))
            throw new ArgumentException("configPath cannot be null or empty");

         _configPath = configPath;

         if (UIManagerEx.IsUIReady)
         {
            DoInitialize();
         }
         else
         {
            // Setup is deferred until the ready event fires, and it then uses whatever _configPath
            // holds at that moment.
            UIManagerEx.OnUIReady += () => DoInitialize();
         }
      }

      private static void DoInitialize()
      {
         if (_initialized) return;
         UIManagerEx.InitializeUI(_configPath);
         // The flag is set only after InitializeUI returns, so if that call throws, a later
         // Initialize or ready event can retry.
         _initialized = true;
      }

      // ========== UI 状态 ==========

      /// <summary>UI系统是否已就绪</summary>
      public static bool IsUIReady => UIManagerEx.IsUIReady;

      // ========== 页面控制 ==========

      /// <summary>显示指定页面</summary>
      public static void ShowPage(string pageName)
      {
         // ShowPage throws when the UI is not ready, while HidePage and HideAllPages just return.
         if (!IsUIReady)
            throw new InvalidOperationException("UI not ready, call Initialize first");
         UIManagerEx.ShowPage(pageName);
      }

      /// <summary>隐藏指定页面</summary>
      public static void HidePage(string pageName)
      {
         if (!IsUIReady) return;
         UIManagerEx.HidePage(pageName);
      }

      /// <summary>隐藏所有页面</summary>
      public static void HideAllPages()
      {
         if (!IsUIReady) return;
         // Hides every registered page instance, not only those shown through ShowPage.
         foreach (var page in NativePage.AllInstances)
            page.Hide();
      }

      /// <summary>获取当前显示的页面</summary>
      public static NativePage GetCurrentPage()
      {
         // No readiness check here; the result comes straight from UIManagerEx.
         return UIManagerEx.GetCurrentPage();
      }

      // ========== 组件查找 ==========

      /// <summary>获取按钮组件</summary>
      public static NativeButton GetButton(string pageName, string buttonName)
      {
         // When several pages share a name, the first in AllInstances wins. The component is then
         // searched for anywhere beneath that page.
         var page = NativePage.AllInstances.FirstOrDefault(p => p.gameObject.name == pageName);
         if (page == null) return null;

         var child = FindChildByName(page.gameObject.transform, buttonName);
         // Returns null both when no object has that name and when the named object lacks the
         // component.
         return child?.GetComponent<NativeButton>();
      }

      /// <summary>获取标签组件</summary>
      public static NativeLabel GetLabel(string pageName, string labelName)
      {
         var page = NativePage.AllInstances.FirstOrDefault(p => p.gameObject.name == pageName);
         if (page == null) return null;

         var child = FindChildByName(page.gameObject.transform, labelName);
         return child?.GetComponent<NativeLabel>();
      }

      /// <summary>获取滑块组件</summary>
      public static NativeSlider GetSlider(string pageName, string sliderName)
      {
         var page = NativePage.AllInstances.FirstOrDefault(p => p.gameObject.name == pageName);
         if (page == null) return null;

         var child = FindChildByName(page.gameObject.transform, sliderName);
         return child?.GetComponent<NativeSlider>();
      }

      /// <summary>获取选项组件</summary>
      public static NativeOption GetOption(string pageName, string optionName)
      {
         var page = NativePage.AllInstances.FirstOrDefault(p => p.gameObject.name == pageName);
         if (page == null) return null;

         var child = FindChildByName(page.gameObject.transform, optionName);
         return child?.GetComponent<NativeOption>();
      }

      /// <summary>获取箭头组件</summary>
      public static NativeArrow GetArrow(string pageName, string arrowName)
      {
         var page = NativePage.AllInstances.FirstOrDefault(p => p.gameObject.name == pageName);
         if (page == null) return null;

         var child = FindChildByName(page.gameObject.transform, arrowName);
         return child?.GetComponent<NativeArrow>();
      }

      /// <summary>获取输入框组件</summary>
      public static NativeInput GetInput(string pageName, string inputName)
      {
         var page = NativePage.AllInstances.FirstOrDefault(p => p.gameObject.name == pageName);
         if (page == null) return null;

         var child = FindChildByName(page.gameObject.transform, inputName);
         return child?.GetComponent<NativeInput>();
      }

      // ========== 便捷设置 ==========

      /// <summary>设置按钮标题</summary>
      public static void SetButtonTitle(string pageName, string buttonName, string title)
      {
         var button = GetButton(pageName, buttonName);
         button?.SetTitle(title);
      }

      /// <summary>设置滑块值</summary>
      public static void SetSliderValue(string pageName, string sliderName, float value)
      {
         var slider = GetSlider(pageName, sliderName);
         if (slider != null) slider.Value = value;
      }

      /// <summary>设置选项索引</summary>
      public static void SetOptionIndex(string pageName, string optionName, int index)
      {
         var option = GetOption(pageName, optionName);
         // The index goes through SetValueWithoutNotify rather than a setter, unlike the slider's
         // Value property.
         option?.SetValueWithoutNotify(index);
      }

      /// <summary>设置输入框文本</summary>
      public static void SetInputText(string pageName, string inputName, string text)
      {
         var input = GetInput(pageName, inputName);
         input?.SetText(text);
      }

      /// <summary>获取按钮标题</summary>
      public static string GetButtonTitle(string pageName, string buttonName)
      {
         var button = GetButton(pageName, buttonName);
         return button?.GetTitle();
      }

      /// <summary>获取滑块值</summary>
      public static float GetSliderValue(string pageName, string sliderName)
      {
         var slider = GetSlider(pageName, sliderName);
         // A missing slider reads as 0f, which cannot be told apart from a slider actually at
         // zero.
         return slider?.Value ?? 0f;
      }

      /// <summary>获取选项索引</summary>
      public static int GetOptionIndex(string pageName, string optionName)
      {
         var option = GetOption(pageName, optionName);
         // -1 signals a missing option; GetOptionValue and GetInputText fall back to "" while
         // GetButtonTitle can return null.
         return option?.GetCurrentIndex() ?? -1;
      }

      /// <summary>获取选项当前值</summary>
      public static string GetOptionValue(string pageName, string optionName)
      {
         var option = GetOption(pageName, optionName);
         return option?.GetCurrentValue() ?? "";
      }

      /// <summary>获取输入框文本</summary>
      public static string GetInputText(string pageName, string inputName)
      {
         var input = GetInput(pageName, inputName);
         return input?.GetText() ?? "";
      }

      // ========== 调试窗口 API ==========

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

      // ========== 内部工具 ==========

      private static void SetDebugWindowVisible(bool visible)
      {
         var instance = DebugWindow.Instance;
         // Without a debug window instance, both show and hide do nothing.
         if (instance == null) return;

         if (_showWindowField == null)
            _showWindowField = typeof(DebugWindow).GetField("_showWindow", BindingFlags.NonPublic | BindingFlags.Instance);

         // Writes the private _showWindow flag directly, bypassing any public path on DebugWindow.
         _showWindowField?.SetValue(instance, visible);
      }

      /// <summary>重新加载UI配置（需要先Initialize）</summary>
      public static void ReloadUI()
      {
         if (!_initialized)
            throw new InvalidOperationException("Not initialized");
         // Reruns InitializeUI with the stored path without checking IsUIReady.
         UIManagerEx.InitializeUI(_configPath);
      }

      /// <summary>保存当前配置到文件</summary>
      public static void SaveCurrentConfig()
      {
         var instance = DebugWindow.Instance;
         if (instance == null) return;

         if (_saveConfigMethod == null)
            _saveConfigMethod = typeof(DebugWindow).GetMethod("SaveConfigToFile", BindingFlags.NonPublic | BindingFlags.Instance);

         // A null argument array invokes the method as parameterless; when the method is not
         // found, nothing happens.
         _saveConfigMethod?.Invoke(instance, null);
      }

      // ========== 事件 ==========

      /// <summary>全局UI事件（订阅以监听任意UI组件的交互）</summary>
      public static event EventHandler<NativeUIEventArgs> OnUIEvent
      {
         // The event keeps no handlers itself; subscriptions live on
         // NativeUIEventDispatcher.OnNativeUIEvent.
         add => NativeUIEventDispatcher.OnNativeUIEvent += value;
         remove => NativeUIEventDispatcher.OnNativeUIEvent -= value;
      }

      // ========== 内部工具 ==========

      private static GameObject FindChildByName(Transform parent, string name)
      {
         // Pre-order depth-first search that checks the node itself first. For example, if a page
         // named "Main" is searched for "Main", the page root is returned. If children A and B
         // both contain an "OK", A's whole subtree is searched before B, so A's match wins.
         if (parent.name == name) return parent.gameObject;
         foreach (Transform child in parent)
         {
            var found = FindChildByName(child, name);
            if (found != null) return found;
         }
         return null;
      }
   }
}
