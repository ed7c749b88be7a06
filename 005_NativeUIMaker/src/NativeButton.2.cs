/*
 * Creates menu buttons by cloning a prefab named after the ButtonStyle, then wraps the clone.
 * Create strips localisation and sound components and sends the MenuButton's submit to this
 * wrapper's OnClick event. It then centres and sizes the rect, adds a disabled DragHandler, and
 * registers the button in AllInstances and with NativeUIEventDispatcher. The largest-font text
 * becomes the title and the next largest the description. Optional toggle texts cycle on each
 * click. SetStyle rebuilds the GameObject from another prefab and repoints this wrapper at it, so
 * references held by callers stay valid.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Object = UnityEngine.Object;
using UnityEngine.EventSystems;

namespace NativeUIMaker
{
    public class NativeButton
    {
        public GameObject gameObject { get; private set; }
        public MenuButton menuButton { get; private set; }
        public RectTransform rectTransform { get; private set; }
        public ButtonStyle Style { get; private set; }
        
        /// <summary>
        /// Every Text under the clone, inactive ones included. titleText and descText are chosen
        /// from this set by font size.
        /// </summary>
        private UnityEngine.UI.Text[] allTexts;
        private UnityEngine.UI.Text titleText;
        private UnityEngine.UI.Text descText;
        private UnityEngine.UI.Image iconImage;
        
        /// <summary>
        /// currentToggleIndex is −1 while no toggle texts are set; otherwise it indexes
        /// toggleTexts.
        /// </summary>
        public string[] toggleTexts;
        public int currentToggleIndex = -1;
        
        /// <summary>
        /// Raised by the listener Create puts on MenuButton.OnSubmitPressed. SetToggleTexts also
        /// subscribes OnToggleClick here.
        /// </summary>
        public event UnityAction OnClick;
        
        private DragHandler _dragHandler;
        
        public static List<NativeButton> AllInstances = new List<NativeButton>();
        
        public static NativeButton Create(RectTransform parent = null, ButtonStyle style = ButtonStyle.IconButton)
        {
            if (parent == null)
            {
                // If no default parent exists either, the clone stays at the scene root.
                parent = UIParent.GetDefaultParent();
            }
            
            // The style's enum name is the prefab key, so ButtonStyle.SmallButton looks up
            // "SmallButton".
            string prefabName = style.ToString();
            GameObject prefab = PrefabMenuObjects.Get(prefabName);
            
            if (prefab == null)
            {
                Debug.LogError($"[NativeButton] 无法获取 {prefabName} 预制体");
                return null;
            }
            
            GameObject buttonObj = Object.Instantiate(prefab);
            
            if (parent != null)
            {
                // With worldPositionStays false, the prefab's local layout values are kept
                // relative to the new parent.
                buttonObj.transform.SetParent(parent, false);
            }
            buttonObj.name = $"NativeButton_{style}";
            
            NativeButton btn = new NativeButton();
            btn.gameObject = buttonObj;
            btn.menuButton = buttonObj.GetComponent<MenuButton>();
            btn.rectTransform = buttonObj.GetComponent<RectTransform>();
            btn.Style = style;
            
            if (btn.menuButton == null)
            {
                Debug.LogError($"[NativeButton] 预制体 {prefabName} 缺少 MenuButton 组件！按钮 {buttonObj.name} 将不可用，已销毁。");
                // The clone is destroyed and null is returned. Callers such as NativeArrow.Create
                // must check for null.
                Object.Destroy(buttonObj);
                return null;
            }
            
            if (style == ButtonStyle.IconButton)
            {
                // Transform.Find with a plain name looks only at direct children. If there is no
                // "Image" child, the root's own Image is used.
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
                        Debug.LogWarning($"[NativeButton] IconButton 未找到 Image 组件，图标功能不可用");
                    }
                }
                // 提前设置图标偏移，确保第一次 SetIcon 时使用正确位置
                if (btn.iconImage != null)
                {
                    btn.SetIconOffset(new Vector2(-400f, -20f)); // 向左偏移，避开文字
                }
            }
            
            btn.allTexts = buttonObj.GetComponentsInChildren<UnityEngine.UI.Text>(true);
            
            // Example: Texts with font sizes 24, 48 and 32 give title 48 and description 32. Equal
            // sizes keep hierarchy order because OrderByDescending is stable.
            UnityEngine.UI.Text[] sortedTexts = btn.allTexts
                .Where(t => t != null)
                .OrderByDescending(t => t.fontSize)
                .ToArray();
            
            if (sortedTexts.Length > 0)
            {
                btn.titleText = sortedTexts[0];
            }
            if (sortedTexts.Length > 1)
            {
                btn.descText = sortedTexts[1];
            }
            else if (sortedTexts.Length == 1)
            {
                // Title and description then point to the same Text, so the later of SetTitle and
                // SetDescription decides what shows.
                btn.descText = sortedTexts[0]; // 只有一个文本时共用
            }
            
            AutoLocalizeTextUI[] autoLocalizeComponents = buttonObj.GetComponentsInChildren<AutoLocalizeTextUI>(true);
            foreach (AutoLocalizeTextUI comp in autoLocalizeComponents)
            {
                // Object.Destroy is deferred to the end of the frame, so these components are
                // still present for the rest of Create.
                Object.Destroy(comp);
            }
            
            // *** 彻底移除提交音效组件 ***
            // 1. 移除 EventTrigger（点击音效的触发器）
            EventTrigger[] eventTriggers = buttonObj.GetComponentsInChildren<EventTrigger>(true);
            foreach (EventTrigger trigger in eventTriggers)
            {
                Object.Destroy(trigger);
            }
            
            // 2. 移除 StartGameEventTrigger 组件
            StartGameEventTrigger[] startGameTriggers = buttonObj.GetComponentsInChildren<StartGameEventTrigger>(true);
            foreach (StartGameEventTrigger trigger in startGameTriggers)
            {
                Object.Destroy(trigger);
            }
            
            // 3. 移除所有 AudioSource 组件（实际播放音频的地方）
            AudioSource[] audioSources = buttonObj.GetComponentsInChildren<AudioSource>(true);
            foreach (AudioSource audioSource in audioSources)
            {
                Object.Destroy(audioSource);
            }
            
            // 4. 移除类型名包含 Audio 的组件
            Component[] allComponents = buttonObj.GetComponentsInChildren<Component>(true);
            // A broad sweep by type name; any component type whose name contains "Audio" is
            // destroyed. AudioSources already scheduled above are still non-null here because
            // destruction is deferred.
            foreach (Component comp in allComponents)
            {
                if (comp != null)
                {
                    string typeName = comp.GetType().Name;
                    if (typeName.Contains("Audio"))
                    {
                        Object.Destroy(comp);
                    }
                }
            }
            
            // Drops the prefab's own submit listeners, so pressing the button runs only this
            // wrapper's OnClick subscribers.
            btn.menuButton.OnSubmitPressed.RemoveAllListeners();
            
            btn.menuButton.cancelAction = GlobalEnums.CancelAction.DoNothing;
            btn.menuButton.playSubmitSound = false;
            
            Navigation nav = new Navigation();
            nav.mode = Navigation.Mode.Automatic;
            btn.menuButton.navigation = nav;
            
            // The lambda captures this wrapper, not the GameObject. SetStyle therefore installs
            // its own listener on the rebuilt MenuButton.
            btn.menuButton.OnSubmitPressed.AddListener(() =>
            {
                btn.OnClick?.Invoke();
            });
            
            CanvasGroup canvasGroup = buttonObj.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = buttonObj.AddComponent<CanvasGroup>();
            }
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            
            // With centred anchors and pivot, anchoredPosition is the offset of the button's
            // centre from the parent's centre. SetPosition(100, 0) puts it 100 units right of
            // centre.
            if (btn.rectTransform != null)
            {
                btn.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                btn.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                btn.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                btn.rectTransform.anchoredPosition = Vector2.zero;
                btn.rectTransform.sizeDelta = new Vector2(400f, 100f);
            }
            
            // DragHandler.OnBeginDrag returns while the handler is disabled. SetDraggable is the
            // switch for it.
            DragHandler dragHandler = buttonObj.AddComponent<DragHandler>();
            dragHandler.enabled = false; // 默认禁用，仅在编辑模式下启用
            btn._dragHandler = dragHandler;
            
            // Activated in case the prefab is stored inactive.
            buttonObj.SetActive(true);
            
            AllInstances.Add(btn);
            
            // Registered last, once the button is fully set up.
            NativeUIEventDispatcher.RegisterControl(btn);
            
            return btn;
        }
        
        public static NativeButton Create(RectTransform parent = null)
        {
            return Create(parent, ButtonStyle.IconButton);
        }
        
        public static Sprite LoadSpriteFromFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return null;
            }
            
            string resolvedPath = filePath;
            // A rooted path is used as given. A relative path is tried under the plugin directory
            // first. If that file is missing, the original relative path is checked again against
            // the process's current directory, so "icons/a.png" can still load from there.
            if (!System.IO.Path.IsPathRooted(filePath))
            {
                if (!string.IsNullOrEmpty(NativeUIMakerMod.PluginDirectory))
                {
                    string pluginRelativePath = System.IO.Path.Combine(NativeUIMakerMod.PluginDirectory, filePath);
                    if (System.IO.File.Exists(pluginRelativePath))
                    {
                        resolvedPath = pluginRelativePath;
                    }
                    else
                    {
                        Debug.LogWarning($"[NativeButton] 相对路径文件不存在（插件目录）: {pluginRelativePath}");
                    }
                }
            }
            
            if (!System.IO.File.Exists(resolvedPath))
            {
                Debug.LogError($"[NativeButton] 文件不存在: {resolvedPath}");
                return null;
            }
            
            try
            {
                // The empty loop blocks the calling thread until the read completes, so the method
                // returns its sprite synchronously.
                using (WWW www = new WWW("file://" + resolvedPath))
                {
                    while (!www.isDone)
                    {
                        // 等待加载
                    }
                    
                    if (!string.IsNullOrEmpty(www.error))
                    {
                        Debug.LogError($"[NativeButton] WWW 加载失败: {www.error}");
                        return null;
                    }
                    
                    Texture2D texture = www.texture;
                    
                    if (texture != null)
                    {
                        // The sprite covers the whole texture with a centred pivot. A 64x64 image
                        // gives Rect(0, 0, 64, 64) and pivot (0.5, 0.5).
                        Sprite sprite = Sprite.Create(
                            texture,
                            new Rect(0, 0, texture.width, texture.height),
                            new Vector2(0.5f, 0.5f)
                        );
                        return sprite;
                    }
                    else
                    {
                        Debug.LogError($"[NativeButton] 无法从文件创建纹理: {resolvedPath}");
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[NativeButton] 加载图标失败: {ex.Message}");
                return null;
            }
        }
        
        public void SetIcon(Sprite sprite)
        {
            // Only IconButton has iconImage set in Create; other styles are refused here.
            if (Style != ButtonStyle.IconButton)
            {
                Debug.LogWarning($"[NativeButton] 只有 IconButton 可以设置图标");
                return;
            }
            
            if (iconImage != null)
            {
                iconImage.sprite = sprite;
            }
            else
            {
                Debug.LogWarning($"[NativeButton] 无法设置图标，未找到 Image 组件");
            }
        }
        
        public void SetIconFromFile(string filePath)
        {
            Sprite sprite = LoadSpriteFromFile(filePath);
            if (sprite != null)
            {
                SetIcon(sprite);
            }
        }
        
        /// <summary>
        /// Multiplies the current size, so calls compound. Scaling by 2 twice gives four times the
        /// size, and 0.5 undoes a 2.
        /// </summary>
        public void SetIconScale(float scale)
        {
            if (iconImage?.rectTransform != null)
            {
                RectTransform rt = iconImage.rectTransform;
                rt.sizeDelta = new Vector2(rt.sizeDelta.x * scale, rt.sizeDelta.y * scale);
            }
        }
        
        public bool HasIcon()
        {
            return Style == ButtonStyle.IconButton && iconImage != null;
        }
        
        public void SetIconOffset(Vector2 offset)
        {
            if (iconImage?.rectTransform != null)
            {
                iconImage.rectTransform.anchoredPosition = offset;
            }
        }
        
        public Vector2 GetIconOffset()
        {
            return iconImage?.rectTransform?.anchoredPosition ?? Vector2.zero;
        }
        
        public void SetTitleOffset(Vector2 offset)
        {
            if (titleText?.rectTransform != null)
            {
                titleText.rectTransform.anchoredPosition = offset;
            }
        }
        
        public Vector2 GetTitleOffset()
        {
            return titleText?.rectTransform?.anchoredPosition ?? Vector2.zero;
        }
        
        public void SetDescOffset(Vector2 offset)
        {
            if (descText?.rectTransform != null)
            {
                descText.rectTransform.anchoredPosition = offset;
            }
        }
        
        public Vector2 GetDescOffset()
        {
            return descText?.rectTransform?.anchoredPosition ?? Vector2.zero;
        }
        
        /// <summary>
        /// Draggable simply means the DragHandler component is enabled.
        /// </summary>
        public void SetDraggable(bool draggable)
        {
            if (_dragHandler != null)
            {
                _dragHandler.enabled = draggable;
            }
        }
        
        public bool IsDraggable()
        {
            return _dragHandler != null && _dragHandler.enabled;
        }

        public void SetTitle(string text)
        {
            if (titleText != null)
            {
                titleText.text = text;
            }
            else
            {
                Debug.LogWarning($"[NativeButton] 未找到标题 Text 组件");
            }
        }
        
        public string GetTitle()
        {
            return titleText?.text ?? "";
        }
        
        public void SetDescription(string text)
        {
            if (descText != null)
            {
                descText.text = text;
            }
            else
            {
                Debug.LogWarning($"[NativeButton] 未找到描述 Text 组件");
            }
        }
        
        public string GetDescription()
        {
            return descText?.text ?? "";
        }
        
        public void SetToggleTexts(string[] texts)
        {
            // Null or empty input turns toggling off and detaches OnToggleClick.
            if (texts == null || texts.Length == 0)
            {
                toggleTexts = null;
                currentToggleIndex = -1;
                OnClick -= OnToggleClick;
                return;
            }
            
            toggleTexts = texts;
            currentToggleIndex = 0;
            SetTitle(toggleTexts[0]);
            SetDescription(toggleTexts[0]);
            
            // Unsubscribing before subscribing keeps exactly one OnToggleClick on this event,
            // however many times SetToggleTexts is called.
            OnClick -= OnToggleClick;
            OnClick += OnToggleClick;
        }
        
        private void OnToggleClick()
        {
            if (toggleTexts == null || toggleTexts.Length == 0)
            {
                return;
            }
            
            // Wraps around: with three texts, index 2 goes back to 0. Title and description both
            // show the new text.
            currentToggleIndex = (currentToggleIndex + 1) % toggleTexts.Length;
            string currentText = toggleTexts[currentToggleIndex];
            
            SetTitle(currentText);
            SetDescription(currentText);
            
            Debug.Log($"[NativeButton] 文字切换: {currentText}");
        }
        
        /// <summary>
        /// Replaces the GameObject with one built from the new style's template and copies over the
        /// position, size, texts, offsets, icon, toggle state and draggable flag. OnClick listeners
        /// stay on this instance, and the new object's submit invokes this instance's OnClick.
        /// </summary>
        public void SetStyle(ButtonStyle newStyle)
        {
            if (newStyle == Style)
            {
                return;
            }
            
            // All state is read before the old object is destroyed, because the getters read from
            // its components.
            Vector2 currentPos = GetPosition();
            Vector2 currentSize = GetSize();
            string currentTitle = GetTitle();
            string currentDesc = GetDescription();
            bool wasDraggable = IsDraggable();
            Vector2 iconOffset = GetIconOffset();
            bool hadIcon = HasIcon();
            Vector2 titleOffset = GetTitleOffset();
            Vector2 descOffset = GetDescOffset();
            // A sprite is carried over only when the old button was an IconButton with an image.
            Sprite currentSprite = HasIcon() ? iconImage.sprite : null;
            string[] currentToggleTexts = toggleTexts;
            int currentIndex = currentToggleIndex;
            
            // Destruction is deferred to the end of the frame, so rectTransform.parent is still
            // readable when Create runs next.
            UnityEngine.Object.Destroy(gameObject);
            AllInstances.Remove(this);
            
            // Create adds newBtn to AllInstances and registers newBtn with the dispatcher. This
            // wrapper was removed just above and is not re-added.
            NativeButton newBtn = Create(rectTransform.parent as RectTransform, newStyle);
            
            if (newBtn != null)
            {
                newBtn.SetPosition(currentPos);
                newBtn.SetSize(currentSize.x, currentSize.y);
                newBtn.SetTitle(currentTitle);
                newBtn.SetDescription(currentDesc);
                newBtn.SetDraggable(wasDraggable);
                if (hadIcon)
                {
                    newBtn.SetIconOffset(iconOffset);
                }
                newBtn.SetTitleOffset(titleOffset);
                newBtn.SetDescOffset(descOffset);
                
                if (currentSprite != null && newStyle == ButtonStyle.IconButton)
                {
                    newBtn.SetIcon(currentSprite);
                }
                
                // SetToggleTexts resets newBtn's index to 0, and SetToggleIndex then restores the
                // saved index. This wrapper's own OnClick still holds its OnToggleClick, which
                // acts on the fields copied below.
                if (currentToggleTexts != null)
                {
                    newBtn.SetToggleTexts(currentToggleTexts);
                }
                if (currentIndex >= 0)
                {
                    newBtn.SetToggleIndex(currentIndex);
                }
                
                this.gameObject = newBtn.gameObject;
                this.menuButton = newBtn.menuButton;
                this.rectTransform = newBtn.rectTransform;
                this.Style = newBtn.Style;
                this.titleText = newBtn.titleText;
                this.descText = newBtn.descText;
                this.iconImage = newBtn.iconImage;
                this.toggleTexts = newBtn.toggleTexts;
                this.currentToggleIndex = newBtn.currentToggleIndex;
                this._dragHandler = newBtn._dragHandler;
                // Replaces the listener Create installed, which raised newBtn.OnClick, so submit
                // now raises this wrapper's OnClick and reaches its existing subscribers.
                this.menuButton.OnSubmitPressed.RemoveAllListeners();
                this.menuButton.OnSubmitPressed.AddListener(() =>
                {
                    OnClick?.Invoke();
                });
            }
        }
        
        public void SetPosition(Vector2 pos)
        {
            if (rectTransform != null)
            {
                rectTransform.anchoredPosition = pos;
            }
        }
        
        public Vector2 GetPosition()
        {
            return rectTransform?.anchoredPosition ?? Vector2.zero;
        }
        
        public void SetSize(float w, float h)
        {
            if (rectTransform != null)
            {
                rectTransform.sizeDelta = new Vector2(w, h);
            }
        }
        
        public Vector2 GetSize()
        {
            return rectTransform?.sizeDelta ?? Vector2.zero;
        }
        
        public void Show()
        {
            gameObject?.SetActive(true);
        }

        public void Hide()
        {
            gameObject?.SetActive(false);
        }

        public void Destroy()
        {
            AllInstances.Remove(this);
            UnityEngine.Object.Destroy(gameObject);
        }
        
        public void AddClickListener(UnityAction action)
        {
            OnClick += action;
        }
        
        public void RemoveClickListener(UnityAction action)
        {
            OnClick -= action;
        }
        
        /// <summary>
        /// The invocation list is a snapshot, so removing each delegate while iterating empties the
        /// event. OnToggleClick is removed too, so toggle cycling stops until SetToggleTexts is
        /// called again.
        /// </summary>
        public void ClearClickListeners()
        {
            if (OnClick != null)
            {
                foreach (UnityAction action in OnClick.GetInvocationList())
                {
                    OnClick -= action;
                }
            }
        }
        
        public void SetToggleIndex(int index)
        {
            // Out-of-range input is ignored. With three texts, index 3 or −1 leaves the current
            // text unchanged.
            if (toggleTexts == null || index < 0 || index >= toggleTexts.Length)
            {
                return;
            }
            currentToggleIndex = index;
            SetTitle(toggleTexts[index]);
            SetDescription(toggleTexts[index]);
        }
        
        public int GetListenerCount()
        {
            // Counts every subscribed delegate, including OnToggleClick when toggle texts are set.
            return OnClick?.GetInvocationList().Length ?? 0;
        }
    }
}
