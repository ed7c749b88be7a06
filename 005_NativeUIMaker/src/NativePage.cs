/*
 * Builds a full-screen UI page under a given or default parent, optionally with a centred title
 * and a back button, and keeps every fully built page in a static list. The constructor creates
 * the GameObject, a RectTransform stretched to the parent and a CanvasGroup that starts invisible
 * and non-interactive. Show and Hide change that CanvasGroup and the active state together, and
 * Show can move selection onto the back button. The back button is cloned from an existing menu
 * button when one can be found, and is otherwise assembled from plain UI components. SetBackAction
 * replaces whatever handler the back button holds, and Destroy removes the page from the list
 * before destroying its object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NativeUIMaker
{
    public class NativePage
    {
        /// <summary>
        /// Holds each page whose constructor got past the parent check. Entries leave only through
        /// Destroy, so a page whose GameObject is destroyed some other way stays listed.
        /// </summary>
        public static List<NativePage> AllInstances = new List<NativePage>();
        
        public GameObject gameObject { get; private set; }
        public RectTransform rectTransform { get; private set; }
        public CanvasGroup canvasGroup { get; private set; }
        public bool isShowing { get; private set; }
        public MenuButton backButton { get; private set; }
        public Text titleText { get; private set; }
        
        /// <summary>
        /// Shared by all pages; it is filled by the first successful GetDefaultFont call and reused
        /// after that.
        /// </summary>
        private static Font _cachedDefaultFont;

        /// <summary>
        /// If no parent is passed, the default parent is used. If that also yields none, the
        /// constructor logs and returns early, leaving gameObject and every other property at its
        /// default, and the page is not added to AllInstances.
        /// </summary>
        public NativePage(string name, RectTransform parent = null, bool addBackButton = true, string title = null)
        {
            if (parent == null)
            {
                parent = UIParent.GetDefaultParent();
            }
            
            if (parent == null)
            {
                UnityEngine.Debug.LogError("[NativePage] 无法获取有效的父物体");
                return;
            }
            
            gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent, false);
            
            // Anchors spanning 0 to 1 with a zero sizeDelta make the page fill its parent exactly,
            // whatever the parent's size.
            rectTransform = gameObject.AddComponent<RectTransform>();
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.sizeDelta = Vector2.zero;
            rectTransform.anchoredPosition = Vector2.zero;
            
            // The page starts invisible, non-interactive and ignoring raycasts, which matches
            // isShowing being false; Show turns all three on.
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            
            gameObject.SetActive(false);
            
            // A title is only created for a non-empty string, so titleText stays null otherwise. A
            // pivot on its top edge and a -40 offset put the top of its 600x60 box 40 units below
            // the top of the page.
            if (!string.IsNullOrEmpty(title))
            {
                var titleGo = new GameObject("Title");
                titleGo.transform.SetParent(gameObject.transform, false);
                
                var titleRect = titleGo.AddComponent<RectTransform>();
                titleRect.anchorMin = new Vector2(0.5f, 1f);
                titleRect.anchorMax = new Vector2(0.5f, 1f);
                titleRect.pivot = new Vector2(0.5f, 1f);
                titleRect.anchoredPosition = new Vector2(0f, -40f);
                titleRect.sizeDelta = new Vector2(600f, 60f);
                
                titleText = titleGo.AddComponent<Text>();
                titleText.text = title;
                titleText.font = GetDefaultFont();
                titleText.fontSize = 36;
                titleText.color = Color.white;
                titleText.alignment = TextAnchor.MiddleCenter;
            }
            
            // When addBackButton is false, backButton stays null; SetBackAction and Show both
            // check for that.
            if (addBackButton)
            {
                CreateBackButton();
            }
            
            AllInstances.Add(this);
            
            isShowing = false;
        }
        
        /// <summary>
        /// Prefers cloning the ApplyButton under the Controls child of the play-mode menu screen.
        /// If any link in that chain is missing (no UIManager instance, no screen, no Controls, no
        /// ApplyButton, or no MenuButton on it), a hand-built button is used instead. Either way
        /// the button is parented to the page at bottom centre: its pivot sits 50 units above the
        /// bottom edge in a 200x60 box.
        /// </summary>
        private void CreateBackButton()
        {
            UIManager uiManager = UIManager.instance;
            MenuButton refButton = null;
            
            if (uiManager != null && uiManager.playModeMenuScreen != null)
            {
                Transform controlsInPlaymode = uiManager.playModeMenuScreen.transform.Find("Controls");
                if (controlsInPlaymode != null)
                {
                    refButton = controlsInPlaymode.Find("ApplyButton")?.GetComponent<MenuButton>();
                }
            }
            
            if (refButton != null)
            {
                // Instantiate is called without a parent here, so the clone is reparented to the
                // page further down.
                backButton = UnityEngine.Object.Instantiate(refButton);
                backButton.name = "BackButton";
                
                Text refText = backButton.GetComponentInChildren<Text>();
                if (refText != null)
                {
                    refText.text = "返回";
                }
                
                // Runtime submit listeners are cleared now and again in SetBackAction, which
                // installs the page's own handler.
                backButton.OnSubmitPressed.RemoveAllListeners();
                backButton.playSubmitSound = false;
                
                // uiAudioPlayer is a non-public instance field of MenuSelectable, so it is reached
                // through reflection. It is only assigned when both the field lookup and the
                // UIManager's audio player exist; otherwise the clone keeps the value it already
                // had.
                var uiAudioPlayerField = typeof(MenuSelectable).GetField("uiAudioPlayer", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (uiAudioPlayerField != null)
                {
                    if (uiManager?.uiAudioPlayer != null)
                    {
                        uiAudioPlayerField.SetValue(backButton, uiManager.uiAudioPlayer);
                    }
                }
            }
            else
            {
                // Fallback button: a gray Image on the root, plus a stretched gray Background
                // child and a stretched, centred, 24-point white Text child. Adding an Image or
                // Text adds a RectTransform, which is why GetComponent<RectTransform> finds one.
                var backGo = new GameObject("BackButton");
                backButton = backGo.AddComponent<MenuButton>();
                
                var image = backGo.AddComponent<Image>();
                image.color = Color.gray;
                
                var bgGo = new GameObject("Background");
                bgGo.transform.SetParent(backGo.transform, false);
                var bgImage = bgGo.AddComponent<Image>();
                bgImage.color = Color.gray;
                var bgRect = bgGo.GetComponent<RectTransform>();
                bgRect.anchorMin = Vector2.zero;
                bgRect.anchorMax = Vector2.one;
                bgRect.sizeDelta = Vector2.zero;
                
                var textGo = new GameObject("Text");
                textGo.transform.SetParent(backGo.transform, false);
                var textComp = textGo.AddComponent<Text>();
                textComp.text = "返回";
                textComp.font = GetDefaultFont();
                textComp.fontSize = 24;
                textComp.color = Color.white;
                textComp.alignment = TextAnchor.MiddleCenter;
                var textRect = textComp.GetComponent<RectTransform>();
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.sizeDelta = Vector2.zero;
                
                backButton.interactable = true;
                backButton.playSubmitSound = false;
            }
            
            backButton.transform.SetParent(gameObject.transform, false);
            
            var btnRect = backButton.GetComponent<RectTransform>();
            btnRect.anchorMin = new Vector2(0.5f, 0f);
            btnRect.anchorMax = new Vector2(0.5f, 0f);
            btnRect.anchoredPosition = new Vector2(0f, 50f);
            btnRect.sizeDelta = new Vector2(200f, 60f);
        }
        
        /// <summary>
        /// Tries the built-in Arial font first. If that returns null, it borrows the font of any
        /// Text found in the loaded scenes. A null result leaves the cache empty, so the next call
        /// tries both steps again.
        /// </summary>
        private Font GetDefaultFont()
        {
            if (_cachedDefaultFont != null)
                return _cachedDefaultFont;
            
            _cachedDefaultFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            
            if (_cachedDefaultFont == null)
            {
                Text existingText = UnityEngine.Object.FindObjectOfType<Text>();
                if (existingText != null)
                {
                    _cachedDefaultFont = existingText.font;
                }
            }
            
            return _cachedDefaultFont;
        }
        
        /// <summary>
        /// Makes the page active, opaque, interactive and raycast-blocking in one step, so a page
        /// is either fully shown or fully hidden. Selection only moves to the back button if the
        /// button exists and is active in the hierarchy, and that call needs EventSystem.current to
        /// be non-null.
        /// </summary>
        public void Show(bool selectFirst = true)
        {
            if (gameObject == null) return;
            
            gameObject.SetActive(true);
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            isShowing = true;
            
            if (selectFirst && backButton != null && backButton.gameObject.activeInHierarchy)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(backButton.gameObject);
            }
        }
        
        /// <summary>
        /// Returns without changing anything when isShowing is false, so calling Hide twice, or
        /// before Show, has no effect.
        /// </summary>
        public void Hide()
        {
            if (gameObject == null || !isShowing) return;
            
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            gameObject.SetActive(false);
            isShowing = false;
        }
        
        /// <summary>
        /// Replaces rather than adds: all runtime listeners are removed first, and passing null
        /// leaves the button with none.
        /// </summary>
        public void SetBackAction(UnityAction action)
        {
            if (backButton != null)
            {
                backButton.OnSubmitPressed.RemoveAllListeners();
                if (action != null)
                {
                    backButton.OnSubmitPressed.AddListener(action);
                }
            }
        }
        
        /// <summary>
        /// Reparents with worldPositionStays false, so the child keeps its local position, rotation
        /// and scale relative to the page. gameObject must be non-null at this point.
        /// </summary>
        public void AddChild(GameObject child)
        {
            if (child == null) return;
            child.transform.SetParent(gameObject.transform, false);
        }
        
        /// <summary>
        /// Also works on a page whose constructor returned early, because the null check skips the
        /// Destroy call.
        /// </summary>
        public void Destroy()
        {
            AllInstances.Remove(this);
            if (gameObject != null)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
