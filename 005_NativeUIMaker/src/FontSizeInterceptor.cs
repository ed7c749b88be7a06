/*
 * Reports, once per button, the stack trace of whatever code sets a registered Text's font size to
 * something other than its button's expected size. Install patches the UnityEngine.UI
 * Text.fontSize setter with a Harmony postfix, so Postfix runs after every font size write on
 * every Text. Register and Unregister maintain the map that Postfix looks up, from each watched
 * Text to its button and a title-or-description flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine.UI;

namespace NativeUIMaker
{
    /// <summary>
    /// 追踪谁把我们 Text 的 fontSize 偷偷改了。
    /// 用 Harmony 打 Text.fontSize 的 setter postfix（精确到具体实例）：
    /// 被 Register 的 Text 一旦被设成非期望字号，立刻把写入者的完整调用栈 LogWarning。
    /// 每个按钮只报一次，不刷屏。
    /// </summary>
    [HarmonyPatch]
    internal static class FontSizeInterceptor
    {
        /// <summary>
        /// Guards Install so the setter is patched only once, even if Install is called again.
        /// </summary>
        private static bool _installed;

        /// <summary>在 Plugin 里调一次安装。</summary>
        public static void Install(Harmony harmony)
        {
            if (_installed) return;
            MethodInfo setter = AccessTools.PropertySetter(typeof(Text), "fontSize");
            if (setter == null)
            {
                ModLog.Error("[FontSizeTrace] 未找到 Text.fontSize setter，追踪未安装");
                return;
            }
            harmony.Patch(setter, postfix: new HarmonyMethod(typeof(FontSizeInterceptor), nameof(Postfix)));
            _installed = true;
            ModLog.Info("[FontSizeTrace] Text.fontSize 追踪已安装");
        }

        /// <summary>登记要追踪的 Text。</summary>
        public static void Register(NativeButton btn, Text text, bool isTitle, int expected)
        {
            if (text == null) return;
            // Registering the same Text again replaces its button and flag.
            _watched[text] = (btn, isTitle);
        }

        public static void Unregister(Text text)
        {
            if (text != null) _watched.Remove(text);
        }

        // fontSize setter 每次都会走，必须轻量：只查字典，大部分情况下立即 return
        private static void Postfix(Text __instance, int value)
        {
            if (_watched.Count == 0) return;
            if (!_watched.TryGetValue(__instance, out var info)) return;
            NativeButton btn = info.Item1;
            // Comparing the GameObject with null also catches one that Unity has destroyed.
            if (btn == null || btn.gameObject == null) return;
            int expected = btn.ExpectedFontSize;
            // An expected size of zero or less turns the check off for that button; the expected
            // value is read from the button at write time.
            if (expected <= 0 || value == expected) return;
            if (_traced.Contains(btn)) return;   // 每个按钮只报一次
            _traced.Add(btn);

            var sb = new StringBuilder();
            sb.AppendLine($"[FontSizeTrace] ★ 抓到改写者！{btn.gameObject.name} 的 {(info.Item2 ? "title" : "desc")} Text 写入 fontSize={value}（期望 {expected}）");
            sb.AppendLine("调用栈:");
            sb.Append(Environment.StackTrace);
            sb.AppendLine($"\nText 所在: '{__instance.transform.name}' 父:'{__instance.transform.parent?.name}' active={__instance.gameObject.activeInHierarchy}");
            ModLog.Warning(sb.ToString());
        }

        private static readonly Dictionary<Text, (NativeButton, bool)> _watched
            = new Dictionary<Text, (NativeButton, bool)>();
        // 已报告过的按钮
        private static readonly HashSet<NativeButton> _traced = new HashSet<NativeButton>();
    }
}
