/*
 * Funnels interactions from every native control type into one static event. Each RegisterControl
 * overload subscribes to a control's own click or change event and re-raises it as
 * OnNativeUIEvent. The NativeUIEventArgs name the control, give its kind as a string and carry the
 * new value. The sender argument is always null, so handlers identify the control through Source.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace NativeUIMaker
{
    /// <summary>
    /// UI 事件数据
    /// </summary>
    public class NativeUIEventArgs : EventArgs
    {
        /// <summary>控件名称</summary>
        public string ControlName { get; set; }
        /// <summary>控件类型 (Button, Slider, Option, Input)</summary>
        public string ControlType { get; set; }
        /// <summary>事件类型 (Click, ValueChanged, OptionChanged)</summary>
        public NativeUIEventType EventType { get; set; }
        /// <summary>事件附加数据（滑块值、选项索引、输入文本等）</summary>
        public object Value { get; set; }
        /// <summary>控件实例引用</summary>
        public object Source { get; set; }
    }

    /// <summary>
    /// 统一事件分发器
    /// </summary>
    public static class NativeUIEventDispatcher
    {
        /// <summary>统一事件中心，所有控件交互事件通过此事件广播</summary>
        public static event EventHandler<NativeUIEventArgs> OnNativeUIEvent;

        /// <summary>注册按钮事件</summary>
        public static void RegisterControl(NativeButton btn)
        {
            // Null controls are ignored. Registering the same control twice makes every click
            // broadcast twice.
            if (btn == null) return;
            btn.OnClick += () =>
            {
                // The name is read from the GameObject when the event fires, so a later rename is
                // reflected; click events leave Value null.
                OnNativeUIEvent?.Invoke(null, new NativeUIEventArgs
                {
                    ControlName = btn.gameObject.name,
                    ControlType = "Button",
                    EventType = NativeUIEventType.Click,
                    Source = btn
                });
            };
        }

        /// <summary>注册滑块事件</summary>
        public static void RegisterControl(NativeSlider slider)
        {
            if (slider == null) return;
            // The float is boxed into Value; NativeSlider.Create makes this call itself for each
            // slider.
            slider.OnValueChanged += (val) =>
            {
                OnNativeUIEvent?.Invoke(null, new NativeUIEventArgs
                {
                    ControlName = slider.gameObject.name,
                    ControlType = "Slider",
                    EventType = NativeUIEventType.ValueChanged,
                    Value = val,
                    Source = slider
                });
            };
        }

        /// <summary>注册选项控件事件</summary>
        public static void RegisterControl(NativeOption opt)
        {
            if (opt == null) return;
            // Value holds whatever argument OnOptionChanged supplies.
            opt.OnOptionChanged += (idx) =>
            {
                OnNativeUIEvent?.Invoke(null, new NativeUIEventArgs
                {
                    ControlName = opt.gameObject.name,
                    ControlType = "Option",
                    EventType = NativeUIEventType.OptionChanged,
                    Value = idx,
                    Source = opt
                });
            };
        }

        /// <summary>注册输入框事件</summary>
        public static void RegisterControl(NativeInput inp)
        {
            if (inp == null) return;
            // Inputs reuse the ValueChanged type; ControlType "Input" separates them from sliders,
            // and Value is the text.
            inp.OnTextChanged += (text) =>
            {
                OnNativeUIEvent?.Invoke(null, new NativeUIEventArgs
                {
                    ControlName = inp.gameObject.name,
                    ControlType = "Input",
                    EventType = NativeUIEventType.ValueChanged,
                    Value = text,
                    Source = inp
                });
            };
        }

        /// <summary>初始化事件分发器</summary>
        public static void Initialize()
        {
        }
    }
}
