/*
 * Builds a text input entirely in code rather than from a prefab. It creates a GameObject with a
 * dark background Image and an InputField, plus stretched Text and Placeholder children sharing
 * one cached font. Edits reach subscribers through the OnTextChanged event, which is forwarded
 * from inputField.onValueChanged. Instances are tracked in AllInstances and registered with
 * NativeUIEventDispatcher. A disabled DragHandler, as on NativeButton, can be switched on with
 * SetDraggable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NativeUIMaker
{
    /// <summary>
    /// 封装 NativeUIMaker 输入框，提供文本输入功能
    /// </summary>
    public class NativeInput
    {
        public static List<NativeInput> AllInstances = new List<NativeInput>();
        public GameObject gameObject { get; private set; }
        public InputField inputField { get; private set; }
        public RectTransform rectTransform { get; private set; }
        private DragHandler _dragHandler;

        /// <summary>
        /// There is no null-parent fallback here; whatever parent is passed is used as is.
        /// </summary>
        public static NativeInput Create(RectTransform parent)
        {
            // 创建基础对象
            GameObject inputObj = new GameObject("NativeInput");
            // The RectTransform is added first so the object is a UI element before the Image and
            // InputField are attached.
            inputObj.AddComponent<RectTransform>();

            // 输入框背景
            Image background = inputObj.AddComponent<Image>();
            background.color = new Color(0.2f, 0.2f, 0.2f, 0.8f);
            background.raycastTarget = true;

            // 创建 InputField 组件
            InputField inputField = inputObj.AddComponent<InputField>();
            // The background is the InputField's target graphic, so its hover and press colour
            // transitions apply to it.
            inputField.targetGraphic = background;

            // 创建文本显示
            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(inputObj.transform, false);
            Text text = textObj.AddComponent<Text>();
            RectTransform textRect = textObj.GetComponent<RectTransform>();
            // Anchors 0–1 with zero offsets make the text fill the whole input rect. The
            // placeholder uses the same layout.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            // 复用缓存的字体
            if (_cachedFont == null)
            {
                // 首选 Unity 自带字体（Arial.ttf，内置 ASCII 覆盖）
                _cachedFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
                // Resolved only on the first Create and then reused by all inputs. It tries the
                // built-in Arial, then the font of any Text already in the scene.
                if (_cachedFont == null)
                {
                    // 回退：场景中已有的字体资源
                    Text anyText = UnityEngine.Object.FindObjectOfType<Text>();
                    if (anyText != null)
                        _cachedFont = anyText.font;
                }
            }
            Font font = _cachedFont;
            text.font = font;
            text.fontSize = 28;
            text.color = Color.white;
            text.alignment = TextAnchor.MiddleLeft;
            text.raycastTarget = false;
            // Overflow modes let long input run past the rect instead of wrapping or being cut.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            // 绑定到 InputField 的 textComponent
            inputField.textComponent = text;

            // 占位符文本
            GameObject placeholderObj = new GameObject("Placeholder");
            placeholderObj.transform.SetParent(inputObj.transform, false);
            Text placeholder = placeholderObj.AddComponent<Text>();
            RectTransform placeholderRect = placeholderObj.GetComponent<RectTransform>();
            placeholderRect.anchorMin = Vector2.zero;
            placeholderRect.anchorMax = Vector2.one;
            placeholderRect.offsetMin = Vector2.zero;
            placeholderRect.offsetMax = Vector2.zero;
            placeholder.text = "输入...";
            placeholder.font = font;
            placeholder.fontSize = 24;
            placeholder.color = Color.gray;
            placeholder.alignment = TextAnchor.MiddleLeft;
            placeholder.horizontalOverflow = HorizontalWrapMode.Overflow;
            placeholder.verticalOverflow = VerticalWrapMode.Overflow;
            // The InputField shows this placeholder while its text is empty.
            inputField.placeholder = placeholder;

            // 设置父节点
            inputObj.transform.SetParent(parent, false);
            // The wrapper is built only after the hierarchy exists and has been parented.
            NativeInput ni = new NativeInput();
            ni.gameObject = inputObj;
            ni.inputField = inputField;
            ni.rectTransform = inputObj.GetComponent<RectTransform>();

            // 设置 RectTransform
            ni.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            // Centred anchors and pivot with a default size of 300×60 match NativeButton's
            // positioning convention.
            ni.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            ni.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            ni.rectTransform.anchoredPosition = Vector2.zero;
            ni.rectTransform.sizeDelta = new Vector2(300f, 60f);

            // 设置新的监听
            inputField.onValueChanged.RemoveAllListeners();
            // Clears any existing listeners and adds one that forwards each new value to
            // OnTextChanged.
            inputField.onValueChanged.AddListener((val) => ni.OnTextChanged?.Invoke(val));

            // 添加拖拽处理器（默认禁用）
            DragHandler dragHandler = inputObj.AddComponent<DragHandler>();
            dragHandler.enabled = false;
            ni._dragHandler = dragHandler;

            // Registered and tracked the same way as NativeButton.
            AllInstances.Add(ni);
            NativeUIEventDispatcher.RegisterControl(ni);
            return ni;
        }

        /// <summary>
        /// Setting the text fires onValueChanged and so OnTextChanged; use SetTextSilent to avoid
        /// that.
        /// </summary>
        public void SetText(string text)
        {
            inputField.text = text;
        }

        public string GetText()
        {
            return inputField.text;
        }

        /// <summary>
        /// 字体大小调整（只改显示文字和占位符，不影响 InputField 本身）
        /// </summary>
        public void SetFontSize(int size)
        {
            // Non-positive sizes are ignored. Best-fit is turned off on both texts so the fixed
            // size is kept.
            if (size <= 0 || inputField == null) return;
            // 只改文字显示
            Text textComp = inputField.textComponent;
            if (textComp != null)
            {
                textComp.resizeTextForBestFit = false;
                textComp.fontSize = size;
            }
            // 占位符也同步
            Text ph = inputField.placeholder as Text;
            // The placeholder is resized only if it is a Text component.
            if (ph != null)
            {
                ph.resizeTextForBestFit = false;
                ph.fontSize = size;
            }
        }

        /// <summary>
        /// 静默设置文本（不触发 onValueChanged 事件）
        /// </summary>
        public void SetTextSilent(string text)
        {
            // Silence is achieved by removing every listener on onValueChanged, then re-adding
            // only the forwarding lambda. Listeners attached directly to inputField.onValueChanged
            // do not survive this call.
            inputField.onValueChanged.RemoveAllListeners();
            inputField.text = text;
            inputField.onValueChanged.AddListener((val) => OnTextChanged?.Invoke(val));
        }

        /// <summary>
        /// 设置位置
        /// </summary>
        public void SetPosition(Vector2 pos)
        {
            // Unlike NativeButton, these accessors do not check rectTransform for null.
            rectTransform.anchoredPosition = pos;
        }

        public Vector2 GetPosition() => rectTransform.anchoredPosition;

        /// <summary>
        /// 设置尺寸
        /// </summary>
        public void SetSize(float w, float h)
        {
            rectTransform.sizeDelta = new Vector2(w, h);
        }

        public Vector2 GetSize() => rectTransform.sizeDelta;

        #region 拖拽控制

        /// <summary>
        /// 设置是否允许拖拽
        /// </summary>
        public void SetDraggable(bool draggable)
        {
            if (_dragHandler != null)
            {
                _dragHandler.enabled = draggable;
            }
        }

        /// <summary>
        /// 获取是否允许拖拽
        /// </summary>
        public bool IsDraggable() => _dragHandler != null && _dragHandler.enabled;

        #endregion

        #region 事件监听

        /// <summary>
        /// Receives the full current text after each change, not only the edited part.
        /// </summary>
        public event Action<string> OnTextChanged;

        public void AddTextChangedListener(Action<string> listener)
        {
            OnTextChanged += listener;
        }

        public void RemoveTextChangedListener(Action<string> listener)
        {
            OnTextChanged -= listener;
        }

        #endregion

        #region 生命周期控制

        /// <summary>
        /// Toggles the whole hierarchy, including the text and placeholder children.
        /// </summary>
        public void Show() => gameObject.SetActive(true);

        public void Hide() => gameObject.SetActive(false);

        /// <summary>
        /// Removes the wrapper from AllInstances and destroys the object and its children. The
        /// dispatcher registration is not undone here.
        /// </summary>
        public void Destroy()
        {
            AllInstances.Remove(this);
            UnityEngine.Object.Destroy(gameObject);
        }

        #endregion

        #region 缓存字体（优化：第一次 Create 时查找，避免重复 FindObjectOfType）
        /// <summary>
        /// Static, so every NativeInput shares the font found by the first Create.
        /// </summary>
        private static Font _cachedFont;
        #endregion
    }
}
