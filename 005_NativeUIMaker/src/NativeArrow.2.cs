/*
 * Builds a direction arrow from a SmallButton-style NativeButton and shows one of its two cursor
 * child objects. Up and Down rotate the whole rect. Create strips the button's texts and
 * background colour, turns off dragging and finds the CursorLeft and CursorRight children. It
 * makes them fully opaque and stops their animation, then sets the direction, a 100x50 size and a
 * zero position, and records the arrow in AllInstances. Most other methods forward to the wrapped
 * NativeButton or its RectTransform. Destroy removes the arrow from the list and destroys the
 * button.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Object = UnityEngine.Object;
using UnityEngine.EventSystems;

namespace NativeUIMaker
{
    public class NativeArrow
    {
        public GameObject gameObject { get; private set; }
        public RectTransform rectTransform { get; private set; }
        public NativeButton nativeButton { get; private set; }
        
        public enum Direction
        {
            Left,
            Right,
            Up,
            Down
        }
        
        /// <summary>
        /// Create adds each arrow here and Destroy removes it. The wrapped button is also listed
        /// separately in NativeButton.AllInstances.
        /// </summary>
        public static List<NativeArrow> AllInstances = new List<NativeArrow>();
        
        private Direction _direction = Direction.Left;
        /// <summary>
        /// Becomes true at the end of the first SetDirection. Create already calls SetDirection, so
        /// the direction is fixed at creation and later SetDirection calls return without any
        /// change.
        /// </summary>
        private bool _directionLocked = false;
        private GameObject cursorLeft;
        private GameObject cursorRight;
        /// <summary>
        /// The one handler attached through SetClickable. Keeping it lets the next call unsubscribe
        /// exactly that handler and leave other OnClick listeners on the button alone.
        /// </summary>
        private UnityAction _currentClickHandler;
        
        public static NativeArrow Create(RectTransform parent = null, Direction dir = Direction.Left)
        {
            // NativeButton.Create returns null when the prefab is missing or has no MenuButton. In
            // that case no arrow is made or registered.
            NativeButton btn = NativeButton.Create(parent, ButtonStyle.SmallButton);
            
            if (btn == null)
            {
                return null;
            }
            
            btn.SetTitle("");
            btn.SetDescription("");
            
            Image image = btn.gameObject.GetComponent<Image>();
            if (image != null)
            {
                // Makes the button's own background invisible, so only the active cursor child is
                // seen.
                image.color = Color.clear;
            }
            
            if (btn.menuButton != null)
            {
                btn.menuButton.playSubmitSound = false;
            }
            
            if (btn.menuButton != null)
            {
                btn.menuButton.interactable = true;
            }
            
            // Ensures the root has a CanvasGroup that is interactable and blocks raycasts, so the
            // transparent arrow still receives pointer input.
            CanvasGroup canvasGroup = btn.gameObject.GetComponent<CanvasGroup>();
            if (canvasGroup != null)
            {
                canvasGroup.blocksRaycasts = true;
                canvasGroup.interactable = true;
            }
            else
            {
                canvasGroup = btn.gameObject.AddComponent<CanvasGroup>();
                canvasGroup.alpha = 1f;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
            }
            
            DragHandler dragHandler = btn.gameObject.GetComponent<DragHandler>();
            if (dragHandler != null)
            {
                // Arrows start fixed in place. SetDraggable can enable the handler later.
                dragHandler.enabled = false;
            }
            
            NativeArrow arrow = new NativeArrow();
            arrow.gameObject = btn.gameObject;
            arrow.rectTransform = btn.rectTransform;
            arrow.nativeButton = btn;
            
            // The search is depth-first in child order and returns the first match. A "CursorLeft"
            // nested under an earlier child wins over a direct child with that name that comes
            // later.
            arrow.cursorLeft = arrow.FindChildRecursive(btn.gameObject.transform, "CursorLeft");
            arrow.cursorRight = arrow.FindChildRecursive(btn.gameObject.transform, "CursorRight");
            
            if (arrow.cursorLeft != null)
            {
                // Applied while both cursors still exist in any state, before they are
                // deactivated. When SetDirection re-activates one, it appears at full alpha.
                arrow.MakeArrowAlwaysVisible(arrow.cursorLeft);
            }
            if (arrow.cursorRight != null)
            {
                arrow.MakeArrowAlwaysVisible(arrow.cursorRight);
            }
            
            if (arrow.cursorLeft != null)
            {
                arrow.cursorLeft.SetActive(false);
            }
            if (arrow.cursorRight != null)
            {
                arrow.cursorRight.SetActive(false);
            }
            
            // Must come before anything else calls SetDirection, because this call sets the lock.
            arrow.SetDirection(dir);
            arrow.SetSize(100f, 50f);
            arrow.SetPosition(Vector2.zero);
            
            AllInstances.Add(arrow);
            
            return arrow;
        }
        
        /// <summary>
        /// Returns null when no descendant has the name, including when parent has no children.
        /// </summary>
        private GameObject FindChildRecursive(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name)
                {
                    return child.gameObject;
                }
                
                GameObject found = FindChildRecursive(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            
            return null;
        }
        
        private void MakeArrowAlwaysVisible(GameObject arrowObj)
        {
            if (arrowObj == null)
            {
                return;
            }
            
            CanvasGroup canvasGroup = arrowObj.GetComponent<CanvasGroup>();
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
                // The cursor graphic no longer catches raycasts, so pointer hits fall through to
                // the button itself.
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
            }
            
            Image image = arrowObj.GetComponent<Image>();
            if (image != null)
            {
                Color color = image.color;
                color.a = 1f;
                image.color = color;
            }
            
            Animator animator = arrowObj.GetComponent<Animator>();
            if (animator != null)
            {
                // A disabled Animator stops changing the cursor's alpha and other properties, so
                // they keep the values set just above.
                animator.enabled = false;
            }
        }
        
        public void SetDirection(Direction dir)
        {
            if (_directionLocked)
            {
                return;
            }
            
            _direction = dir;
            
            if (rectTransform != null)
            {
                // Rotation is reset first so Left and Right never keep a rotation left over from
                // Up or Down.
                rectTransform.localEulerAngles = Vector3.zero;
            }
            
            if (cursorLeft != null)
            {
                cursorLeft.SetActive(false);
            }
            if (cursorRight != null)
            {
                cursorRight.SetActive(false);
            }
            
            // Up and Down reuse cursorLeft and rotate the whole arrow by +90 and −90 degrees
            // around z. When cursorLeft is missing, those two cases show nothing and leave the
            // rotation at zero.
            switch (dir)
            {
                case Direction.Left:
                    if (cursorLeft != null)
                    {
                        cursorLeft.SetActive(true);
                    }
                    break;
                    
                case Direction.Right:
                    if (cursorRight != null)
                    {
                        cursorRight.SetActive(true);
                    }
                    break;
                    
                case Direction.Up:
                    if (cursorLeft != null)
                    {
                        cursorLeft.SetActive(true);
                        if (rectTransform != null)
                        {
                            rectTransform.localEulerAngles = new Vector3(0f, 0f, 90f);
                        }
                    }
                    break;
                    
                case Direction.Down:
                    if (cursorLeft != null)
                    {
                        cursorLeft.SetActive(true);
                        if (rectTransform != null)
                        {
                            rectTransform.localEulerAngles = new Vector3(0f, 0f, -90f);
                        }
                    }
                    break;
            }
            
            _directionLocked = true;
        }
        
        public Direction GetDirection()
        {
            return _direction;
        }
        
        public void SetPlayAnimation(bool play)
        {
            // Each link in the chain may be null. If any is, the call does nothing.
            if (nativeButton?.menuButton?.flashEffect != null)
            {
                nativeButton.menuButton.flashEffect.enabled = play;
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
                rectTransform.sizeDelta = new Vector2(width, height);
            }
        }
        
        public Vector2 GetSize()
        {
            return rectTransform?.sizeDelta ?? Vector2.zero;
        }
        
        /// <summary>
        /// The old handler is always removed first. A new one is attached only when clickable is
        /// true and onClick is non-null, so SetClickable(false) leaves the arrow with no handler of
        /// its own.
        /// </summary>
        public void SetClickable(bool clickable, UnityAction onClick = null)
        {
            if (nativeButton == null)
            {
                return;
            }
            
            if (_currentClickHandler != null)
            {
                nativeButton.OnClick -= _currentClickHandler;
            }
            
            _currentClickHandler = null;
            
            if (clickable && onClick != null)
            {
                _currentClickHandler = onClick;
                nativeButton.OnClick += _currentClickHandler;
            }
        }
        
        public bool IsClickable()
        {
            // Counts every OnClick listener on the button, not just the SetClickable handler.
            // Listeners added some other way also make this return true.
            return nativeButton != null && nativeButton.GetListenerCount() > 0;
        }
        
        public void SetDraggable(bool draggable)
        {
            nativeButton?.SetDraggable(draggable);
        }
        
        public bool IsDraggable()
        {
            return nativeButton?.IsDraggable() ?? false;
        }
        
        public void Show()
        {
            nativeButton?.Show();
        }
        
        public void Hide()
        {
            nativeButton?.Hide();
        }
        
        public void Destroy()
        {
            // NativeButton.Destroy also removes the button from its own list, so both registries
            // are cleared.
            AllInstances.Remove(this);
            nativeButton?.Destroy();
        }
    }
}
