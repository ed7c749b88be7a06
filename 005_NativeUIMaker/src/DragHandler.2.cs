/*
 * Moves a UI element by pointer drag while the element is the one DebugWindow has selected for
 * dragging. OnBeginDrag goes ahead only if that selection matches and the component is enabled. It
 * then saves the MenuButton's interactable flag and the CanvasGroup's raycast flag and switches
 * both off. OnDrag turns each pointer step into a delta in canvas space and adds it to
 * anchoredPosition. OnEndDrag puts back the saved flags when a drag was started and asks
 * DebugWindow to refresh its edit fields.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using UnityEngine.EventSystems;

namespace NativeUIMaker
{
    public class DragHandler : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
    {
        private RectTransform rectTransform;
        private Canvas canvas;
        private Vector2 originalAnchoredPosition;
        private MenuButton menuButton;
        private CanvasGroup canvasGroup;
        /// <summary>
        /// Set only after OnBeginDrag passes both checks and cleared in OnEndDrag. An end event
        /// with no accepted begin therefore leaves interactable and blocksRaycasts as they are.
        /// </summary>
        private bool dragStarted;
        /// <summary>
        /// Hold the values from before the drag, so OnEndDrag restores them rather than forcing
        /// them to true.
        /// </summary>
        private bool previousInteractable;
        private bool previousBlocksRaycasts;

        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
            // Nearest Canvas up the hierarchy. OnDrag uses its RectTransform and worldCamera, and
            // does nothing when no Canvas is found.
            canvas = GetComponentInParent<Canvas>();
            menuButton = GetComponent<MenuButton>();
            canvasGroup = GetComponent<CanvasGroup>();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // 检查当前是否被选中（只有选中的控件才能拖动）
            if (DebugWindow.CurrentlySelectedForDrag != gameObject)
            {
                return;
            }
            
            // 检查是否被禁用
            if (!enabled)
            {
                return;
            }
            
            // 记录起始位置
            originalAnchoredPosition = rectTransform.anchoredPosition;
            dragStarted = true;
            
            if (menuButton != null)
            {
                previousInteractable = menuButton.interactable;
                menuButton.interactable = false;
            }
            
            if (canvasGroup != null)
            {
                previousBlocksRaycasts = canvasGroup.blocksRaycasts;
                // With raycasts off, the element stops catching pointer hits while it moves under
                // the cursor.
                canvasGroup.blocksRaycasts = false;
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (canvas == null)
            {
                return;
            }
            
            Vector2 screenDelta = eventData.delta;
            
            Vector2 localPointerPos;
            // The current and previous screen points are both converted into the canvas's local
            // space, so the delta is in canvas units. If the canvas is scaled by 2, a 10-pixel
            // pointer move becomes a 5-unit change in anchoredPosition.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvas.transform as RectTransform,
                eventData.position,
                canvas.worldCamera,
                out localPointerPos
            );
            
            // 计算上一个帧的本地坐标
            Vector2 previousPointerPos;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvas.transform as RectTransform,
                eventData.position - screenDelta,
                canvas.worldCamera,
                out previousPointerPos
            );
            
            // 计算本地坐标变化量
            Vector2 localDelta = localPointerPos - previousPointerPos;
            
            // 直接应用到 anchoredPosition（从当前位置开始累加）
            rectTransform.anchoredPosition += localDelta;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            Debug.Log($"[DragHandler] 控件 {name} 移动到: {rectTransform.anchoredPosition}");
            
            // This restores what OnBeginDrag switched off, and only when it did.
            if (menuButton != null && dragStarted)
            {
                menuButton.interactable = previousInteractable;
            }
            
            if (canvasGroup != null && dragStarted)
            {
                canvasGroup.blocksRaycasts = previousBlocksRaycasts;
            }
            dragStarted = false;
            
            // 拖动结束后重新刷新输入框位置
            if (DebugWindow.Instance != null)
            {
                DebugWindow.Instance.RefreshEditFieldsForSelected();
            }
        }
    }
}
