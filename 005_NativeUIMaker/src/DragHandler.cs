/*
 * Moves a UI element with the pointer, but only while it is the object DebugWindow has selected
 * for dragging. Awake caches the RectTransform, parent Canvas, MenuButton and CanvasGroup.
 * OnBeginDrag saves the button's interactable flag and the group's raycast blocking, then turns
 * both off. OnDrag converts each pointer step into canvas-local units and adds it to
 * anchoredPosition. OnEndDrag restores the saved values and asks DebugWindow to refresh its fields
 * for the selection.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace NativeUIMaker
{
    /// <summary>
    /// 拖拽组件 - 支持鼠标拖动修改位置
    /// </summary>
    public class DragHandler : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
    {
        private RectTransform rectTransform;
        private Canvas canvas;
        private Vector2 originalAnchoredPosition;
        private MenuButton menuButton;
        private CanvasGroup canvasGroup;
        /// <summary>
        /// Set only when OnBeginDrag passes its checks, so OnEndDrag restores the saved flags only
        /// if they were actually saved.
        /// </summary>
        private bool dragStarted;
        private bool previousInteractable;
        private bool previousBlocksRaycasts;

        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
            // Searches upward from this object; if no Canvas is found, OnDrag does nothing.
            canvas = GetComponentInParent<Canvas>();
            menuButton = GetComponent<MenuButton>();
            canvasGroup = GetComponent<CanvasGroup>();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // 只有当前正在拖动的控件才允许拖动
            if (DebugWindow.CurrentlySelectedForDrag != gameObject) return;
            
            if (!enabled) return;
            originalAnchoredPosition = rectTransform.anchoredPosition;
            dragStarted = true;
            if (menuButton != null)
            {
                previousInteractable = menuButton.interactable;
                menuButton.interactable = false;
            }
            // 禁用 blocksRaycasts 让鼠标可以穿透
            if (canvasGroup != null)
            {
                // With raycasts off, the pointer reaches whatever is under the dragged control.
                // OnEndDrag restores the previous setting.
                previousBlocksRaycasts = canvasGroup.blocksRaycasts;
                canvasGroup.blocksRaycasts = false;
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (DebugWindow.CurrentlySelectedForDrag != gameObject) return;
            if (canvas == null) return;

            Vector2 screenDelta = eventData.delta;
            
            // Both the current pointer position and the previous one (position minus this frame's
            // delta) go through the same canvas and camera, so the difference is in the canvas's
            // local units rather than screen pixels. For example, on a canvas scaled so one screen
            // pixel is two local units, a delta of (10, 0) pixels moves the element by (20, 0).
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvas.transform as RectTransform, 
                eventData.position, 
                canvas.worldCamera, 
                out var currentPos);
            
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvas.transform as RectTransform, 
                eventData.position - screenDelta, 
                canvas.worldCamera, 
                out var prevPos);
            
            Vector2 delta = currentPos - prevPos;
            
            rectTransform.anchoredPosition += delta;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // 输出当前位置信息，便于调试
            ModLog.Info($"[DragHandler] 控件 {gameObject.name} 移动到: {rectTransform.anchoredPosition}");
            
            if (menuButton != null && dragStarted)
            {
                menuButton.interactable = previousInteractable;
            }
            // 恢复 blocksRaycasts
            if (canvasGroup != null && dragStarted)
            {
                canvasGroup.blocksRaycasts = previousBlocksRaycasts;
            }
            dragStarted = false;
            
            // 刷新右侧操作区中的坐标显示
            if (DebugWindow.Instance != null)
            {
                DebugWindow.Instance.RefreshEditFieldsForSelected();
            }
        }
    }
}
