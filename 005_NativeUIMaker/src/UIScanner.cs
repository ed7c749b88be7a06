/*
 * Walks a UI hierarchy one GameObject at a time and builds a text report for each object. On the
 * first ScanNext, EnsureTargets collects the root and all of its descendants into _targets. The
 * root is the transform given to SetCustomRoot, or the UICanvas of UIManager.instance when none is
 * set. Each ScanNext reports the object at _currentIndex, raises OnScanCompleted with that object
 * and its report, then advances. A report holds the path, every component with its reflected field
 * values, extra lines for known UI types, and the direct children.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace NativeUIMaker
{
    public class UIScanner
    {
        // 字段查看的绑定标志：包含实例/静态、公共/非公共
        private static readonly BindingFlags _allFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Snapshot of the hierarchy taken once per root, so objects added or removed after
        /// collection are not picked up until SetCustomRoot resets it.
        /// </summary>
        private List<GameObject> _targets;
        private int _currentIndex;
        private bool _initialized;
        // 指定自定义扫描根节点（例如 BenchFade/TMPro Container）
        private Transform _customRoot;

        // 支持外部处理每个 GameObject 的扫描结果（传入 GameObject）
        public event Action<GameObject, string> OnScanCompleted;

        public UIScanner()
        {
            _targets = new List<GameObject>();
        }

        /// <summary>
        /// 设置自定义扫描根 Transform（例如 BenchFade/TMPro Container）
        /// 设置后 EnsureTargets 会扫描该 Transform 下所有子对象
        /// </summary>
        public void SetCustomRoot(Transform root)
        {
            // Clearing _initialized and the list makes the next ScanNext collect again from the
            // new root, and passing null falls back to the canvas.
            _customRoot = root;
            _initialized = false;
            _targets.Clear();
            _currentIndex = 0;
        }

        private void EnsureTargets()
        {
            if (_initialized) return;
            // The flag is set before collection, so a failed canvas lookup is not retried: the
            // list stays empty and ScanNext keeps returning false until SetCustomRoot is called.
            _initialized = true;

            if (_customRoot != null)
            {
                // 从自定义根开始收集所有子对象
                CollectAllGameObjects(_customRoot, _targets);
                Debug.Log($"[UIScanner] 共收集到 {_targets.Count} 个 UI 元素（自定义根: {_customRoot.name}）");
            }
            else
            {
                var root = UIManager.instance?.UICanvas;
                if (root == null)
                {
                    Debug.LogError("[UIScanner] 无法获取 UICanvas");
                    return;
                }

                CollectAllGameObjects(root.transform, _targets);
                Debug.Log($"[UIScanner] 共收集到 {_targets.Count} 个 UI 元素");
            }
        }

        /// <summary>
        /// Pre-order recursion puts each parent before its children, so index 0 is the root itself;
        /// a root A with children B (which holds C) and D yields [A, B, C, D].
        /// </summary>
        private void CollectAllGameObjects(Transform parent, List<GameObject> list)
        {
            list.Add(parent.gameObject);
            foreach (Transform child in parent)
            {
                CollectAllGameObjects(child, list);
            }
        }

        /// <summary>
        /// 扫描下一个 GameObject
        /// </summary>
        /// <returns>如果还有 GameObject 需要扫描返回 true，否则返回 false</returns>
        public bool ScanNext()
        {
            // Collection happens lazily here, so subscribing to OnScanCompleted before the first
            // call is enough to receive every object.
            EnsureTargets();

            if (_currentIndex >= _targets.Count)
            {
                return false;
            }

            var go = _targets[_currentIndex];
            // The report is built before _currentIndex is incremented because its header uses
            // _currentIndex + 1 as the position counter.
            string scanInfo = ScanGameObjectDeep(go);

            // 触发事件，由外部处理每个 GameObject 的扫描结果
            OnScanCompleted?.Invoke(go, scanInfo);

            _currentIndex++;
            return true;
        }

        private string ScanGameObjectDeep(GameObject go)
        {
            var sb = new StringBuilder();
            // For index 0 of 40 targets the header reads [1/40] followed by the full path such as
            // Canvas/Panel/Button.
            sb.AppendLine($"\n========== [{_currentIndex + 1}/{_targets.Count}] {GetFullPath(go.transform)} ==========");
            sb.AppendLine($"Active: {go.activeSelf} | Layer: {go.layer} | Tag: {go.tag}");

            var components = go.GetComponents<Component>();
            sb.AppendLine($"Components ({components.Length}):");

            foreach (var comp in components)
            {
                // GetComponents can return null entries for components whose script cannot be
                // loaded, so these are listed without dumping.
                if (comp == null)
                {
                    sb.AppendLine("  - (null component)");
                    continue;
                }

                sb.AppendLine($"  - {comp.GetType().FullName}");
                DumpAllFields(comp, sb, "    ");
                // Every check in DumpSpecialComponents is independent, so a component matching
                // several types gets each matching block.
                DumpSpecialComponents(comp, sb);
            }

            // Only names and paths of direct children are listed here; each descendant gets its
            // own full entry when its turn in _targets comes.
            if (go.transform.childCount > 0)
            {
                sb.AppendLine($"Direct children ({go.transform.childCount}):");
                foreach (Transform child in go.transform)
                {
                    sb.AppendLine($"    - {child.name} (Path: {GetFullPath(child)})");
                }
            }

            sb.AppendLine();
            return sb.ToString();
        }

        private void DumpAllFields(Component comp, StringBuilder sb, string indent)
        {
            var type = comp.GetType();
            // Without DeclaredOnly this returns the type's own fields plus inherited public and
            // protected ones, but not private fields declared in base classes.
            var fields = type.GetFields(_allFlags);

            if (fields.Length == 0)
            {
                sb.AppendLine($"{indent}(No fields accessible)");
                return;
            }

            foreach (var field in fields)
            {
                // 跳过静态常量等无法获取的字段
                if (field.IsStatic && field.IsLiteral) continue;

                // Any exception is written inline as the field's value, so one unreadable field
                // does not abort the rest of the report.
                try
                {
                    object value = field.GetValue(comp);
                    string valueStr = FormatFieldValue(value);
                    sb.AppendLine($"{indent}{field.Name} = {valueStr}");
                }
                catch (Exception e)
                {
                    sb.AppendLine($"{indent}{field.Name} = <error: {e.Message}>");
                }
            }
        }

        private string FormatFieldValue(object value)
        {
            if (value == null) return "null";

            // Types are matched exactly, so a RectTransform value does not take the Transform
            // branch and falls through to ToString.
            var type = value.GetType();

            // Unity 常见类型展开
            if (type == typeof(Vector2))
            {
                var v = (Vector2)value;
                // A Vector2 of (1.234, 5) prints as (1.23, 5.00).
                return $"({v.x:F2}, {v.y:F2})";
            }
            if (type == typeof(Vector3))
            {
                var v = (Vector3)value;
                return $"({v.x:F2}, {v.y:F2}, {v.z:F2})";
            }
            if (type == typeof(Color))
            {
                var c = (Color)value;
                return $"RGBA({c.r:F2}, {c.g:F2}, {c.b:F2}, {c.a:F2})";
            }
            if (type == typeof(Rect))
            {
                var r = (Rect)value;
                return $"x:{r.x:F1} y:{r.y:F1} w:{r.width:F1} h:{r.height:F1}";
            }
            if (type == typeof(Sprite))
            {
                var s = (Sprite)value;
                // After the cast, != uses UnityEngine.Object equality, so a destroyed sprite that
                // passed the reference null check above still prints null.
                return s != null ? $"{s.name} (Texture: {s.texture?.name})" : "null";
            }
            if (type == typeof(Font))
            {
                var f = (Font)value;
                return f?.name ?? "null";
            }
            if (type == typeof(Transform))
            {
                var t = (Transform)value;
                return t != null ? GetFullPath(t) : "null";
            }
            if (type == typeof(GameObject))
            {
                var g = (GameObject)value;
                return g != null ? GetFullPath(g.transform) : "null";
            }

            // 委托/事件
            if (value is Delegate del)
            {
                // For a multicast delegate, Method reports only the last method in its invocation
                // list.
                return $"Delegate: {del.Method?.DeclaringType?.Name}.{del.Method?.Name}";
            }

            // 数组
            if (type.IsArray)
            {
                var arr = (Array)value;
                // Arrays report only their length, never their elements.
                return $"[{arr.Length}] items";
            }

            // List<T>
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                // The dynamic binding reads Count at runtime for any List<T>; other collection
                // types fall through to ToString.
                dynamic list = value;
                return $"List (Count: {list.Count})";
            }

            // 其他对象：使用 ToString，过长时截断
            string str = value.ToString();
            // A 250-character string is cut to its first 200 characters followed by "...".
            if (str.Length > 200) str = str.Substring(0, 200) + "...";
            return str;
        }

        /// <summary>
        /// 针对常见的 UI 组件做额外深度挖掘
        /// </summary>
        private void DumpSpecialComponents(Component comp, StringBuilder sb)
        {
            // 文本组件
            if (comp is Text txt)
            {
                // These lines add property values that the field dump above shows only as raw
                // backing fields.
                sb.AppendLine($"      >>> Text Content: \"{txt.text}\"");
                sb.AppendLine($"      >>> Font: {txt.font?.name}, FontSize: {txt.fontSize}, Style: {txt.fontStyle}");
                sb.AppendLine($"      >>> Color: {txt.color}");
                sb.AppendLine($"      >>> Alignment: {txt.alignment}, LineSpacing: {txt.lineSpacing}");
                sb.AppendLine($"      >>> BestFit: {txt.resizeTextForBestFit}, Min/Max: {txt.resizeTextMinSize}/{txt.resizeTextMaxSize}");
            }

            // 图片组件
            if (comp is Image img)
            {
                sb.AppendLine($"      >>> Sprite: {(img.sprite != null ? img.sprite.name : "null")}");
                sb.AppendLine($"      >>> Image Type: {img.type}, Fill Method: {img.fillMethod}");
                sb.AppendLine($"      >>> Color: {img.color}");
                sb.AppendLine($"      >>> Raycast Target: {img.raycastTarget}");
            }

            // RectTransform 细节
            if (comp is RectTransform rt)
            {
                sb.AppendLine($"      >>> anchoredPosition: {rt.anchoredPosition}");
                sb.AppendLine($"      >>> sizeDelta: {rt.sizeDelta}");
                sb.AppendLine($"      >>> anchorMin: {rt.anchorMin}, anchorMax: {rt.anchorMax}");
                sb.AppendLine($"      >>> pivot: {rt.pivot}");
                sb.AppendLine($"      >>> localScale: {rt.localScale}");
            }

            // MenuSelectable / MenuButton 专属
            if (comp is MenuSelectable menuSel)
            {
                sb.AppendLine($"      >>> CancelAction: {menuSel.cancelAction}");
                sb.AppendLine($"      >>> Interactable: {menuSel.interactable}");
                if (menuSel.selectHighlight != null)
                    sb.AppendLine($"      >>> Highlight Animator: {menuSel.selectHighlight.name}");
            }

            if (comp is MenuButton menuBtn)
            {
                sb.AppendLine($"      >>> ButtonType: {menuBtn.buttonType}");
                sb.AppendLine($"      >>> FlashEffect: {(menuBtn.flashEffect != null ? menuBtn.flashEffect.name : "null")}");
                // GetPersistentEventCount counts only listeners stored with the event, not ones
                // added at runtime, and the line is omitted when that count is zero.
                if (menuBtn.OnSubmitPressed != null && menuBtn.OnSubmitPressed.GetPersistentEventCount() > 0)
                {
                    sb.AppendLine($"      >>> OnSubmitPressed listeners: {menuBtn.OnSubmitPressed.GetPersistentEventCount()}");
                }
            }

            // Animator 状态
            if (comp is Animator anim)
            {
                sb.AppendLine($"      >>> Runtime Animator Controller: {anim.runtimeAnimatorController?.name}");
                // Only layer 0 is read, and the state is printed as a path hash rather than a
                // name.
                sb.AppendLine($"      >>> Current state: {anim.GetCurrentAnimatorStateInfo(0).fullPathHash}");
            }

            // Slider
            if (comp is Slider slider)
            {
                sb.AppendLine($"      >>> Value: {slider.value}, Min: {slider.minValue}, Max: {slider.maxValue}");
                sb.AppendLine($"      >>> Whole Numbers: {slider.wholeNumbers}");
                sb.AppendLine($"      >>> Direction: {slider.direction}");
            }

            // Toggle
            if (comp is Toggle toggle)
            {
                sb.AppendLine($"      >>> IsOn: {toggle.isOn}");
                sb.AppendLine($"      >>> Toggle Transition: {toggle.toggleTransition}");
            }

            // InputField
            if (comp is InputField input)
            {
                sb.AppendLine($"      >>> Text: \"{input.text}\"");
                sb.AppendLine($"      >>> Placeholder: {(input.placeholder != null ? input.placeholder.ToString() : "null")}");
                sb.AppendLine($"      >>> ContentType: {input.contentType}, CharacterLimit: {input.characterLimit}");
            }
        }

        private string GetFullPath(Transform t)
        {
            // A null transform yields an empty path instead of throwing.
            if (t == null) return "";
            var path = new List<string>();
            while (t != null)
            {
                // Inserting at the front while walking up to the root produces a root-first path
                // such as Canvas/Panel/Button.
                path.Insert(0, t.name);
                t = t.parent;
            }
            return string.Join("/", path);
        }
    }
}
