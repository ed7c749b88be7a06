/*
 * Wraps a native menu button. Create clones the game prefab named after the chosen ButtonStyle and
 * strips its localisation, event-trigger, audio and font-scaling components. It blanks the texts
 * and routes the MenuButton's submit press into the C# OnClick event. The two largest-font Text
 * components become the title and description targets, and an IconButton also keeps an Image for
 * its icon. Each wrapper is kept in the static AllInstances list and registered with
 * NativeUIEventDispatcher until Destroy. SetStyle rebuilds the underlying object in place, so
 * outside references to the wrapper stay valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace NativeUIMaker
{
    /// <summary>
    /// 封装 NativeUIMaker 按钮，保留原始样式和 UI 嵌套层级
    /// </summary>
    public class NativeButton
    {
        /// <summary>
        /// Filled by Create and emptied by Destroy. SetStyle swaps the temporary replacement
        /// wrapper back out so that only this object stays listed.
        /// </summary>
        public static List<NativeButton> AllInstances = new List<NativeButton>();
        public GameObject gameObject { get; private set; }
        public MenuButton menuButton { get; private set; }
        public RectTransform rectTransform { get; private set; }
        public ButtonStyle Style { get; private set; }
        private Text[] allTexts;
        private Text titleText;
        private Text descText;
        private Image iconImage;
        public string[] toggleTexts;
        /// <summary>
        /// -1 means no toggle list is set; otherwise it is an index into toggleTexts.
        /// </summary>
        public int currentToggleIndex = -1;
        private DragHandler _dragHandler;
        /// <summary>
        /// Shared by all buttons and keyed by the resolved file path with ordinal comparison. An
        /// entry is reused only while its Sprite still passes Unity's null check.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _spriteFileCache = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        /// <summary>
        /// Returns null if the prefab cannot be found or lacks a MenuButton. A null parent falls
        /// back to UIParent.GetDefaultParent(), and the object is reparented only if that also
        /// yields a non-null parent.
        /// </summary>
        public static NativeButton Create(RectTransform parent = null, ButtonStyle style = ButtonStyle.IconButton)
        {
            if (parent == null)
                parent = UIParent.GetDefaultParent();

            // The prefab is looked up by the enum member's name, so every ButtonStyle value must
            // match a registered prefab name.
            string prefabName = style.ToString();
            GameObject prefab = PrefabMenuObjects.Get(prefabName);
            if (prefab == null)
            {
                ModLog.Error($"[NativeButton] 无法获取 {prefabName} 预制体");
                return null;
            }

            GameObject buttonObj = UnityEngine.Object.Instantiate(prefab);
            if (parent != null)
            {
                buttonObj.transform.SetParent(parent, false);
            }
            buttonObj.name = $"NativeButton_{style}";

            NativeButton btn = new NativeButton();
            btn.gameObject = buttonObj;
            // menuButton is read before the check below because the failure path needs the object
            // name and must destroy the clone.
            btn.menuButton = buttonObj.GetComponent<MenuButton>();
            btn.rectTransform = buttonObj.GetComponent<RectTransform>();
            btn.Style = style;

            // 检查 MenuButton 是否存在，不存在则销毁返回 null
            if (btn.menuButton == null)
            {
                ModLog.Error($"[NativeButton] 预制体 {prefabName} 缺少 MenuButton 组件！按钮 {buttonObj.name} 将不可用，已销毁。");
                UnityEngine.Object.Destroy(buttonObj);
                return null;
            }

            // The icon is taken from a child called "Image" first, then from the root object's own
            // Image.
            if (style == ButtonStyle.IconButton)
            {
                Transform imageTransform = buttonObj.transform.Find("Image");
                if (imageTransform != null)
                {
                    btn.iconImage = imageTransform.GetComponent<Image>();
                }
                else
                {
                    btn.iconImage = buttonObj.GetComponent<Image>();
                    if (btn.iconImage == null)
                    {
                        ModLog.Warning("[NativeButton] IconButton 未找到 Image 组件，图标功能不可用");
                    }
                }

                // 初始设置图标位置
                if (btn.iconImage != null)
                {
                    // Moves the icon to a fixed starting spot; SetIconOffset can change it later.
                    btn.SetIconOffset(new Vector2(-400f, -20f));
                }
            }

            // 获取所有 Text，按 fontSize 降序排序，标题通常字体更大
            btn.allTexts = buttonObj.GetComponentsInChildren<Text>(true);
            // Example: Text components with sizes 40, 24 and 24 give title = the 40 one and
            // description = the first 24 one. Nulls are filtered out before sorting.
            var textsOrdered = btn.allTexts
                .Where(t => t != null)
                .OrderByDescending(t => t.fontSize)
                .ToArray();
            if (textsOrdered.Length > 0) btn.titleText = textsOrdered[0];
            // With a single Text, title and description point at the same component. The text then
            // shows whichever of SetTitle or SetDescription ran last.
            if (textsOrdered.Length > 1)
                btn.descText = textsOrdered[1];
            else if (textsOrdered.Length == 1)
                btn.descText = textsOrdered[0];

            // 全局搜索本地化组件并清理
            foreach (var auto in buttonObj.GetComponentsInChildren<AutoLocalizeTextUI>(true))
                UnityEngine.Object.Destroy(auto);
            // Destroy is deferred to the end of the frame, so these components are still present
            // while the loops below run.
            foreach (var trigger in buttonObj.GetComponentsInChildren<EventTrigger>(true))
                UnityEngine.Object.Destroy(trigger);
            foreach (var startTrigger in buttonObj.GetComponentsInChildren<StartGameEventTrigger>(true))
                UnityEngine.Object.Destroy(startTrigger);
            foreach (var audioSource in buttonObj.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.Destroy(audioSource);
            // 如果有自定义音频组件，按名称判断并销毁
            foreach (var comp in buttonObj.GetComponentsInChildren<Component>(true))
            {
                // Catches any component whose type name contains "Audio", beyond the AudioSource
                // components removed just above.
                if (comp != null && comp.GetType().Name.Contains("Audio"))
                    UnityEngine.Object.Destroy(comp);
            }
            foreach (var fsi in buttonObj.GetComponentsInChildren<ChangeTextFontScaleOnHandHeld>(true))
                UnityEngine.Object.Destroy(fsi);

            // 清空默认文字并确保文本对象激活
            foreach (var text in buttonObj.GetComponentsInChildren<Text>(true))
            {
                // Inactive text children are switched on before being blanked, so text set later
                // is visible.
                if (!text.gameObject.activeSelf)
                    text.gameObject.SetActive(true);
                text.text = "";
            }

            // 设置默认点击事件
            btn.menuButton.OnSubmitPressed.RemoveAllListeners();
            // Cancel does nothing and the submit sound is off, so pressing the button only raises
            // OnClick.
            btn.menuButton.cancelAction = GlobalEnums.CancelAction.DoNothing;
            btn.menuButton.playSubmitSound = false;
            // 设置导航模式
            btn.menuButton.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            // The lambda reads btn.OnClick at press time, so listeners added after Create still
            // fire.
            btn.menuButton.OnSubmitPressed.AddListener(() => btn.OnClick?.Invoke());

            // 确保按钮可见、可点击
            var groupCG = buttonObj.GetComponent<CanvasGroup>();
            // Reuses the prefab's CanvasGroup if it has one, then forces full opacity, interaction
            // and raycast blocking.
            if (groupCG == null)
                groupCG = buttonObj.AddComponent<CanvasGroup>();
            groupCG.alpha = 1f;
            groupCG.interactable = true;
            groupCG.blocksRaycasts = true;
            if (btn.rectTransform != null)
            {
                // Anchors and pivot are centred, so SetPosition values are offsets from the
                // parent's centre and the default size is 400×100.
                btn.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                btn.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                btn.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                btn.rectTransform.anchoredPosition = Vector2.zero;
                btn.rectTransform.sizeDelta = new Vector2(400f, 100f);
            }

            // 添加拖拽处理器（默认禁用）
            DragHandler dragHandler = buttonObj.AddComponent<DragHandler>();
            // DragHandler is added to every button but stays off until SetDraggable(true).
            dragHandler.enabled = false;
            btn._dragHandler = dragHandler;

            // 确保按钮初始激活状态，显示UI
            buttonObj.SetActive(true);

            // Registration happens only on the success path, after every component has been set
            // up.
            AllInstances.Add(btn);
            NativeUIEventDispatcher.RegisterControl(btn);
            return btn;
        }

        /// <summary>
        /// Forwards to the two-argument Create with the IconButton style.
        /// </summary>
        public static NativeButton Create(RectTransform parent = null) => Create(parent, ButtonStyle.IconButton);

        #region 图标功能

        /// <summary>
        /// 从文件路径加载 Sprite
        /// </summary>
        public static Sprite LoadSpriteFromFile(string filePath)
        {
            // Returns null on an empty path, a missing file, a loading error or a null texture.
            // Failures are logged rather than thrown.
            if (string.IsNullOrEmpty(filePath)) return null;

            string resolved = filePath;
            // Example: "icons/a.png" becomes PluginDirectory/icons/a.png if that file exists.
            // Otherwise the path stays relative and is checked against the working directory.
            if (!System.IO.Path.IsPathRooted(filePath) && !string.IsNullOrEmpty(NativeUIMakerMod.PluginDirectory))
            {
                string pluginRel = System.IO.Path.Combine(NativeUIMakerMod.PluginDirectory, filePath);
                if (System.IO.File.Exists(pluginRel))
                    resolved = pluginRel;
                else
                    ModLog.Warning($"[NativeButton] 相对路径文件不存在（插件目录）: {pluginRel}");
            }

            // Existence is checked before the cache lookup, so a cached path whose file has since
            // been removed returns null.
            if (!System.IO.File.Exists(resolved))
            {
                ModLog.Error($"[NativeButton] 文件不存在: {resolved}");
                return null;
            }

            // 缓存命中直接返回
            if (_spriteFileCache.TryGetValue(resolved, out Sprite cached) && cached != null)
                return cached;

            try
            {
                using (var www = new WWW("file://" + resolved))
                {
                    // Spins on the calling thread until the request finishes, so the method
                    // returns a finished sprite synchronously.
                    while (!www.isDone) { }
                    if (!string.IsNullOrEmpty(www.error))
                    {
                        ModLog.Error($"[NativeButton] WWW 加载失败: {www.error}");
                        return null;
                    }

                    Texture2D texture = www.texture;
                    if (texture != null)
                    {
                        // The sprite covers the whole texture with a centred pivot.
                        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                        _spriteFileCache[resolved] = sprite;
                        return sprite;
                    }

                    ModLog.Error($"[NativeButton] 无法从文件创建纹理: {resolved}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                ModLog.Error($"[NativeButton] 加载图标失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 设置图标（仅 IconButton 有效）
        /// </summary>
        public void SetIcon(Sprite sprite)
        {
            // Logs a warning and does nothing for any style other than IconButton.
            if (Style != ButtonStyle.IconButton)
            {
                ModLog.Warning("[NativeButton] 只有 IconButton 可以设置图标");
                return;
            }

            if (iconImage != null)
            {
                iconImage.sprite = sprite;
            }
            else
            {
                ModLog.Warning("[NativeButton] 无法设置图标，未找到 Image 组件");
            }
        }

        /// <summary>
        /// 从文件设置图标
        /// </summary>
        public void SetIconFromFile(string filePath)
        {
            Sprite sprite = LoadSpriteFromFile(filePath);
            if (sprite != null)
            {
                SetIcon(sprite);
            }
        }

        /// <summary>
        /// 设置图标缩放
        /// </summary>
        public void SetIconScale(float scale)
        {
            // Multiplies the current size, so calls compound. Example: a 100×100 icon scaled by 2
            // twice ends at 400×400.
            if (iconImage?.rectTransform == null) return;

            RectTransform rt = iconImage.rectTransform;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x * scale, rt.sizeDelta.y * scale);
        }

        /// <summary>
        /// HasIcon is false for an IconButton whose Image was not found.
        /// </summary>
        public bool HasIcon() => Style == ButtonStyle.IconButton && iconImage != null;

        /// <summary>
        /// 设置图标偏移
        /// </summary>
        public void SetIconOffset(Vector2 offset)
        {
            // Silently does nothing when there is no icon Image. The title and description setters
            // below behave the same way.
            if (iconImage?.rectTransform != null)
            {
                iconImage.rectTransform.anchoredPosition = offset;
            }
        }

        /// <summary>
        /// 获取图标偏移
        /// </summary>
        public Vector2 GetIconOffset() => iconImage?.rectTransform?.anchoredPosition ?? Vector2.zero;

        /// <summary>
        /// 设置标题偏移
        /// </summary>
        public void SetTitleOffset(Vector2 offset)
        {
            if (titleText?.rectTransform != null)
            {
                titleText.rectTransform.anchoredPosition = offset;
            }
        }

        /// <summary>
        /// 获取标题偏移
        /// </summary>
        public Vector2 GetTitleOffset() => titleText?.rectTransform?.anchoredPosition ?? Vector2.zero;

        /// <summary>
        /// 设置描述偏移
        /// </summary>
        public void SetDescOffset(Vector2 offset)
        {
            if (descText?.rectTransform != null)
            {
                descText.rectTransform.anchoredPosition = offset;
            }
        }

        /// <summary>
        /// 获取描述偏移
        /// </summary>
        public Vector2 GetDescOffset() => descText?.rectTransform?.anchoredPosition ?? Vector2.zero;

        #endregion

        #region 拖拽控制

        /// <summary>
        /// 设置是否允许拖拽
        /// </summary>
        public void SetDraggable(bool draggable)
        {
            // Only toggles the DragHandler added in Create; no component is created here.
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

        #region 文字设置

        /// <summary>
        /// The text is written even when it is null; only a missing Text component is reported.
        /// </summary>
        public void SetTitle(string text)
        {
            if (titleText != null)
            {
                titleText.text = text;
            }
            else
            {
                ModLog.Warning("[NativeButton] 未找到标题 Text 组件");
            }
        }

        /// <summary>
        /// 获取当前标题字号
        /// </summary>
        public int TitleFontSize => titleText != null ? titleText.fontSize : 0;
        /// <summary>
        /// 获取当前描述字号
        /// </summary>
        public int DescFontSize => descText != null ? descText.fontSize : 0;
        /// <summary>
        /// 同时设置标题和描述字号
        /// </summary>
        public void SetFontSize(int size)
        {
            // A non-positive size leaves both fonts unchanged, because each setter ignores it, but
            // it still resets ExpectedFontSize to 0.
            SetTitleFontSize(size);
            SetDescFontSize(size);
            _configuredFontSize = size > 0 ? size : 0;
        }

        // 按钮配置的字号
        private int _configuredFontSize;

        /// <summary>
        /// 配置的字号。0 = 未设置（用 Unity 默认），>0 = 手动字号
        /// </summary>
        public int ExpectedFontSize => _configuredFontSize;
        /// <summary>
        /// 单独设置标题字号
        /// </summary>
        public void SetTitleFontSize(int size)
        {
            // Best-fit is turned off so the fixed size holds. The component is registered with
            // FontSizeInterceptor with true marking it as the title.
            if (size <= 0 || titleText == null) return;
            titleText.resizeTextForBestFit = false;
            titleText.fontSize = size;
            FontSizeInterceptor.Register(this, titleText, true, size);
        }
        /// <summary>
        /// 单独设置描述字号
        /// </summary>
        public void SetDescFontSize(int size)
        {
            // Skipped when the description shares the title's component, so a single Text is
            // registered only once, as the title.
            if (size <= 0 || descText == null || descText == titleText) return;
            descText.resizeTextForBestFit = false;
            descText.fontSize = size;
            FontSizeInterceptor.Register(this, descText, false, size);
        }

        public string GetTitle() => titleText?.text ?? "";

        public void SetDescription(string text)
        {
            if (descText != null)
            {
                descText.text = text;
            }
            else
            {
                ModLog.Warning("[NativeButton] 未找到描述 Text 组件");
            }
        }

        public string GetDescription() => descText?.text ?? "";

        #endregion

        #region 文字切换
        /// <summary>
        /// 设置文字切换列表，每次点击循环切换
        /// </summary>
        public void SetToggleTexts(string[] texts)
        {
            // A null or empty array clears the list, resets the index to -1 and unsubscribes the
            // cycling handler.
            if (texts == null || texts.Length == 0)
            {
                toggleTexts = null;
                currentToggleIndex = -1;
                OnClick -= OnToggleClick;
                return;
            }
            toggleTexts = texts;
            currentToggleIndex = 0;
            // 直接设标题和描述为第一条
            SetTitle(toggleTexts[0]);
            SetDescription(toggleTexts[0]);
            // Removing before adding keeps exactly one OnToggleClick subscription however many
            // times this is called.
            OnClick -= OnToggleClick;
            OnClick += OnToggleClick;
        }

        private void OnToggleClick()
        {
            if (toggleTexts == null || toggleTexts.Length == 0) return;
            // Wraps around. Example: with 3 texts at index 2, the next click gives (2+1)%3 = 0.
            currentToggleIndex = (currentToggleIndex + 1) % toggleTexts.Length;
            string newText = toggleTexts[currentToggleIndex];
            SetTitle(newText);
            SetDescription(newText);
            ModLog.Info("[NativeButton] 文字切换: " + newText);
        }
        #endregion

        #region 按钮类型切换

        /// <summary>
        /// 切换按钮样式（重建按钮并保留当前状态）
        /// </summary>
        public void SetStyle(ButtonStyle newStyle)
        {
            // Captures all visible state and destroys the old object. It creates a new one under
            // the same parent, replays the state onto it, and then adopts its components into this
            // wrapper.
            if (newStyle == Style)
            {
                return;
            }

            // 保存当前状态
            Vector2 position = GetPosition();
            Vector2 size = GetSize();
            string title = GetTitle();
            string description = GetDescription();
            bool draggable = IsDraggable();
            Vector2 iconOffset = GetIconOffset();
            bool hadIcon = HasIcon();
            Vector2 titleOffset = GetTitleOffset();
            Vector2 descOffset = GetDescOffset();
            // The sprite is read before destruction; it is restored only if the new style is also
            // IconButton.
            Sprite iconSprite = HasIcon() ? iconImage.sprite : null;
            string[] texts = toggleTexts;
            int savedToggleIndex = currentToggleIndex;
            // Saved so a custom name survives, since Create renames the object to
            // NativeButton_{style}.
            string name = gameObject.name;

            // 销毁当前按钮
            UnityEngine.Object.Destroy(gameObject);
            // Unity defers Destroy to the end of the frame, so rectTransform.parent is still
            // readable when the replacement is created on the next line.
            AllInstances.Remove(this);

            // 创建新按钮
            NativeButton newBtn = Create(rectTransform.parent as RectTransform, newStyle);

            // 恢复状态
            if (newBtn != null)
            {
                // If Create returned null, nothing below runs and this wrapper is left without a
                // live object.
                newBtn.gameObject.name = name;
                newBtn.SetPosition(position);
                newBtn.SetSize(size.x, size.y);
                newBtn.SetTitle(title);
                newBtn.SetDescription(description);
                newBtn.SetDraggable(draggable);
                // The offset is restored only if the old button had an icon, so the new IconButton
                // otherwise keeps its starting offset.
                if (hadIcon)
                {
                    newBtn.SetIconOffset(iconOffset);
                }
                newBtn.SetTitleOffset(titleOffset);
                newBtn.SetDescOffset(descOffset);

                // 恢复图标（仅 IconButton）
                if (iconSprite != null && newStyle == ButtonStyle.IconButton)
                {
                    newBtn.SetIcon(iconSprite);
                }

                // 恢复文字切换（保留当前索引，避免用户点击后切换回去）
                if (texts != null)
                {
                    // SetToggleTexts resets to the first entry, and the saved index is applied
                    // right after it so the text shown before the switch returns.
                    newBtn.SetToggleTexts(texts);
                }
                if (savedToggleIndex >= 0)
                {
                    newBtn.SetToggleIndex(savedToggleIndex);
                }
                
                // 将新按钮的属性同步到自身（保持引用有效）
                this.gameObject = newBtn.gameObject;
                // The wrapper takes over the new object's components. OnClick listeners and
                // OnToggleClick subscriptions held by this instance keep working.
                this.menuButton = newBtn.menuButton;
                this.rectTransform = newBtn.rectTransform;
                this.Style = newBtn.Style;
                this.titleText = newBtn.titleText;
                this.descText = newBtn.descText;
                this.iconImage = newBtn.iconImage;
                this.toggleTexts = newBtn.toggleTexts;
                this.currentToggleIndex = newBtn.currentToggleIndex;
                this._dragHandler = newBtn._dragHandler;
                // The new object's submit listener raised newBtn.OnClick. It is replaced so
                // presses raise this wrapper's OnClick instead.
                this.menuButton.OnSubmitPressed.RemoveAllListeners();
                this.menuButton.OnSubmitPressed.AddListener(() => OnClick?.Invoke());
                // Leaves AllInstances holding this wrapper once rather than the temporary newBtn.
                AllInstances.Remove(newBtn);
                AllInstances.Add(this);
            }
        }
        #endregion

        public void SetPosition(Vector2 pos)
        {
            if (rectTransform != null)
                rectTransform.anchoredPosition = pos;
        }
        /// <summary>
        /// Returns Vector2.zero when there is no RectTransform. GetSize below does the same.
        /// </summary>
        public Vector2 GetPosition() => rectTransform?.anchoredPosition ?? Vector2.zero;
        public void SetSize(float w, float h)
        {
            if (rectTransform != null)
                rectTransform.sizeDelta = new Vector2(w, h);
        }
        public Vector2 GetSize() => rectTransform?.sizeDelta ?? Vector2.zero;
        /// <summary>
        /// The ?. operator skips plain C# nulls only, not a destroyed GameObject that still has a
        /// reference.
        /// </summary>
        public void Show() => gameObject?.SetActive(true);
        public void Hide() => gameObject?.SetActive(false);
        /// <summary>
        /// Removes the wrapper from AllInstances, but it stays registered with
        /// NativeUIEventDispatcher.
        /// </summary>
        public void Destroy()
        {
            AllInstances.Remove(this);
            UnityEngine.Object.Destroy(gameObject);
        }

        // 事件监听
        public event UnityAction OnClick;

        /// <summary>
        /// OnClick has no public raise path other than the MenuButton submit listener.
        /// </summary>
        public void AddClickListener(UnityAction action) => OnClick += action;
        public void RemoveClickListener(UnityAction action) => OnClick -= action;
        public void ClearClickListeners()
        {
            if (OnClick != null)
            {
                // GetInvocationList returns a snapshot array, so unsubscribing while looping is
                // allowed. The toggle handler is removed as well.
                foreach (UnityAction action in OnClick.GetInvocationList())
                {
                    OnClick -= action;
                }
            }
        }
        /// <summary>设置文本列表当前索引</summary>
        public void SetToggleIndex(int index)
        {
            // An out-of-range index, or no toggle list, is ignored and leaves the current text
            // unchanged.
            if (toggleTexts == null || index < 0 || index >= toggleTexts.Length) return;
            currentToggleIndex = index;
            SetTitle(toggleTexts[index]);
            SetDescription(toggleTexts[index]);
        }

        /// <summary>监听器数量</summary>
        public int GetListenerCount() => OnClick?.GetInvocationList().Length ?? 0;
    }
}
