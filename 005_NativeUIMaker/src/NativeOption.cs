/*
 * Wraps a clone of the game's Option prefab, a horizontal selector driven by a
 * MenuOptionHorizontal component, so callers can supply their own label, description and option
 * strings. While the clone is inactive, Create removes localization and trigger scripts and blanks
 * every Text. It then finds the label, value and description Texts by child name and reaches the
 * component's optionList, selectedOptionIndex and cancelAction fields by reflection. The wrapper
 * keeps its own options array and currentIndex and writes the index back into the component
 * whenever it changes them. A nested OptionValueWatcher polls the component's index, and when it
 * differs from currentIndex it copies the index in, updates the value text and raises
 * OnOptionChanged.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

namespace NativeUIMaker
{
    public class NativeOption
    {
        public GameObject gameObject { get; private set; }
        public RectTransform rectTransform { get; private set; }
        /// <summary>
        /// Found by type name on the clone's root, so its gameObject is the clone itself.
        /// </summary>
        public Component nativeOptionComponent { get; private set; }
        public Text labelText { get; private set; }
        public Text valueText { get; private set; }
        public Text descText { get; private set; }

        private DragHandler _dragHandler;

        // 选项列表与当前选中索引
        private string[] options;
        /// <summary>
        /// Index into options and mirrored into the component's selectedOptionIndex; SetOptions
        /// clamps it and SetValueWithoutNotify range-checks it, while the watcher copies the
        /// component's value without a check.
        /// </summary>
        private int currentIndex;

        // 反射获取 MenuOptionHorizontal 内置的属性
        private System.Reflection.FieldInfo selectedIndexField;
        /// <summary>
        /// Either field stays null when the component type has no public field with that name;
        /// every use checks for null first.
        /// </summary>
        private System.Reflection.FieldInfo optionListField;

        /// <summary>
        /// Raised only by the watcher, with the new index; SetValueWithoutNotify and SetOptions
        /// never raise it.
        /// </summary>
        public event Action<int> OnOptionChanged;
        /// <summary>
        /// Filled on the first GetUIManager call and reused while it is non-null.
        /// </summary>
        private static UIManager _uiManager;
        /// <summary>
        /// Ensures the purge runs at most once per instance.
        /// </summary>
        private bool _cleaned; // 锁标志位

        public static List<NativeOption> AllInstances = new List<NativeOption>();

        // 缓存 UIManager 单例
        private static UIManager GetUIManager()
        {
            if (_uiManager == null)
            {
                _uiManager = UIManager.instance;
            }
            return _uiManager;
        }

        // 独立刷新文本显示 (剥离原生干扰)
        private void RefreshUI()
        {
            // The label is rewritten only when a non-empty label is cached, so an empty label
            // never clears text here; SetLabel writes labelText directly for that case.
            if (labelText != null && !string.IsNullOrEmpty(_cachedLabel))
            {
                labelText.text = _cachedLabel;
            }
            if (valueText != null && options != null && currentIndex >= 0 && currentIndex < options.Length)
            {
                valueText.text = options[currentIndex];
            }
            // 同步更新原生组件（防止游戏逻辑冲突）
            if (nativeOptionComponent != null && selectedIndexField != null)
            {
                // Keeping the component's index equal to currentIndex is what stops the watcher
                // from seeing a change.
                selectedIndexField.SetValue(nativeOptionComponent, currentIndex);
            }
        }

        // 递归清理：保留白名单内的组件，其余一律移除
        private void PurgeAllNonEssentialComponents()
        {
            if (_cleaned) return;
            _cleaned = true;

            // 【必须有安全类型白名单】
            HashSet<Type> keepTypes = new HashSet<Type>
            {
                typeof(RectTransform),
                typeof(CanvasGroup),
                typeof(Text),
                typeof(Image),
                typeof(CanvasRenderer),

                typeof(MenuOptionHorizontal),
                typeof(OptionValueWatcher),
                typeof(DragHandler),

                typeof(UnityEngine.UI.MenuButton)
            };

            // Matching is by exact runtime type, so subclasses of listed types are destroyed too.
            // DestroyImmediate removes each component at once, and the recursion visits every
            // descendant depth-first. OptionValueWatcher and DragHandler are listed, which is why
            // Create can add them before purging.
            void Clean(GameObject obj, string parentPath)
            {
                string path = parentPath + "/" + obj.name;

                // 遍历所有组件，多出来的全部 DestroyImmediate
                foreach (var c in obj.GetComponents<Component>())
                {
                    if (c == null) continue;

                    if (!keepTypes.Contains(c.GetType()))
                    {
                        UnityEngine.Object.DestroyImmediate(c);
                    }
                }

                // 递归子物体
                foreach (Transform child in obj.transform)
                {
                    Clean(child.gameObject, path);
                }
            }

            Clean(gameObject, gameObject.name);
        }

        // 清理文本：去除首尾空白和 # 字符
        private string SanitizeText(string text)
        {
            // For example, "  #Speed# " becomes "Speed" and null becomes an empty string; every
            // '#' is removed, not only those at the ends.
            return text?.Trim().Replace("#", "") ?? "";
        }

        public static NativeOption Create(RectTransform parent = null)
        {
            if (parent == null)
            {
                parent = UIParent.GetDefaultParent();
            }

            GameObject template = PrefabMenuObjects.Get("Option");
            if (template == null)
            {
                Debug.LogError("[NativeOption] 无法获取 Option 预制体");
                return null;
            }

            // Created without a parent, then parented with worldPositionStays false so the
            // prefab's local layout is kept.
            GameObject go = UnityEngine.Object.Instantiate(template);
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }
            go.name = "NativeOption";

            NativeOption no = new NativeOption();
            no.gameObject = go;
            no.rectTransform = go.GetComponent<RectTransform>();

            if (no.rectTransform == null)
            {
                Debug.LogError("[NativeOption] 预制体缺少 RectTransform");
                UnityEngine.Object.Destroy(go);
                return null;
            }

            no.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            no.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            no.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            no.rectTransform.anchoredPosition = Vector2.zero;
            no.rectTransform.sizeDelta = new Vector2(600f, 80f);

            CanvasGroup cg = go.GetComponent<CanvasGroup>();
            if (cg == null) cg = go.AddComponent<CanvasGroup>();
            cg.alpha = 1f;
            // Unlike labels, the option's group stays interactable so its arrows can be clicked.
            cg.interactable = true;
            cg.blocksRaycasts = true;

            // 获取核心 MenuOptionHorizontal 组件 (保留这个核心，否则左右箭头无法点击)
            no.nativeOptionComponent = go.GetComponent("MenuOptionHorizontal");
            if (no.nativeOptionComponent == null)
            {
                Debug.LogError("[NativeOption] 预制体没有 MenuOptionHorizontal 组件");
                UnityEngine.Object.Destroy(go);
                return null;
            }

            // 在改造阶段，暂时关闭原生组件所在的对象
            no.nativeOptionComponent.gameObject.SetActive(false);

            // 【核心斩断】清理掉原生的自动翻译过滤器，否则会把我们传进去的中文强行洗成英文！
            foreach (var c in go.GetComponentsInChildren<AutoLocalizeTextUI>(true))
            {
                // DestroyImmediate rather than Destroy, so these scripts are already gone when the
                // clone is reactivated below and receive no OnEnable.
                UnityEngine.Object.DestroyImmediate(c);
            }

            // 【核心斩断2】把原生组件上可能挂载的触发器直接移除
            foreach (var c in go.GetComponentsInChildren<StartGameEventTrigger>(true))
                UnityEngine.Object.DestroyImmediate(c);

            // Because the native component sits on the root, only EventTriggers on the root
            // survive this loop; those on children are removed.
            foreach (var c in go.GetComponentsInChildren<UnityEngine.EventSystems.EventTrigger>(true))
            {
                // 留下原生核心组件所在对象上的触发器
                // 移除子物体上多余的
                if (c.gameObject != no.nativeOptionComponent.gameObject)
                    UnityEngine.Object.DestroyImmediate(c);
            }

            // 清空原有文字内容，但保留 Text 组件本身
            foreach (var c in go.GetComponentsInChildren<Text>(true))
            {
                if (c != null)
                {
                    // Blanks the template text on every child, inactive ones included, so nothing
                    // from the prefab shows before the wrapper fills it in.
                    c.text = "";
                }
            }

            // 改造完成后，再把 MenuOptionHorizontal 所在对象打开
            no.nativeOptionComponent.gameObject.SetActive(true);

            // 按名字查找布局中的 Text 组件
            no.labelText = go.transform.Find("Menu Option Label")?.GetComponent<Text>();
            no.valueText = go.transform.Find("Menu Option Text")?.GetComponent<Text>();
            no.descText = go.transform.Find("Description")?.GetComponent<Text>();

            // The description Text is optional, but a missing label or value Text aborts creation
            // and destroys the clone.
            if (no.labelText == null || no.valueText == null)
            {
                Debug.LogError("[NativeOption] 无法找到必要的 Text 组件");
                UnityEngine.Object.Destroy(go);
                return null;
            }

            // ---- MenuOptionHorizontal 原生属性反射 ----
            Type t = no.nativeOptionComponent.GetType();
            // GetField with only a name searches public fields, so a non-public field comes back
            // null.
            no.optionListField = t.GetField("optionList");
            no.selectedIndexField = t.GetField("selectedOptionIndex");

            // 强制重置 cancelAction
            System.Reflection.FieldInfo cancelActionField = t.GetField("cancelAction");
            if (cancelActionField != null)
            {
                // Written whenever the field exists, replacing the prefab's own value.
                cancelActionField.SetValue(no.nativeOptionComponent, GlobalEnums.CancelAction.Left);
            }

            // 初始设置为两个默认选项「关」「开」
            string[] initialOptions = new string[] { "关", "开" };
            // The same array instance is stored in the component and in options.
            if (no.optionListField != null) no.optionListField.SetValue(no.nativeOptionComponent, initialOptions);
            if (no.selectedIndexField != null) no.selectedIndexField.SetValue(no.nativeOptionComponent, 0);

            no.options = initialOptions;
            no.currentIndex = 0;

            // 立刻覆盖文本状态为正确数据
            no.UpdateValueText();

            // 监控原生组件的选中索引变化并触发回调
            OptionValueWatcher watcher = go.AddComponent<OptionValueWatcher>();
            // Init runs after the index has been written as 0, so the watcher starts from that
            // value.
            watcher.Init(no);

            DragHandler dragHandler = go.AddComponent<DragHandler>();
            // 默认禁用拖动
            dragHandler.enabled = false;
            no._dragHandler = dragHandler;

            // 清理多余组件后，强制画布重建
            no.PurgeAllNonEssentialComponents();
            // Runs after the purge, so the value text and index are written again once the other
            // components are gone; the cached label is still empty here, so the label stays blank.
            no.RefreshUI(); // 最后一次重置文本
            go.SetActive(true);
            // Rebuilds canvas layout immediately, now that the clone is active, instead of waiting
            // for the next canvas update.
            UnityEngine.Canvas.ForceUpdateCanvases();

            AllInstances.Add(no);
            NativeUIEventDispatcher.RegisterControl(no);

            return no;
        }

        private void UpdateValueText()
        {
            // Unlike RefreshUI, this leaves the label alone; an out-of-range index or null options
            // array skips the text, but the index is still written to the component.
            if (valueText != null && options != null && currentIndex >= 0 && currentIndex < options.Length)
            {
                valueText.text = options[currentIndex];
            }
            // 同步更新原生组件（防止游戏逻辑冲突）
            if (nativeOptionComponent != null && selectedIndexField != null)
            {
                selectedIndexField.SetValue(nativeOptionComponent, currentIndex);
            }
        }

        // ========== 公共 API ==========

        private string _cachedLabel = "";

        // 标签（小字标题）
        public void SetLabel(string text)
        {
            // Cached so RefreshUI can reapply it; labelText is also written here so that an empty
            // label clears the text.
            _cachedLabel = SanitizeText(text);
            if (labelText != null)
            {
                labelText.text = _cachedLabel;
            }
            RefreshUI();
        }

        public string GetLabel()
        {
            // Reads the displayed Text rather than the cached label.
            return labelText?.text ?? "";
        }

        // 描述（底部小灰字）
        public void SetDescription(string text)
        {
            // Ignored silently when the prefab has no Description child.
            if (descText != null)
            {
                descText.text = SanitizeText(text);
            }
            RefreshUI();
        }

        public string GetDescription()
        {
            return descText?.text ?? "";
        }

        public void SetFontSize(int size)
        {
            // Zero or negative sizes are ignored; best fit is turned off so the fixed size is used
            // instead of being recomputed.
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

        // 设置选项列表（左右切换的选项）
        public void SetOptions(string[] newOptions, int defaultIndex = 0)
        {
            if (newOptions != null)
            {
                for (int i = 0; i < newOptions.Length; i++)
                {
                    // Sanitizes the caller's array in place, so the array passed in is itself
                    // changed, and the wrapper then keeps that same array rather than a copy.
                    newOptions[i] = SanitizeText(newOptions[i]);
                }
            }
            options = newOptions;
            // For example, three options with defaultIndex 7 give Clamp(7, 0, 2) = 2, and a
            // negative default gives 0.
            currentIndex = Mathf.Clamp(defaultIndex, 0, options.Length - 1);

            UpdateValueText();
            RefreshUI();

            // 同步给原生组件
            if (nativeOptionComponent != null && optionListField != null)
            {
                // The component receives the same array instance as options.
                optionListField.SetValue(nativeOptionComponent, options);
            }
        }

        public string[] GetOptions()
        {
            // Returns the stored array itself, not a copy.
            return options;
        }

        // 获取当前选中索引
        public int GetCurrentIndex()
        {
            return currentIndex;
        }

        // 获取当前选中的文本值
        public string GetCurrentValue()
        {
            if (options == null || currentIndex < 0 || currentIndex >= options.Length)
                return "";
            return options[currentIndex];
        }

        // 静默更新选中值并刷新文本
        public void SetValueWithoutNotify(int index)
        {
            // Out-of-range indexes are ignored. Because UpdateValueText also writes the
            // component's index, the watcher finds no difference and OnOptionChanged is not
            // raised.
            if (options == null || index < 0 || index >= options.Length)
                return;
            currentIndex = index;
            UpdateValueText();
            RefreshUI();
        }

        // 监听值变化
        public void AddValueChangedListener(Action<int> listener)
        {
            OnOptionChanged += listener;
        }

        public void RemoveValueChangedListener(Action<int> listener)
        {
            OnOptionChanged -= listener;
        }

        public void SetDraggable(bool draggable)
        {
            if (_dragHandler != null) _dragHandler.enabled = draggable;
        }

        public bool IsDraggable()
        {
            return _dragHandler != null && _dragHandler.enabled;
        }

        public void SetPosition(Vector2 pos)
        {
            if (rectTransform != null)
                rectTransform.anchoredPosition = pos;
        }

        public Vector2 GetPosition()
        {
            return rectTransform?.anchoredPosition ?? Vector2.zero;
        }

        public void SetSize(float width, float height)
        {
            if (rectTransform != null)
                rectTransform.sizeDelta = new Vector2(width, height);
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
            // Removes the registry entry even when the GameObject is already gone.
            AllInstances.Remove(this);
            if (gameObject != null)
                UnityEngine.Object.Destroy(gameObject);
        }

        // ========== 监控哨兵 ==========
        private class OptionValueWatcher : MonoBehaviour
        {
            /// <summary>
            /// Assigned by Init; until then Update returns early.
            /// </summary>
            private NativeOption opt;
            private int lastIndex = -1;
            private int frameCounter;
            /// <summary>
            /// frameCounter counts 1, 2, 3, 4, 5, and only the 5th, 10th, 15th and later multiples
            /// of five reach the comparison in Update.
            /// </summary>
            private const int POLL_INTERVAL = 5;

            public void Init(NativeOption owner)
            {
                opt = owner;
                // Starts from the component's actual index when the field is reachable, otherwise
                // from the wrapper's.
                if (opt.selectedIndexField != null)
                    lastIndex = (int)opt.selectedIndexField.GetValue(opt.nativeOptionComponent);
                else
                    lastIndex = opt.currentIndex;
            }

            void Update()
            {
                // 每5帧轮询一次，减少反射开销
                if (++frameCounter % POLL_INTERVAL != 0) return;
                
                if (opt == null || opt.nativeOptionComponent == null || opt.selectedIndexField == null)
                    return;

                // The cast expects the reflected field to hold an int.
                int current = (int)opt.selectedIndexField.GetValue(opt.nativeOptionComponent);
                // Compared with the wrapper's own index, so SetValueWithoutNotify and SetOptions,
                // which write both, raise nothing.
                if (current != opt.currentIndex)
                {
                    lastIndex = current;
                    // currentIndex is updated before the callback, so listeners calling
                    // GetCurrentIndex or GetCurrentValue see the new choice.
                    opt.currentIndex = current;

                    // 触发外部回调
                    opt.OnOptionChanged?.Invoke(current);

                    // 重新刷新文本
                    if (opt.valueText != null && opt.options != null && current >= 0 && current < opt.options.Length)
                    {
                        // Only the value text is rewritten; an index outside options leaves the
                        // old text, while currentIndex still takes the new value.
                        opt.valueText.text = opt.options[current];
                    }
                }
            }
        }
    }
}
