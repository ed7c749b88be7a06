/*
 * Builds a text input box entirely in code. A dark translucent Image serves as the background and
 * as the InputField's target, a stretched white Text child shows the typed value, and a gray
 * placeholder Text sits under it. All three share one font that is looked up once and cached for
 * every later box. Create parents the box, centers it at 300 by 60 and forwards the field's
 * onValueChanged into OnTextChanged. It also attaches a disabled DragHandler and records the
 * instance in AllInstances and with NativeUIEventDispatcher. The remaining methods read or write
 * that one object's field, rect and drag state, and Destroy removes it from AllInstances and
 * destroys the GameObject.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;

namespace NativeUIMaker
{
    public class NativeInput
    {
        public GameObject gameObject { get; private set; }
        public InputField inputField { get; private set; }
        public RectTransform rectTransform { get; private set; }

        /// <summary>
        /// Shared by every NativeInput; once a font has been found it is reused, so the lookup in
        /// Create runs only while this is still null.
        /// </summary>
        private static Font _cachedFont;

        private DragHandler _dragHandler;

        /// <summary>
        /// Raised with the new text through the forwarder installed in Create and reinstalled by
        /// SetTextSilent.
        /// </summary>
        public event System.Action<string> OnTextChanged;

        public static NativeInput Create(RectTransform parent)
        {
            GameObject root = new GameObject("NativeInput");
            RectTransform rootRect = root.AddComponent<RectTransform>();
            Image bg = root.AddComponent<Image>();
            bg.color = new Color(0.2f, 0.2f, 0.2f, 0.8f);
            bg.raycastTarget = true;

            InputField input = root.AddComponent<InputField>();
            // The background Image doubles as the field's target graphic, so the Selectable
            // transition tints it on hover, press and selection.
            input.targetGraphic = bg;

            GameObject textGO = new GameObject("Text");
            textGO.transform.SetParent(root.transform, false);
            Text text = textGO.AddComponent<Text>();
            // Anchors from zero to one with zero offsets make the text fill the whole box; the
            // placeholder below uses the same layout, so the two overlap exactly.
            RectTransform textRT = textGO.GetComponent<RectTransform>();
            textRT.anchorMin = Vector2.zero;
            textRT.anchorMax = Vector2.one;
            textRT.offsetMin = Vector2.zero;
            textRT.offsetMax = Vector2.zero;

            if (_cachedFont == null)
            {
                // Tries the built-in Arial first; if that yields null, it borrows the font of
                // whichever Text the scene search returns, and if none exists the cache stays null
                // and is tried again on the next Create.
                _cachedFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
                // 如果找不到Arial，使用游戏里任意一个 Text 的字体
                if (_cachedFont == null)
                {
                    Text anyText = Object.FindObjectOfType<Text>();
                    if (anyText != null) _cachedFont = anyText.font;
                }
            }
            Font font = _cachedFont;
            text.font = font;
            text.fontSize = 28;
            text.color = Color.white;
            text.alignment = TextAnchor.MiddleLeft;
            // Clicks pass through the text to the background Image, which is the raycast target.
            text.raycastTarget = false;
            // 关掉换行和截断
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            input.textComponent = text;

            GameObject placeholderGO = new GameObject("Placeholder");
            placeholderGO.transform.SetParent(root.transform, false);
            Text placeholder = placeholderGO.AddComponent<Text>();
            RectTransform phRT = placeholderGO.GetComponent<RectTransform>();
            phRT.anchorMin = Vector2.zero;
            phRT.anchorMax = Vector2.one;
            phRT.offsetMin = Vector2.zero;
            phRT.offsetMax = Vector2.zero;
            placeholder.text = "输入...";
            placeholder.font = font;
            placeholder.fontSize = 24;
            placeholder.color = Color.gray;
            placeholder.alignment = TextAnchor.MiddleLeft;
            placeholder.horizontalOverflow = HorizontalWrapMode.Overflow;
            placeholder.verticalOverflow = VerticalWrapMode.Overflow;
            input.placeholder = placeholder;

            // Passing false for worldPositionStays keeps the local layout set here instead of
            // converting it to preserve the world position.
            root.transform.SetParent(parent, false);

            NativeInput ni = new NativeInput();
            ni.gameObject = root;
            ni.inputField = input;
            ni.rectTransform = root.GetComponent<RectTransform>();

            ni.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            ni.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            ni.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            ni.rectTransform.anchoredPosition = Vector2.zero;
            ni.rectTransform.sizeDelta = new Vector2(300f, 60f);

            input.onValueChanged.RemoveAllListeners();
            // Clearing first leaves the forwarder as the only listener; it reads ni.OnTextChanged
            // at call time, so handlers added to the event later still receive changes.
            input.onValueChanged.AddListener((val) => ni.OnTextChanged?.Invoke(val));

            DragHandler dragHandler = root.AddComponent<DragHandler>();
            // 默认禁用拖动
            dragHandler.enabled = false;
            ni._dragHandler = dragHandler;

            // The instance stays in AllInstances until Destroy is called; Hide does not remove it.
            AllInstances.Add(ni);
            NativeUIEventDispatcher.RegisterControl(ni);

            return ni;
        }

        public void SetText(string text)
        {
            // Assigning through the property raises onValueChanged when the value changes, so
            // OnTextChanged fires; SetTextSilent avoids that.
            inputField.text = text;
        }

        public string GetText()
        {
            return inputField.text;
        }

        public void SetTextSilent(string text)
        {
            // Detaches every listener on the field, assigns the text while nothing is attached so
            // no event fires, then attaches only a fresh forwarder; listeners added directly to
            // inputField.onValueChanged by other code are dropped.
            inputField.onValueChanged.RemoveAllListeners();
            inputField.text = text;
            inputField.onValueChanged.AddListener((val) => OnTextChanged?.Invoke(val));
        }
        
        public void SetPosition(Vector2 pos)
        {
            // Position is measured from the parent's center because Create sets both anchors and
            // the pivot to 0.5.
            rectTransform.anchoredPosition = pos;
        }

        public Vector2 GetPosition()
        {
            return rectTransform.anchoredPosition;
        }

        public void SetSize(float w, float h)
        {
            // While the anchors stay centered as Create sets them, sizeDelta equals the box size;
            // for example SetSize(400, 80) gives a 400 by 80 box.
            rectTransform.sizeDelta = new Vector2(w, h);
        }

        public Vector2 GetSize()
        {
            return rectTransform.sizeDelta;
        }

        public void SetDraggable(bool draggable)
        {
            // Does nothing if the handler is missing; IsDraggable then reports false.
            if (_dragHandler != null) _dragHandler.enabled = draggable;
        }

        public bool IsDraggable()
        {
            return _dragHandler != null && _dragHandler.enabled;
        }

        public void AddTextChangedListener(System.Action<string> listener)
        {
            OnTextChanged += listener;
        }

        public void RemoveTextChangedListener(System.Action<string> listener)
        {
            OnTextChanged -= listener;
        }

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void Destroy()
        {
            AllInstances.Remove(this);
            // Object.Destroy takes effect at the end of the frame, so the GameObject still exists
            // until then, although the instance is already gone from AllInstances.
            Object.Destroy(gameObject);
        }
        
        /// <summary>
        /// Static registry shared by all NativeInput objects; entries stay until Destroy removes
        /// them.
        /// </summary>
        public static List<NativeInput> AllInstances = new List<NativeInput>();
    }
}
