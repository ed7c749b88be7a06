/*
 * Builds an arrow-only control on top of a SmallButton-style NativeButton. Create blanks the
 * button's texts and background, keeps it interactable with raycasts on, and switches off its
 * DragHandler. It then finds the CursorLeft and CursorRight children, pins them opaque, and shows
 * one of them for the requested direction. Up and Down reuse CursorLeft and rotate the whole
 * button root by 90 or -90 degrees about Z. Create's call to SetDirection locks the direction, so
 * later SetDirection calls do nothing. Every arrow Create returns joins the static AllInstances
 * list and leaves it only through Destroy; the remaining members forward to the RectTransform or
 * the wrapped NativeButton.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using System.Collections.Generic;

namespace NativeUIMaker
{
    /// <summary>
    /// 无文字（或极短文字）的纯箭头控件，用于创建类似 ↑/↓ 的上下箭头按钮。
    /// 内部包装一个 NativeButton，设置 SmallButton 样式，并隐藏文字背景。
    /// </summary>
    public class NativeArrow
    {
        /// <summary>
        /// 箭头方向枚举，用于 SetDirection
        /// </summary>
        public enum Direction
        {
            /// <summary>
            /// Only Left and Right have their own cursor objects; Up and Down are drawn with
            /// CursorLeft plus a rotation.
            /// </summary>
            Left,
            Right,
            Up,
            Down
        }

        /// <summary>
        /// Holds Left, the enum's default, until SetDirection runs; after that, GetDirection
        /// returns it unchanged.
        /// </summary>
        private Direction _direction; // 当前方向
        private bool _directionLocked = false; // 方向是否已锁定（一经设置不可更改）

        /// <summary>
        /// 静态列表，用于记录所有已创建的 NativeArrow 实例
        /// </summary>
        public static List<NativeArrow> AllInstances = new List<NativeArrow>();

        #region 属性

        /// <summary>
        /// These are the NativeButton's own object and RectTransform, so moving, resizing or
        /// rotating the arrow acts on the whole button.
        /// </summary>
        public GameObject gameObject { get; private set; }
        public RectTransform rectTransform { get; private set; }
        public NativeButton nativeButton { get; private set; }

        // 箭头方向显示相关
        private GameObject cursorLeft;  // CursorLeft 控件（横向）
        private GameObject cursorRight; // CursorRight 控件（横向）
        // 当前注册的单次监听器（用于避免重复注册）
        private UnityAction _currentClickHandler;

        #endregion

        #region 静态工厂方法

        /// <summary>
        /// 创建一个无文字的纯箭头按钮，外观类似上下箭头
        /// </summary>
        /// <param name="parent">父容器</param>
        /// <param name="dir">初始箭头方向，默认左向</param>
        /// <returns>NativeArrow 实例</returns>
        public static NativeArrow Create(RectTransform parent = null, Direction dir = Direction.Left)
        {
            // 使用 NativeButton 的 SmallButton 样式创建原始按钮
            var native = NativeButton.Create(parent, ButtonStyle.SmallButton);
            // Null when the underlying button could not be created, so callers must check the
            // result.
            if (native == null) return null;

            // === 隐藏文字，只保留箭头 cursor ===
            // 将标题和描述文字设为空
            native.SetTitle("");
            native.SetDescription("");

            // 将背景 MenuButton 背景图设为透明（只显示 cursor 箭头）
            Image bgImage = native.gameObject.GetComponent<Image>();
            if (bgImage != null)
            {
                // Only the colour is cleared; the Image component stays on the object.
                bgImage.color = Color.clear;
            }

            // 禁用游戏 MenuButton 自带的点击音效
            if (native.menuButton != null)
            {
                native.menuButton.playSubmitSound = false;
            }

            // === 解除交互禁用：使箭头始终可交互 ===
            if (native.menuButton != null)
            {
                // Set to true regardless of the state NativeButton.Create left it in.
                native.menuButton.interactable = true;
            }
            // 确保 CanvasGroup 也允许交互（如果有的话）
            CanvasGroup cg = native.gameObject.GetComponent<CanvasGroup>();
            if (cg != null)
            {
                // An existing group keeps its current alpha; only a newly added group is set to 1.
                cg.blocksRaycasts = true;
                cg.interactable = true;
            }
            else
            {
                // 如果没有 CanvasGroup 组件，补一个以确保射线检测和交互正常
                cg = native.gameObject.AddComponent<CanvasGroup>();
                cg.alpha = 1f;
                cg.interactable = true;
                cg.blocksRaycasts = true;
            }

            // 禁用拖拽组件（NativeArrow 不支持拖动）
            var dragHandler = native.gameObject.GetComponent<DragHandler>();
            if (dragHandler != null)
            {
                // Unity's event system skips disabled behaviours, so pointer drags do not move the
                // arrow.
                dragHandler.enabled = false;
            }

            // The object initializer works here because the properties' private setters are
            // reachable inside the class.
            var arrow = new NativeArrow
            {
                gameObject = native.gameObject,
                rectTransform = native.rectTransform,
                nativeButton = native
            };

            // 查找 CursorLeft 和 CursorRight
            arrow.cursorLeft = arrow.FindChildRecursive(native.gameObject.transform, "CursorLeft");
            arrow.cursorRight = arrow.FindChildRecursive(native.gameObject.transform, "CursorRight");

            // 让箭头始终可见：禁用动画器、锁定透明度为1
            if (arrow.cursorLeft != null)
            {
                arrow.MakeArrowAlwaysVisible(arrow.cursorLeft);
            }
            if (arrow.cursorRight != null)
            {
                arrow.MakeArrowAlwaysVisible(arrow.cursorRight);
            }

            // 默认隐藏所有方向（等 SetDirection 调用后再显示对应方向）
            if (arrow.cursorLeft != null) arrow.cursorLeft.SetActive(false);
            if (arrow.cursorRight != null) arrow.cursorRight.SetActive(false);

            // 设置初始方向（SetDirection 会处理显示对应方向，方向设置后不可更改）
            arrow.SetDirection(dir);

            // 默认大小（比标准按钮稍小）
            arrow.SetSize(100f, 50f);
            // A zero anchoredPosition puts the arrow's pivot at its anchor reference point in the
            // parent.
            arrow.SetPosition(Vector2.zero);

            // The list keeps a reference to the arrow until Destroy removes it.
            AllInstances.Add(arrow);
            return arrow;
        }

        /// <summary>
        /// 递归查找名称匹配的子物体（包括间接子物体），深度优先
        /// </summary>
        private GameObject FindChildRecursive(Transform parent, string name)
        {
            // Depth-first in sibling order: a child's whole subtree is searched before the next
            // sibling. With children A (holding a grandchild named CursorLeft) and B (named
            // CursorLeft), the grandchild under A is returned.
            foreach (Transform child in parent)
            {
                if (child.name == name)
                {
                    return child.gameObject;
                }
                // 递归在更深层次查找
                var found = FindChildRecursive(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// 让箭头始终显示：禁用 Animator 和 CanvasGroup 的 alpha 衰减，保持不透明
        /// </summary>
        private void MakeArrowAlwaysVisible(GameObject arrowObj)
        {
            if (arrowObj == null) return;

            // 确保 CanvasGroup alpha = 1 且不交互
            var cg = arrowObj.GetComponent<CanvasGroup>();
            if (cg != null)
            {
                cg.alpha = 1f;
                // With blocksRaycasts off, the cursor graphics are not raycast targets, so pointer
                // input reaches the button instead.
                cg.interactable = false;
                cg.blocksRaycasts = false;
            }

            // 确保 Image 颜色不透明
            var img = arrowObj.GetComponent<Image>();
            if (img != null)
            {
                Color c = img.color;
                // Only alpha is forced; the red, green and blue channels keep their values.
                c.a = 1f;
                img.color = c;
            }

            // 禁用 Animator（防止动画改变透明度）
            var anim = arrowObj.GetComponent<Animator>();
            if (anim != null)
            {
                anim.enabled = false;
            }
        }

        #endregion

        #region 游戏特色方法

        /// <summary>
        /// 设置箭头方向，并自动显示/隐藏 CursorLeft 和 CursorRight
        /// </summary>
        /// <param name="dir">箭头方向（Direction.Left / Direction.Right / Direction.Up / Direction.Down）</param>
        public void SetDirection(Direction dir)
        {
            // 方向一经设置不可更改
            if (_directionLocked) return;

            _direction = dir;

            // 先把旋转角度复位
            if (rectTransform != null)
            {
                // Reset first so Left and Right end up unrotated; Up and Down then set their own
                // angle.
                rectTransform.localEulerAngles = Vector3.zero;
            }

            // 先处理隐藏
            if (cursorLeft != null) cursorLeft.SetActive(false);
            if (cursorRight != null) cursorRight.SetActive(false);

            // 再显示对应方向
            switch (dir)
            {

        case Direction.Left:
            if (cursorLeft != null) cursorLeft.SetActive(true);
            break;

        case Direction.Right:
            if (cursorRight != null) cursorRight.SetActive(true);
            break;

        case Direction.Up:
            // 只显示 CursorLeft，旋转 +90 度 = ↑（左箭头转 90 度变成上箭头）
            if (cursorLeft != null)
            {
                cursorLeft.SetActive(true);
                if (rectTransform != null)
                {
                    // The rotation is on the button root, so its whole rect, including the area
                    // that receives clicks, turns with the arrow.
                    rectTransform.localEulerAngles = new Vector3(0, 0, 90f);
                }
            }
            break;

        case Direction.Down:
            // 只显示 CursorLeft，旋转 -90 度 = ↓（左箭头转 -90 度变成下箭头）
            if (cursorLeft != null)
            {
                cursorLeft.SetActive(true);
                if (rectTransform != null)
                {
                    rectTransform.localEulerAngles = new Vector3(0, 0, -90f);
                }
            }
            break;
            }

            // 方向锁定：设置后不可更改
            _directionLocked = true;
        }

        /// <summary>
        /// 获取当前箭头方向
        /// </summary>
        public Direction GetDirection()
        {
            return _direction;
        }

        /// <summary>
        /// 控制箭头动画（启用/禁用 MenuButton 自带的 flashEffect）
        /// </summary>
        /// <param name="play">传 false 禁用动画效果</param>
        public void SetPlayAnimation(bool play)
        {
            // Does nothing when the button, its MenuButton or its flashEffect is missing.
            if (nativeButton?.menuButton?.flashEffect != null)
            {
                nativeButton.menuButton.flashEffect.enabled = play;
            }
        }

        #endregion

        #region 属性设置与获取

        /// <summary>
        /// 设置箭头在父容器中的位置
        /// </summary>
        public void SetPosition(Vector2 anchoredPosition)
        {
            if (rectTransform != null)
            {
                rectTransform.anchoredPosition = anchoredPosition;
            }
        }

        /// <summary>
        /// 获取箭头当前位置
        /// </summary>
        public Vector2 GetPosition()
        {
            // Falls back to zero when no RectTransform was assigned.
            return rectTransform?.anchoredPosition ?? Vector2.zero;
        }

        /// <summary>
        /// 设置箭头视觉大小
        /// </summary>
        public void SetSize(float width, float height)
        {
            if (rectTransform != null)
            {
                // sizeDelta equals the width and height only when the anchors coincide; with
                // stretched anchors these values add to the anchored area instead.
                rectTransform.sizeDelta = new Vector2(width, height);
            }
        }

        /// <summary>
        /// 获取箭头大小
        /// </summary>
        public Vector2 GetSize()
        {
            return rectTransform?.sizeDelta ?? Vector2.zero;
        }

        /// <summary>
        /// 设置是否启用点击事件，并可传入回调函数
        /// </summary>
        public void SetClickable(bool clickable, UnityEngine.Events.UnityAction onClick = null)
        {
            if (nativeButton == null) return;

            // 移除之前注册的单次监听器，避免重复添加
            if (_currentClickHandler != null)
            {
                // Unsubscribes only the handler this method added earlier, leaving other OnClick
                // listeners in place.
                nativeButton.OnClick -= _currentClickHandler;
            }
            _currentClickHandler = null;

            // Passing false or a null callback leaves no handler registered. For example,
            // SetClickable(true, a) then SetClickable(true, b) leaves only b subscribed, and a
            // later SetClickable(false) removes b.
            if (clickable && onClick != null)
            {
                _currentClickHandler = onClick;
                nativeButton.OnClick += _currentClickHandler;
            }
        }

        /// <summary>
        /// 获取当前是否启用点击事件
        /// </summary>
        public bool IsClickable()
        {
            // The button's own listeners include the event bus, so only this method's handler counts.
            return nativeButton != null && _currentClickHandler != null;
        }

        /// <summary>
        /// 设置是否可拖拽
        /// </summary>
        public void SetDraggable(bool draggable)
        {
            // Dragging is controlled by the wrapped NativeButton, not by this class.
            nativeButton?.SetDraggable(draggable);
        }

        /// <summary>
        /// 获取当前是否可拖拽
        /// </summary>
        public bool IsDraggable()
        {
            // False when there is no wrapped button.
            return nativeButton?.IsDraggable() ?? false;
        }

        /// <summary>
        /// 显示控件
        /// </summary>
        public void Show()
        {
            nativeButton?.Show();
        }

        /// <summary>
        /// 隐藏控件
        /// </summary>
        public void Hide()
        {
            nativeButton?.Hide();
        }

        /// <summary>
        /// 销毁控件
        /// </summary>
        public void Destroy()
        {
            // Removal from AllInstances happens only here, before the wrapped button is destroyed.
            AllInstances.Remove(this);
            nativeButton?.Destroy();
        }

        #endregion
    }
}
