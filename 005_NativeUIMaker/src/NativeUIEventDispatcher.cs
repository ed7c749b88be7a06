/*
 * Funnels events from the individual control wrappers into one static OnNativeUIEvent. Each
 * RegisterControl overload subscribes a lambda to that control's own event. When the event fires,
 * the lambda builds a NativeUIEventArgs with the control's GameObject name, a fixed type string,
 * the event kind and any value, and raises the shared event with a null sender. Registering the
 * same control twice subscribes twice, so each change is then reported twice.
 */
using System;
using UnityEngine;

namespace NativeUIMaker
{
    public static class NativeUIEventDispatcher
    {
        /// <summary>
        /// The sender is always null; the wrapper that raised the event is in args.Source.
        /// </summary>
        public static event EventHandler<NativeUIEventArgs> OnNativeUIEvent;

        public static void RegisterControl(NativeButton btn)
        {
            if (btn == null) return;
            // The name is read when the event fires, not at registration, so renaming the
            // GameObject later changes what is reported.
            btn.OnClick += () => 
                OnNativeUIEvent?.Invoke(null, new NativeUIEventArgs 
                { 
                    ControlName = btn.gameObject.name,
                    ControlType = "Button",
                    EventType = NativeUIEventType.Click,
                    Source = btn
                });
        }

        public static void RegisterControl(NativeSlider slider)
        {
            if (slider == null) return;
            slider.OnValueChanged += (val) => 
                OnNativeUIEvent?.Invoke(null, new NativeUIEventArgs 
                { 
                    ControlName = slider.gameObject.name,
                    ControlType = "Slider",
                    EventType = NativeUIEventType.ValueChanged,
                    Value = val,
                    Source = slider
                });
        }

        public static void RegisterControl(NativeOption opt)
        {
            if (opt == null) return;
            // Value carries the index that OnOptionChanged passed, boxed.
            opt.OnOptionChanged += (idx) => 
                OnNativeUIEvent?.Invoke(null, new NativeUIEventArgs 
                { 
                    ControlName = opt.gameObject.name,
                    ControlType = "Option",
                    EventType = NativeUIEventType.OptionChanged,
                    Value = idx,
                    Source = opt
                });
        }

        public static void RegisterControl(NativeInput inp)
        {
            if (inp == null) return;
            // Shares the ValueChanged kind with sliders, so handlers tell the two apart by
            // ControlType or Source. Value here is the new text.
            inp.OnTextChanged += (text) => 
                OnNativeUIEvent?.Invoke(null, new NativeUIEventArgs 
                { 
                    ControlName = inp.gameObject.name,
                    ControlType = "Input",
                    EventType = NativeUIEventType.ValueChanged,
                    Value = text,
                    Source = inp
                });
        }

        /// <summary>
        /// Has no body; calling it changes nothing, since each control subscribes through
        /// RegisterControl.
        /// </summary>
        public static void Initialize()
        {
        }
    }
}
