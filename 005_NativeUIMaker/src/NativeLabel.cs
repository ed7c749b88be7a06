/*
 * Creates text labels by cloning the game's StandardLabel menu prefab instead of building
 * components from scratch. Create falls back to UIParent's default parent and returns null when
 * the prefab is unavailable. It forces white 30-point text, fills a missing font from a static
 * cache and centers the label at 400 by 60. It also makes the label stop raycasts while not
 * interactable, removes AutoLocalizeTextUI, adds a disabled DragHandler and only then activates
 * the clone. Setters do nothing when the Text or RectTransform is missing, and getters return an
 * empty string or Vector2.zero in that case.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace NativeUIMaker
{
    public class NativeLabel
    {
        public GameObject gameObject { get; private set; }
        public Text textComponent { get; private set; }
        public RectTransform rectTransform { get; private set; }

        /// <summary>
        /// Kept apart from NativeInput's cache; it is filled on the first label whose prefab Text
        /// has no font, then reused.
        /// </summary>
        private static Font _cachedDefaultFont;

        private DragHandler _dragHandler;

        public static NativeLabel Create(RectTransform parent = null)
        {
            // The default parent may itself be null, in which case the SetParent step below is
            // skipped and the clone stays at the scene root.
            if (parent == null) parent = UIParent.GetDefaultParent();

            GameObject template = PrefabMenuObjects.Get("StandardLabel");
            if (template == null)
            {
                Debug.LogError("[NativeLabel] 无法获取 StandardLabel 预制体");
                return null;
            }

            // Instantiate copies the prefab together with its active state; the clone is forced
            // active only at the end of Create.
            GameObject go = Object.Instantiate(template);

            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }

            go.name = "NativeLabel";

            NativeLabel nl = new NativeLabel();
            nl.gameObject = go;
            nl.rectTransform = go.GetComponent<RectTransform>();
            nl.textComponent = go.GetComponent<Text>();

            if (nl.textComponent != null)
            {
                nl.textComponent.color = Color.white;
                nl.textComponent.fontSize = 30;
                
                // 字体缺失时回退到默认字体
                if (nl.textComponent.font == null)
                {
                    // Reached only when the prefab font is null: built-in Arial is tried first,
                    // then the font of any Text in the scene. A null result is assigned as it is
                    // and tried again on the next label.
                    if (_cachedDefaultFont == null)
                    {
                        _cachedDefaultFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
                        if (_cachedDefaultFont == null)
                        {
                            Text anyText = Object.FindObjectOfType<Text>();
                            if (anyText != null) _cachedDefaultFont = anyText.font;
                        }
                    }
                    nl.textComponent.font = _cachedDefaultFont;
                }
            }

            if (nl.rectTransform != null)
            {
                nl.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                nl.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                nl.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                nl.rectTransform.anchoredPosition = Vector2.zero;
                nl.rectTransform.sizeDelta = new Vector2(400f, 60f);
            }

            // With interactable false and blocksRaycasts true the label still stops pointer rays,
            // and raycastTarget on its Text is turned on below so the text itself is hit.
            CanvasGroup cg = go.GetComponent<CanvasGroup>();
            if (cg == null) cg = go.AddComponent<CanvasGroup>();
            cg.alpha = 1f;
            cg.interactable = false;
            cg.blocksRaycasts = true;

            if (nl.textComponent != null)
            {
                nl.textComponent.raycastTarget = true;
            }

            // 清理掉原模板上的自动本地化脚本
            foreach (var comp in go.GetComponents<AutoLocalizeTextUI>())
            {
                // Object.Destroy is deferred to the end of the frame, so these scripts are still
                // attached when SetActive runs below.
                Object.Destroy(comp);
            }

            DragHandler dragHandler = go.AddComponent<DragHandler>();
            dragHandler.enabled = false; // 默认禁用拖动
            nl._dragHandler = dragHandler;

            // 配置完毕后才激活游戏对象
            go.SetActive(true);

            // Labels go into AllInstances only; unlike the input and option controls, they are not
            // registered with NativeUIEventDispatcher.
            AllInstances.Add(nl);
            return nl;
        }

        public void SetDraggable(bool draggable)
        {
            if (_dragHandler != null) _dragHandler.enabled = draggable;
        }

        public bool IsDraggable()
        {
            return _dragHandler != null && _dragHandler.enabled;
        }

        public void SetText(string text)
        {
            if (textComponent != null)
            {
                textComponent.text = text;
            }
        }

        public string GetText()
        {
            // Returns an empty string, not null, when the Text is missing or its text is null.
            return textComponent?.text ?? "";
        }

        public void SetFontSize(int size)
        {
            if (textComponent != null)
            {
                textComponent.fontSize = size;
            }
        }

        public void SetColor(Color color)
        {
            if (textComponent != null)
            {
                textComponent.color = color;
            }
        }

        public void SetFont(Font font)
        {
            if (textComponent != null)
            {
                // A null font is passed through as it is; no fallback to the cached default font
                // happens here.
                textComponent.font = font;
            }
        }

        public void SetAlignment(TextAnchor alignment)
        {
            if (textComponent != null)
            {
                textComponent.alignment = alignment;
            }
        }

        public void SetPosition(Vector2 anchoredPosition)
        {
            if (rectTransform != null)
            {
                rectTransform.anchoredPosition = anchoredPosition;
            }
        }

        public Vector2 GetPosition()
        {
            return rectTransform?.anchoredPosition ?? Vector2.zero;
        }

        public void SetSize(float width, float height)
        {
            if (rectTransform != null)
            {
                // sizeDelta equals width and height only while the anchors stay centered, as
                // Create sets them.
                rectTransform.sizeDelta = new Vector2(width, height);
            }
        }

        public Vector2 GetSize()
        {
            return rectTransform?.sizeDelta ?? Vector2.zero;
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
            // Drops the registry reference at once; the GameObject is destroyed at the end of the
            // frame.
            AllInstances.Remove(this);
            Object.Destroy(gameObject);
        }
        
        /// <summary>
        /// Holds every created label until its Destroy runs.
        /// </summary>
        public static List<NativeLabel> AllInstances = new List<NativeLabel>();
    }
}
