/*
 * Clones the game's settings-menu slider prefab into a standalone slider control that can be
 * repositioned. Create instantiates the prefab and strips its audio, localization and menu
 * components. It then finds the label, value text and Slider inside the clone, records their
 * original layout, and rewires the slider's change event to refresh the value text and raise
 * OnValueChanged. ApplyOffsets is the one layout routine; the size, offset, width, gap and label
 * setters and the value display all call it, and it does nothing until Create has recorded the
 * original positions. Each created instance is added to the static AllInstances list, which the
 * API's lookups search, and is registered with NativeUIEventDispatcher.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NativeUIMaker
{
    /// <summary>
    /// A plain wrapper around the cloned GameObject, not a component itself, so it is found again
    /// only through AllInstances.
    /// </summary>
    public class NativeSlider
    {
        public GameObject gameObject { get; private set; }
        public RectTransform rectTransform { get; private set; }
        public Slider slider { get; private set; }
        public Text labelText { get; private set; }
        public Text valueText { get; private set; }

        /// <summary>
        /// Raised by the listener Create installs on the slider, after the value text has been
        /// updated; the Value setter reaches it, SetValueWithoutNotify does not.
        /// </summary>
        public event Action<float> OnValueChanged;

        /// <summary>
        /// Shared by every instance and loaded once, only when SetLabel has to build its own label.
        /// </summary>
        private static Font _cachedDefaultFont;

        /// <summary>
        /// Rect of the Slider component; ApplyOffsets compares it with rectTransform to choose its
        /// layout branch.
        /// </summary>
        private RectTransform sliderRect;
        private RectTransform labelRect;
        private RectTransform valueRect;
        /// <summary>
        /// Added disabled in Create; SetDraggable and IsDraggable read and toggle it.
        /// </summary>
        private DragHandler _dragHandler;
        /// <summary>
        /// Copies of the slider's range and step flag, taken in Create and kept in step by
        /// SetMinMax; wholeNumbers chooses the value text format.
        /// </summary>
        private float minValue;
        private float maxValue;
        private bool wholeNumbers;
        /// <summary>
        /// Space between the bar and each text in ApplyOffsets' second branch; SetBarGap keeps it
        /// at 4 or more.
        /// </summary>
        private float _barGap = 14f;

        /// <summary>
        /// 克隆 Unity 游戏自带 Settings 菜单 Audio Volume 集成滑块
        /// </summary>
        public static NativeSlider Create(RectTransform parent = null)
        {
            // A null parent falls back to the default UI parent; if that is also null, the clone
            // is left unparented.
            if (parent == null) parent = UIParent.GetDefaultParent();

            // Without the prefab, nothing is instantiated and null is returned.
            GameObject original = PrefabMenuObjects.Get("Slider");
            if (original == null)
            {
                ModLog.Error("[NativeSlider] 无法获取 Slider 预制体");
                return null;
            }

            GameObject root = UnityEngine.Object.Instantiate(original);
            // Passing false keeps the prefab's local layout values instead of preserving its world
            // position.
            if (parent != null) root.transform.SetParent(parent, false);
            root.name = "NativeSlider";

            NativeSlider ns = new NativeSlider();
            ns.gameObject = root;
            ns.rectTransform = root.GetComponent<RectTransform>();

            // The clone is destroyed before returning null, so a failed Create leaves no object
            // behind.
            if (ns.rectTransform == null)
            {
                ModLog.Error("[NativeSlider] 预制体缺少 RectTransform");
                UnityEngine.Object.Destroy(root);
                return null;
            }

            // ── 切除 Audio 绑定组件 ──
            var menuSlider = root.GetComponent("MenuSlider");
            if (menuSlider != null) UnityEngine.Object.Destroy(menuSlider);
            var menuAudioSlider = root.GetComponent("MenuAudioSlider");
            if (menuAudioSlider != null) UnityEngine.Object.Destroy(menuAudioSlider);
            // Passing true also reaches inactive children, so the audio, localization, event
            // trigger and handheld font scaling components are removed from the whole hierarchy.
            foreach (var audio in root.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.Destroy(audio);
            foreach (var listener in root.GetComponentsInChildren<AudioListener>(true)) UnityEngine.Object.Destroy(listener);
            foreach (var localize in root.GetComponentsInChildren<AutoLocalizeTextUI>(true)) UnityEngine.Object.Destroy(localize);
            foreach (var trigger in root.GetComponentsInChildren<UnityEngine.EventSystems.EventTrigger>(true)) UnityEngine.Object.Destroy(trigger);
            foreach (var scale in root.GetComponentsInChildren<ChangeTextFontScaleOnHandHeld>(true)) UnityEngine.Object.Destroy(scale);

            foreach (var selectable in root.GetComponentsInChildren<MenuSelectable>(true))
            {
                // MenuButton instances are kept, while every other MenuSelectable is removed.
                if (selectable != null && !(selectable is MenuButton))
                {
                    UnityEngine.Object.Destroy(selectable);
                }
            }

            // Clears every text, inactive ones included, so no prefab caption survives before the
            // label and value are assigned.
            foreach (var t in root.GetComponentsInChildren<Text>(true)) t.text = "";

            // The value text is found first so that the label fallback below can exclude it.
            ns.valueText = ns.FindValueText(root.transform);
            if (ns.valueText != null) ns.valueRect = ns.valueText.rectTransform;

            // The label is the direct child named "Menu Option Label"; failing that, it is the
            // first active Text that is not the value text.
            ns.labelText = root.transform.Find("Menu Option Label")?.GetComponent<Text>();
            if (ns.labelText == null)
            {
                foreach (var t in root.GetComponentsInChildren<Text>())
                {
                    if (t != ns.valueText) { ns.labelText = t; break; }
                }
            }
            if (ns.labelText != null) ns.labelRect = ns.labelText.rectTransform;

            // This is the first Slider in the hierarchy and may sit on the root itself; in that
            // case sliderRect equals rectTransform and ApplyOffsets takes its second branch.
            ns.slider = root.GetComponentInChildren<Slider>();
            if (ns.slider != null) ns.sliderRect = ns.slider.GetComponent<RectTransform>();

            // Only direct children are checked. Bar parts (names containing Background, Fill,
            // Handle or Area) and the label and value rects are kept. Any other child with
            // "cursor" in its name, or sitting more than 320 units from centre horizontally, is
            // hidden. Example: a child at x = -400 is hidden, while one at x = 250 stays visible.
            foreach (Transform child in root.transform)
            {
                RectTransform childRT = child as RectTransform;
                if (childRT == null) continue;
                string cName = child.name;
                if (cName.IndexOf("Background", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    cName.IndexOf("Fill",        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    cName.IndexOf("Handle",      StringComparison.OrdinalIgnoreCase) >= 0 ||
                    cName.IndexOf("Area",        StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (childRT == ns.labelRect || childRT == ns.valueRect) continue;

                if (cName.IndexOf("cursor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    Mathf.Abs(childRT.anchoredPosition.x) > 320f)
                {
                    child.gameObject.SetActive(false);
                }
            }

            // The prefab's positions and width are captured before the root is resized, so later
            // layouts measure from them; setting hasRecordedOriginal last unlocks ApplyOffsets.
            if (ns.sliderRect != null)
            {
                ns.originalSliderPos = ns.sliderRect.anchoredPosition;
                ns.originalSliderWidth = ns.sliderRect.sizeDelta.x;
            }
            if (ns.labelRect != null) ns.originalLabelPos = ns.labelRect.anchoredPosition;
            if (ns.valueRect != null) ns.originalValuePos = ns.valueRect.anchoredPosition;
            ns.hasRecordedOriginal = true;

            if (ns.slider != null)
            {
                // Replacing the event object drops every listener the prefab brought, so only this
                // handler runs; it updates the text before notifying subscribers.
                ns.slider.onValueChanged = new Slider.SliderEvent();
                ns.slider.onValueChanged.AddListener(val =>
                {
                    ns.UpdateValueDisplay(val);
                    ns.OnValueChanged?.Invoke(val);
                });
            }

            if (ns.rectTransform != null)
            {
                // Sets centre anchors and pivot, then a fixed 600x60 size at the origin;
                // SetPosition and SetSize change these values later.
                ns.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                ns.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                ns.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                ns.rectTransform.anchoredPosition = Vector2.zero;
                ns.rectTransform.sizeDelta = new Vector2(600f, 60f);
            }

            // Disabled so the slider cannot be moved until SetDraggable(true) is called.
            DragHandler drag = root.AddComponent<DragHandler>();
            drag.enabled = false;
            ns._dragHandler = drag;

            // Lays out with the texts as they are now; UpdateValueDisplay below lays out again
            // once the value text is filled.
            ns.ApplyOffsets();

            if (ns.slider != null)
            {
                // The range and step are read back from the prefab so that the first display uses
                // the matching format.
                ns.minValue = ns.slider.minValue;
                ns.maxValue = ns.slider.maxValue;
                ns.wholeNumbers = ns.slider.wholeNumbers;
                ns.UpdateValueDisplay(ns.slider.value);
            }

            root.SetActive(true);
            AllInstances.Add(ns);
            // Registration subscribes the dispatcher to OnValueChanged, so each change is also
            // broadcast as a ValueChanged event under this object's name.
            NativeUIEventDispatcher.RegisterControl(ns);

            return ns;
        }

        /// <summary>
        /// Searches depth-first, handling each child and its descendants before the next sibling;
        /// the root itself is not tested. A name containing "Value" (case-sensitive) on an object
        /// with no Text does not stop the search, and that object's subtree is still searched.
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
                Text result = FindValueText(child);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Example: 3.14 shows as "3" when wholeNumbers is set and as "3.1" otherwise. Layout is
        /// redone because the text width changes; with no value text, neither happens.
        /// </summary>
        private void UpdateValueDisplay(float val)
        {
            if (valueText == null) return;
            if (wholeNumbers) valueText.text = val.ToString("F0");
            else valueText.text = val.ToString("F1");
            ApplyOffsets();
        }

        private void ApplyOffsets()
        {
            // Before Create has recorded the originals, or without a root rect, nothing moves.
            if (!hasRecordedOriginal || rectTransform == null) return;

            // This branch runs when the Slider sits on a child of the root. Bar width is the card
            // width minus both text widths and three gaps, clamped between 120 and the prefab
            // width. The bar is centred, the label ends labelGap to its left and the value begins
            // labelGap to its right. Offsets, width override and bar gap are not used here.
            // Example: card 600, label 100, value 40 gives 600-100-40-42 = 418 before clamping.
            if (sliderRect != rectTransform)
            {
                // 嵌入模式：只在卡片宽度内移动自带滑块
                float labelGap = 14f;
                float labelW = labelText != null ? labelText.preferredWidth + 6f : 0f;
                float valueW = valueText != null ? valueText.preferredWidth + 6f : 40f;
                float sliderW = Mathf.Clamp(
                    rectTransform.sizeDelta.x - labelW - valueW - labelGap * 3f,
                    120f,
                    originalSliderWidth);
                sliderRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, sliderW);
                sliderRect.anchoredPosition = new Vector2(0f, originalSliderPos.y);
                ReflowTextRect(labelRect, labelText, -sliderW / 2f - labelGap, true, originalLabelPos.y);
                ReflowTextRect(valueRect, valueText, sliderW / 2f + labelGap, false, originalValuePos.y);
                return;
            }

            // This branch runs when the Slider is on the root. Each text is reserved on both sides
            // of centre, and both results are floored at 120. The smaller one is capped by the
            // original width, or by 300 if that was 0, and a positive width override replaces it.
            // Example: card 600, label 100, value 40, gap 14 gives 372 and 492, so 372, then 300
            // when the original width is 0.
            float cardW = rectTransform.sizeDelta.x;
            float labelWi = labelText != null ? labelText.preferredWidth + 6f : 0f;
            float valueWi = valueText != null ? valueText.preferredWidth + 6f : 40f;
            float gap = _barGap;
            // 用宽值 reserve 防止 label 与 value 重叠，两者开销后才是可用区间
            float availAround = Mathf.Max(120f, cardW - 2f * (labelWi + gap));
            float availValue  = Mathf.Max(120f, cardW - 2f * (valueWi + gap));
            float barWidth = Mathf.Min(Mathf.Min(availAround, availValue),
                                       originalSliderWidth > 0 ? originalSliderWidth : 300f);
            if (sliderWidthOverride > 0f) barWidth = sliderWidthOverride;
            float sliderCenterX = sliderXOffset;

            // Only direct children named with Background, Fill or Handle are resized and moved to
            // sliderCenterX; their y positions are kept.
            foreach (Transform child in rectTransform)
            {
                string cName = child.name;
                bool isBgFillHandle = cName.IndexOf("Background", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                      cName.IndexOf("Fill", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                      cName.IndexOf("Handle", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isBgFillHandle) continue;
                RectTransform rt = child as RectTransform;
                if (rt == null) continue;
                // 拉伸锚点（anchorMin!=anchorMax）：用 sizeDelta 调变窄，
                // 否则会按父矩形百分比膨胀超出滑块范围。
                // 锚点重合时是绝对布局：SetSizeWithCurrentAnchors 直接改大小即可。
                if (rt.anchorMin.x != rt.anchorMax.x)
                {
                    // Example: a part stretched across a 600-wide card gets sizeDelta 300-600 =
                    // -300, which leaves it 300 wide.
                    rt.sizeDelta = new Vector2(barWidth - cardW, rt.sizeDelta.y);
                }
                else
                {
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, barWidth);
                }
                Vector2 pos = rt.anchoredPosition;
                rt.anchoredPosition = new Vector2(sliderCenterX, pos.y);
            }

            // The label's right edge goes half a bar plus the gap left of centre, shifted by
            // labelXOffset; the value mirrors this on the right. Example: centre 0, bar 300, gap
            // 14 gives -164 and 164.
            ReflowTextRect(labelRect, labelText, sliderCenterX - barWidth / 2f - gap + labelXOffset, true, originalLabelPos.y);
            ReflowTextRect(valueRect, valueText, sliderCenterX + barWidth / 2f + gap + valueXOffset, false, originalValuePos.y);
        }

        /// <summary>
        /// Sizes the rect to the text's preferred width plus 6, then places it so that the edge
        /// facing the bar sits at targetX; leftSide puts the text to the left of targetX. A missing
        /// rect or text leaves things unchanged.
        /// </summary>
        private static void ReflowTextRect(RectTransform rt, Text txt, float targetX, bool leftSide, float yPos)
        {
            if (rt == null || txt == null) return;
            float w = txt.preferredWidth + 6f;
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w);
            float centerX = leftSide ? (targetX - w / 2f) : (targetX + w / 2f);
            // anchoredPosition 由 pivot 决定：pivot=(1,...) 时锚边在右边，文本向左延伸
            // 按 pivot 换算，使文本的边缘贴着 targetX。
            float anchorEdgeX = centerX - (0.5f - rt.pivot.x) * w;
            // Example: targetX -164, width 106, pivot x 1 gives centre -217 and anchoredPosition
            // -217+53 = -164; with pivot 0.5 the position is -217.
            rt.anchoredPosition = new Vector2(anchorEdgeX, yPos);
        }

        public float Value
        {
            // Reads 0 when there is no slider. Setting goes through Slider.value, so the display,
            // OnValueChanged and the dispatcher follow whenever the stored value changes.
            get { return slider != null ? slider.value : 0f; }
            set { if (slider != null) slider.value = value; }
        }

        public void SetValueWithoutNotify(float value)
        {
            if (slider != null)
            {
                // Moves the bar and refreshes the text without firing the slider's event, so
                // neither subscribers nor the dispatcher hear about it.
                slider.SetValueWithoutNotify(value);
                UpdateValueDisplay(value);
            }
        }

        public void SetMinMax(float min, float max, bool whole = true)
        {
            // The range is stored even when there is no slider; the value text is not refreshed
            // here.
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

        public void SetLabel(string text)
        {
            if (labelText != null)
            {
                // An existing label is reactivated if hidden and retitled.
                if (!labelText.gameObject.activeSelf) labelText.gameObject.SetActive(true);
                labelText.text = text;
            }
            else
            {
                // With no label, a new "Label" child using built-in Arial at size 30 is created.
                // Its position becomes the original label position, so ApplyOffsets can place it.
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

        public string GetLabel() { return labelText?.text ?? ""; }

        public void SetFontSize(int size)
        {
            // Sizes of 0 or less are ignored. Best-fit is switched off so that the fixed size
            // takes effect; layout is not redone here, so the new widths apply on the next
            // ApplyOffsets call.
            if (size <= 0) return;
            if (labelText != null)
            {
                labelText.resizeTextForBestFit = false;
                labelText.fontSize = size;
            }
            if (valueText != null)
            {
                valueText.resizeTextForBestFit = false;
                valueText.fontSize = size;
            }
        }

        /// <summary>
        /// Equivalent to subscribing to OnValueChanged directly.
        /// </summary>
        public void AddValueChangedListener(Action<float> listener) { OnValueChanged += listener; }
        public void RemoveValueChangedListener(Action<float> listener) { OnValueChanged -= listener; }

        // ── 可调增强方法 ──

        private float sliderXOffset = 0f;
        /// <summary>
        /// These adjustments are read only by ApplyOffsets' second branch; a width override of 0
        /// means the width is computed automatically.
        /// </summary>
        private float sliderWidthOverride = 0f;
        private float labelXOffset = 0f;
        private float valueXOffset = 0f;

        /// <summary>
        /// Prefab layout captured once in Create; hasRecordedOriginal gates ApplyOffsets until they
        /// are set.
        /// </summary>
        private Vector2 originalSliderPos;
        private Vector2 originalLabelPos;
        private Vector2 originalValuePos;
        private float originalSliderWidth;
        private bool hasRecordedOriginal;

        public void SetSliderXOffset(float offset) { sliderXOffset = offset; ApplyOffsets(); }
        public float GetSliderXOffset() { return sliderXOffset; }

        public void SetSliderWidth(float width) { sliderWidthOverride = width; ApplyOffsets(); }
        public float GetSliderWidth() { return sliderWidthOverride; }

        public void SetLabelXOffset(float offset) { labelXOffset = offset; ApplyOffsets(); }
        public float GetLabelXOffset() { return labelXOffset; }

        public void SetValueXOffset(float offset) { valueXOffset = offset; ApplyOffsets(); }
        public float GetValueXOffset() { return valueXOffset; }

        /// <summary>
        /// A gap below 4 is raised to 4 before the layout reruns.
        /// </summary>
        public void SetBarGap(float gap) { _barGap = Mathf.Max(4f, gap); ApplyOffsets(); }
        public float GetBarGap() { return _barGap; }

        /// <summary>设置是否允许拖拽移位</summary>
        public void SetDraggable(bool draggable)
        {
            if (_dragHandler != null) _dragHandler.enabled = draggable;
        }

        /// <summary>
        /// Returns false when there is no drag handler.
        /// </summary>
        public bool IsDraggable() { return _dragHandler != null && _dragHandler.enabled; }

        /// <summary>设置滑块容器位置</summary>
        public void SetPosition(Vector2 pos) { if (rectTransform != null) rectTransform.anchoredPosition = pos; }
        public Vector2 GetPosition() { return rectTransform?.anchoredPosition ?? Vector2.zero; }

        /// <summary>设置滑块容器大小</summary>
        public void SetSize(float w, float h) { if (rectTransform != null) { rectTransform.sizeDelta = new Vector2(w, h); ApplyOffsets(); } }
        public Vector2 GetSize() { return rectTransform?.sizeDelta ?? Vector2.zero; }

        /// <summary>
        /// Holds every instance made by Create; the API's GetSlider matches GameObjects against it.
        /// </summary>
        public static List<NativeSlider> AllInstances = new List<NativeSlider>();

        public void Show() { gameObject.SetActive(true); }
        public void Hide() { gameObject.SetActive(false); }
        /// <summary>
        /// Removes the instance from the list before destroying its object, so lookups stop finding
        /// it; Show and Hide only toggle the active state and keep it listed.
        /// </summary>
        public void Destroy() { AllInstances.Remove(this); UnityEngine.Object.Destroy(gameObject); }
    }
}
