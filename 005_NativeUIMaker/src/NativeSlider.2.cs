/*
 * Wraps a clone of the "Slider" prefab from PrefabMenuObjects as a standalone slider with a label,
 * a numeric value readout and optional dragging. Create clones the prefab and strips the menu,
 * audio, localisation, event-trigger and non-button selectable components it carries. It then
 * blanks every Text, locates the label, the Slider and the value Text, and records their starting
 * layout. The slider width override and the slider, label and value X offsets are stored in
 * fields. ApplyOffsets reapplies them on top of the recorded baselines, so repeated calls never
 * add up. The Slider's own event is replaced by one that refreshes the readout and raises
 * OnValueChanged, which the dispatcher also subscribes to.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NativeUIMaker
{
    public class NativeSlider
    {
        /// <summary>
        /// Every slider returned by Create is added here; only Destroy removes one.
        /// </summary>
        public static List<NativeSlider> AllInstances = new List<NativeSlider>();
        public GameObject gameObject { get; private set; }
        public RectTransform rectTransform { get; private set; }
        public Slider slider { get; private set; }
        public Text labelText { get; private set; }
        public Text valueText { get; private set; }

        /// <summary>
        /// Shared by all sliders; it is only loaded by SetLabel, when that method builds a fallback
        /// label.
        /// </summary>
        private static Font _cachedDefaultFont;

        private RectTransform sliderRect;
        private RectTransform labelRect;
        private RectTransform valueRect;
        
        /// <summary>
        /// Added by Create but left disabled until SetDraggable(true) is called.
        /// </summary>
        private DragHandler _dragHandler;

        /// <summary>
        /// Copies of the Slider's range settings. wholeNumbers also picks the readout format in
        /// UpdateValueDisplay.
        /// </summary>
        private float minValue;
        private float maxValue;
        private bool wholeNumbers;

        /// <summary>
        /// Offsets are added to the recorded baseline positions. A width override of 0 or less
        /// means the original width is used.
        /// </summary>
        private float sliderXOffset = 0f;
        private float sliderWidthOverride;
        private float labelXOffset = 0f;
        private float valueXOffset = 0f;
        
        /// <summary>
        /// Baseline layout, captured once in Create (and in SetLabel for a fallback label).
        /// ApplyOffsets always starts from these, so setting an offset of 10 twice still moves the
        /// element by 10, not 20.
        /// </summary>
        private Vector2 originalSliderPos;
        private Vector2 originalLabelPos;
        private Vector2 originalValuePos;
        private float originalSliderWidth;
        /// <summary>
        /// Set at the end of Create's layout capture; ApplyOffsets does nothing before that.
        /// </summary>
        private bool hasRecordedOriginal = false;

        public event System.Action<float> OnValueChanged;

        /// <summary>
        /// Logs and returns null when the prefab is missing, or when the clone has no RectTransform
        /// (that clone is destroyed first). A null parent falls back to the default parent; if that
        /// is also null, the clone stays at the scene root.
        /// </summary>
        public static NativeSlider Create(RectTransform parent = null)
        {
            if (parent == null)
            {
                parent = UIParent.GetDefaultParent();
            }

            GameObject sliderPrefab = PrefabMenuObjects.Get("Slider");
            
            if (sliderPrefab == null)
            {
                UnityEngine.Debug.LogError("[NativeSlider] 无法获取 Slider 预制体");
                return null;
            }

            GameObject obj = UnityEngine.Object.Instantiate(sliderPrefab);
            
            if (parent != null)
            {
                obj.transform.SetParent(parent, false);
            }
            
            obj.name = "NativeSlider";
            
            var ns = new NativeSlider();
            ns.gameObject = obj;
            ns.rectTransform = obj.GetComponent<RectTransform>();

            if (ns.rectTransform == null)
            {
                UnityEngine.Debug.LogError("[NativeSlider] 预制体缺少 RectTransform");
                UnityEngine.Object.Destroy(obj);
                return null;
            }

            // MenuSlider and MenuAudioSlider are looked up by type-name string. Removing them,
            // together with the audio, localisation and event-trigger components below, leaves the
            // slider driven only by this wrapper. Object.Destroy is deferred to the end of the
            // frame, so these components still exist for the rest of Create.
            var menuSlider = obj.GetComponent("MenuSlider");
            if (menuSlider != null)
            {
                UnityEngine.Object.Destroy(menuSlider);
            }

            var menuAudioSlider = obj.GetComponent("MenuAudioSlider");
            if (menuAudioSlider != null)
            {
                UnityEngine.Object.Destroy(menuAudioSlider);
            }

            var allAudioSources = obj.GetComponentsInChildren<AudioSource>(true);
            foreach (var audioSource in allAudioSources)
            {
                UnityEngine.Object.Destroy(audioSource);
            }

            var allAudioListeners = obj.GetComponentsInChildren<AudioListener>(true);
            foreach (var listener in allAudioListeners)
            {
                UnityEngine.Object.Destroy(listener);
            }

            var allLocalizeTexts = obj.GetComponentsInChildren<AutoLocalizeTextUI>(true);
            foreach (var localizeText in allLocalizeTexts)
            {
                UnityEngine.Object.Destroy(localizeText);
            }

            var allEventTriggers = obj.GetComponentsInChildren<UnityEngine.EventSystems.EventTrigger>(true);
            foreach (var trigger in allEventTriggers)
            {
                UnityEngine.Object.Destroy(trigger);
            }

            // MenuButton instances are kept; every other MenuSelectable on the clone or its
            // children is removed.
            var allMenuSelectables = obj.GetComponentsInChildren<MenuSelectable>(true);
            foreach (var sel in allMenuSelectables)
            {
                if (sel != null && !(sel is MenuButton))
                {
                    UnityEngine.Object.Destroy(sel);
                }
            }

            // Clears all inherited text, so nothing shows until SetLabel and the value readout
            // fill it in.
            var allTexts = obj.GetComponentsInChildren<Text>(true);
            foreach (var t in allTexts)
            {
                t.text = "";
            }

            // The label is the Text on the child named Menu Option Label if there is one.
            // Otherwise it is the first Text found among active objects in the hierarchy.
            Transform labelTransform = obj.transform.Find("Menu Option Label");
            if (labelTransform != null)
            {
                ns.labelText = labelTransform.GetComponent<Text>();
            }
            if (ns.labelText == null)
            {
                var allTextsInSlider = obj.GetComponentsInChildren<Text>();
                foreach (var t in allTextsInSlider)
                {
                    if (t != ns.valueText)
                    {
                        ns.labelText = t;
                        break;
                    }
                }
            }
            
            if (ns.labelText != null)
            {
                ns.labelRect = ns.labelText.rectTransform;
            }

            ns.slider = obj.GetComponentInChildren<Slider>();

            if (ns.slider != null)
            {
                ns.sliderRect = ns.slider.GetComponent<RectTransform>();
            }

            // Takes the first Text, in depth-first order, whose GameObject name contains Value.
            ns.valueText = ns.FindValueText(obj.transform);
            
            if (ns.valueText != null)
            {
                ns.valueRect = ns.valueText.rectTransform;
            }

            // Baselines for ApplyOffsets. An element that was not found keeps a zero baseline.
            if (ns.sliderRect != null)
            {
                ns.originalSliderPos = ns.sliderRect.anchoredPosition;
                ns.originalSliderWidth = ns.sliderRect.sizeDelta.x;
            }
            if (ns.labelRect != null)
            {
                ns.originalLabelPos = ns.labelRect.anchoredPosition;
            }
            if (ns.valueRect != null)
            {
                ns.originalValuePos = ns.valueRect.anchoredPosition;
            }
            ns.hasRecordedOriginal = true;

            if (ns.slider != null)
            {
                // Assigning a new SliderEvent drops every listener the prefab's Slider had,
                // including persistent ones. Value changes then reach only the readout update and
                // OnValueChanged.
                ns.slider.onValueChanged = new Slider.SliderEvent();
                ns.slider.onValueChanged.AddListener((val) => { 
                    ns.UpdateValueDisplay(val); 
                    ns.OnValueChanged?.Invoke(val);
                });
            }

            // A centred anchor and pivot with zero position place the control at the centre of its
            // parent in a 600x60 box. SetPosition and SetSize later overwrite these values
            // directly.
            if (ns.rectTransform != null)
            {
                ns.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                ns.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                ns.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                ns.rectTransform.anchoredPosition = Vector2.zero;
                ns.rectTransform.sizeDelta = new Vector2(600f, 60f);
            }

            var dragHandler = obj.AddComponent<DragHandler>();
            dragHandler.enabled = false;
            ns._dragHandler = dragHandler;

            ns.ApplyOffsets();

            // The range fields are read back from the Slider. The readout is filled once here,
            // because no value change has fired yet to do it.
            if (ns.slider != null)
            {
                ns.minValue = ns.slider.minValue;
                ns.maxValue = ns.slider.maxValue;
                ns.wholeNumbers = ns.slider.wholeNumbers;
                ns.UpdateValueDisplay(ns.slider.value);
            }

            // Activates the clone whatever the prefab's active state was.
            obj.SetActive(true);
            
            AllInstances.Add(ns);
            
            // Subscribes a dispatcher handler to OnValueChanged, so every value change is also
            // raised as a global OnNativeUIEvent.
            NativeUIEventDispatcher.RegisterControl(ns);

            return ns;
        }

        /// <summary>
        /// Searches depth first: each child is tested, then its whole subtree, before the next
        /// sibling. Any name containing Value matches. A matching child with no Text is searched
        /// into rather than returned.
        /// </summary>
        private Text FindValueText(Transform root)
        {
            foreach (Transform child in root)
            {
                if (child.name.EndsWith("Value") || child.name.Contains("Value"))
                {
                    Text txt = child.GetComponent<Text>();
                    if (txt != null) return txt;
                }
                Text found = FindValueText(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Shows zero decimals for whole-number sliders and one otherwise, so 3.46 is shown as 3 or
        /// as 3.5. Formatting uses the current culture's decimal separator.
        /// </summary>
        private void UpdateValueDisplay(float val)
        {
            if (valueText == null) return;
            
            if (wholeNumbers)
            {
                valueText.text = val.ToString("F0");
            }
            else
            {
                valueText.text = val.ToString("F1");
            }
        }

        /// <summary>
        /// Reapplies the width and all three X offsets from the baselines; Y positions always stay
        /// at their baselines. For example, a slider baseline of (100, 0) with sliderXOffset -20
        /// becomes (80, 0).
        /// </summary>
        private void ApplyOffsets()
        {
            if (!hasRecordedOriginal) return;
            
            if (sliderRect != null)
            {
                if (sliderWidthOverride > 0f)
                {
                    sliderRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, sliderWidthOverride);
                }
                else
                {
                    sliderRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, originalSliderWidth);
                }
                sliderRect.anchoredPosition = originalSliderPos + new Vector2(sliderXOffset, 0f);
            }
            
            if (labelRect != null)
            {
                labelRect.anchoredPosition = originalLabelPos + new Vector2(labelXOffset, 0f);
            }
            
            if (valueRect != null)
            {
                valueRect.anchoredPosition = originalValuePos + new Vector2(valueXOffset, 0f);
            }
        }

        /// <summary>
        /// Setting goes through the Slider, which clamps the value to its range, rounds it when
        /// wholeNumbers is on, and fires OnValueChanged when the value changes. Reading returns 0
        /// when no Slider was found.
        /// </summary>
        public float Value
        {
            get => slider != null ? slider.value : 0f;
            set
            {
                if (slider != null)
                {
                    slider.value = value;
                }
            }
        }

        /// <summary>
        /// Updates the Slider without firing its event, then refreshes the readout by hand, because
        /// the Slider's listener is the usual path to UpdateValueDisplay.
        /// </summary>
        public void SetValueWithoutNotify(float value)
        {
            if (slider != null)
            {
                slider.SetValueWithoutNotify(value);
                UpdateValueDisplay(value);
            }
        }

        /// <summary>
        /// Stores the range even when there is no Slider. On the Slider, changing min or max makes
        /// it re-clamp its current value, which can fire its change event and so OnValueChanged.
        /// </summary>
        public void SetMinMax(float min, float max, bool whole = true)
        {
            minValue = min;
            maxValue = max;
            wholeNumbers = whole;
            if (slider != null)
            {
                slider.minValue = min;
                slider.maxValue = max;
                slider.wholeNumbers = whole;
            }
        }

        /// <summary>
        /// If Create found no label, this builds one as a direct child: built-in Arial, 30 points,
        /// left-aligned. Its default position is recorded as its baseline so that labelXOffset
        /// applies to it.
        /// </summary>
        public void SetLabel(string text)
        {
            if (labelText != null)
            {
                labelText.text = text;
            }
            else
            {
                GameObject labelGo = new GameObject("Label");
                labelGo.transform.SetParent(gameObject.transform, false);
                labelText = labelGo.AddComponent<Text>();
                labelText.text = text;
                
                if (_cachedDefaultFont == null)
                    _cachedDefaultFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
                
                labelText.font = _cachedDefaultFont;
                labelText.fontSize = 30;
                labelText.alignment = TextAnchor.MiddleLeft;
                labelRect = labelText.rectTransform;
                originalLabelPos = labelRect.anchoredPosition;
            }
            ApplyOffsets();
        }

        /// <summary>
        /// Returns an empty string, not null, when there is no label.
        /// </summary>
        public string GetLabel()
        {
            return labelText?.text ?? "";
        }

        /// <summary>
        /// The same as subscribing to OnValueChanged directly; removing a listener that was never
        /// added has no effect.
        /// </summary>
        public void AddValueChangedListener(System.Action<float> listener)
        {
            OnValueChanged += listener;
        }

        public void RemoveValueChangedListener(System.Action<float> listener)
        {
            OnValueChanged -= listener;
        }

        public void SetSliderXOffset(float offset)
        {
            sliderXOffset = offset;
            ApplyOffsets();
        }

        public float GetSliderXOffset()
        {
            return sliderXOffset;
        }

        public void SetSliderWidth(float width)
        {
            sliderWidthOverride = width;
            ApplyOffsets();
        }

        public float GetSliderWidth()
        {
            return sliderWidthOverride;
        }

        public void SetLabelXOffset(float offset)
        {
            labelXOffset = offset;
            ApplyOffsets();
        }

        public float GetLabelXOffset()
        {
            return labelXOffset;
        }

        public void SetValueXOffset(float offset)
        {
            valueXOffset = offset;
            ApplyOffsets();
        }

        public float GetValueXOffset()
        {
            return valueXOffset;
        }

        /// <summary>
        /// Only switches the DragHandler component that Create added; the dragging behaviour comes
        /// from DragHandler itself.
        /// </summary>
        public void SetDraggable(bool draggable)
        {
            if (_dragHandler != null)
                _dragHandler.enabled = draggable;
        }

        public bool IsDraggable()
        {
            return _dragHandler != null && _dragHandler.enabled;
        }

        /// <summary>
        /// Position and size act on the outer RectTransform, which Create centres by anchor and
        /// pivot, so pos is measured from the centre of the parent.
        /// </summary>
        public void SetPosition(Vector2 pos)
        {
            if (rectTransform != null)
                rectTransform.anchoredPosition = pos;
        }

        public Vector2 GetPosition()
        {
            return rectTransform != null ? rectTransform.anchoredPosition : Vector2.zero;
        }

        public void SetSize(float w, float h)
        {
            if (rectTransform != null)
                rectTransform.sizeDelta = new Vector2(w, h);
        }

        public Vector2 GetSize()
        {
            return rectTransform != null ? rectTransform.sizeDelta : Vector2.zero;
        }

        /// <summary>
        /// Show and Hide only toggle the active state; unlike NativePage, there is no CanvasGroup
        /// involved.
        /// </summary>
        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Object.Destroy takes effect at the end of the frame, but the instance leaves
        /// AllInstances at once.
        /// </summary>
        public void Destroy()
        {
            AllInstances.Remove(this);
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
