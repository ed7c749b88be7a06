/*
 * Builds a cache of hidden template objects for menu buttons, labels, sliders and option rows by
 * cloning matching objects from the live UIManager's menu screens. Initialize tries each kind from
 * several screens and child paths in a fixed order. When nothing is found, it builds a plain
 * fallback object from UI components and a built-in font. Every entry goes through RegisterPrefab,
 * which stores an inactive, scene-persistent clone under a string key, and Get reads that cache.
 * Initialize runs once; Get before it, or for an unknown key, logs an error and returns null.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NativeUIMaker
{
   /// <summary>
   /// 菜单预制体管理器
   /// 从已实例化的 UI 中动态提取预制体，确保与游戏原生样式完全一致
   /// </summary>
   public static class PrefabMenuObjects
   {
      /// <summary>
      /// Maps the keys IconButton, TextButton, SmallButton, StandardLabel, Slider and Option to
      /// clones made by RegisterPrefab, never to the live source objects.
      /// </summary>
      private static System.Collections.Generic.Dictionary<string, GameObject> _prefabs = new System.Collections.Generic.Dictionary<string, GameObject>();
      private static bool _initialized = false;

      public static void Initialize()
      {
         if (_initialized) return;
         // Set before any lookup, so a run that ends on fallbacks, or that throws partway, is
         // never repeated.
         _initialized = true;

         // Object.FindObjectOfType returns only active loaded objects, so an inactive UIManager
         // sends every kind to its fallback.
         var uiManager = Object.FindObjectOfType<UIManager>();

         if (uiManager == null)
         {
            Debug.LogError("[PrefabMenuObjects] 无法找到 UIManager，使用后备");
            CreateFallbackPrefabs();
            CreateFallbackLabelPrefab();
            CreateFallbackSliderPrefab();
            CreateFallbackOptionPrefab();
            return;
         }

         // ===== 提取按钮预制体 =====

         MenuButton prefabButton = null;
         if (uiManager.playModeMenuScreen != null)
         {
            var content = uiManager.playModeMenuScreen.transform.Find("Content");
            if (content != null)
            {
               // Checks NormalButton, then SteelButton, then GGButton, and takes the first that
               // has a MenuButton.
               prefabButton = content.Find("NormalButton")?.GetComponent<MenuButton>();
               if (prefabButton == null)
                  prefabButton = content.Find("SteelButton")?.GetComponent<MenuButton>();
               if (prefabButton == null)
                  prefabButton = content.Find("GGButton")?.GetComponent<MenuButton>();
            }
         }

         // ===== IconButton (大图标按钮) =====
         if (prefabButton != null)
         {
            // Cloned at this moment, so the template copies the button's state and texts as they
            // are now.
            RegisterPrefab("IconButton", prefabButton.gameObject);
         }
         else
         {
            Debug.LogWarning("[PrefabMenuObjects] 未找到 IconButton，使用后备");
         }

         // ===== TextButton (纯文本按钮) =====
         // 优先从 OptionsMenuScreen 的 GameOptionsButton 提取（纯文本按钮）
         MenuButton textButton = null;
         if (uiManager.optionsMenuScreen != null)
         {
            // 尝试从 GameOptions 容器中获取预制体
            textButton = uiManager.optionsMenuScreen.transform.Find("Content/GameOptions/GameOptionsButton")?.GetComponent<MenuButton>();
            // 如果没有，尝试 GameOptions 容器中的 Button
            if (textButton == null)
               textButton = uiManager.optionsMenuScreen.transform.Find("Content/GameOptions/Button")?.GetComponent<MenuButton>();
            // 如果没有，从第一个子按钮获取
            if (textButton == null)
               textButton = uiManager.optionsMenuScreen.GetComponentInChildren<MenuButton>();
         }
         // 备用：从 MainMenu 的 StartGameButton 提取
         if (textButton == null && uiManager.mainMenuButtons != null)
         {
            // Tried only when the options screen gave no text button.
            textButton = uiManager.mainMenuButtons.transform.Find("StartGameButton")?.GetComponent<MenuButton>();
         }
         if (textButton != null)
         {
            RegisterPrefab("TextButton", textButton.gameObject);
         }
         else
         {
            Debug.LogWarning("[PrefabMenuObjects] 未找到 TextButton，使用后备");
         }

         // ===== SmallButton (小按钮) =====
         // 优先从 OptionsMenuScreen 的 ApplyButton 提取（小按钮）
         MenuButton smallButton = null;
         if (uiManager.optionsMenuScreen != null)
         {
            smallButton = uiManager.optionsMenuScreen.transform.Find("Controls/ApplyButton")?.GetComponent<MenuButton>();
         }
         if (smallButton != null)
         {
            RegisterPrefab("SmallButton", smallButton.gameObject);
         }
         else if (textButton != null)
         {
            // fallback: 使用 textButton 作为小按钮（外观区别不大）
            RegisterPrefab("SmallButton", textButton.gameObject);
         }
         else
         {
            Debug.LogWarning("[PrefabMenuObjects] 未找到 SmallButton，使用后备");
         }

         // 如果有任一按钮提取失败，创建后备预制体
         if (!_prefabs.ContainsKey("IconButton") || !_prefabs.ContainsKey("TextButton") || !_prefabs.ContainsKey("SmallButton"))
         {
            CreateFallbackPrefabs();
         }

         // ===== StandardLabel (标签) =====
         Text textLabel = null;
         if (uiManager.optionsMenuScreen != null)
         {
            // The options screen's Title is tried before the main menu's Title.
            var title = uiManager.optionsMenuScreen.transform.Find("Title");
            if (title != null) textLabel = title.GetComponent<Text>();
         }
         if (textLabel == null && uiManager.mainMenuScreen != null)
         {
            var title = uiManager.mainMenuScreen.transform.Find("Title");
            if (title != null) textLabel = title.GetComponent<Text>();
         }
         if (textLabel != null)
         {
            RegisterPrefab("StandardLabel", textLabel.gameObject);
         }
         else
         {
            CreateFallbackLabelPrefab();
         }

         // ===== Slider (滑块) =====
         GameObject sliderPrefab = null;
         if (uiManager.audioMenuScreen != null)
         {
            // Only this one path is tried; there is no scan of other audio rows for a slider.
            var slider = uiManager.audioMenuScreen.transform.Find("Content/MasterVolume/MasterSlider");
            if (slider != null)
               sliderPrefab = slider.gameObject;
         }
         if (sliderPrefab != null)
         {
            RegisterPrefab("Slider", sliderPrefab);
         }
         else
         {
            CreateFallbackSliderPrefab();
         }

         // ===== Option (选项行：Label + Value) =====
         GameObject optionPrefab = null;

         // 从开关类选项提取（有左右切换）- Gamepad 页面有 Rumble 开关
         if (uiManager.gamepadMenuScreen != null)
         {
            // The Rumble popup is the first choice for Option. Game options, then video, then
            // audio rows are scanned only while nothing has been found.
            var controls = uiManager.gamepadMenuScreen.transform.Find("Controls/RumbleSetting");
            if (controls != null)
            {
               var rumblePopup = controls.Find("RumblePopupOption");
               if (rumblePopup != null)
                  optionPrefab = rumblePopup.gameObject;
            }
         }

         // 如果没找到，尝试 GameOptions 页面的选项
         if (optionPrefab == null && uiManager.gameOptionsMenuScreen != null)
         {
            var content = uiManager.gameOptionsMenuScreen.transform.Find("Content");
            if (content != null)
            {
               // Only direct children of Content are examined. The first one that has both named
               // children becomes the template, in hierarchy order.
               foreach (Transform child in content)
               {
                  // 选项行要有 Menu Option Label 和 Menu Option Text 子对象
                  if (child.Find("Menu Option Label") != null &&
                      child.Find("Menu Option Text") != null)
                  {
                     optionPrefab = child.gameObject;
                     break;
                  }
               }
            }
         }

         // 尝试 VideoMenuScreen
         if (optionPrefab == null && uiManager.videoMenuScreen != null)
         {
            var content = uiManager.videoMenuScreen.transform.Find("Content");
            if (content != null)
            {
               foreach (Transform child in content)
               {
                  // Same two-child test as for game options.
                  if (child.Find("Menu Option Label") != null &&
                      child.Find("Menu Option Text") != null)
                  {
                     optionPrefab = child.gameObject;
                     break;
                  }
               }
            }
         }

         // 尝试 AudioMenuScreen 的滑块选项（也有 Label+Value 结构）
         if (optionPrefab == null && uiManager.audioMenuScreen != null)
         {
            var content = uiManager.audioMenuScreen.transform.Find("Content");
            if (content != null)
            {
               // Same two-child test; audio rows are the final source tried before the fallback.
               foreach (Transform child in content)
               {
                  if (child.Find("Menu Option Label") != null &&
                      child.Find("Menu Option Text") != null)
                  {
                     optionPrefab = child.gameObject;
                     break;
                  }
               }
            }
         }

         if (optionPrefab != null)
         {
            RegisterPrefab("Option", optionPrefab);
         }
         else
         {
            // Builds the placeholder row, named like the rows the scans look for.
            CreateFallbackOptionPrefab();
         }
      }

      // ===== 后备预制体创建 =====

      private static void CreateFallbackPrefabs()
      {
         CreateFallbackButton("IconButton");
         CreateFallbackButton("TextButton");
         CreateFallbackButton("SmallButton");
      }

      private static void CreateFallbackButton(string key)
      {
         // Skips the key when a real or earlier fallback template already exists.
         if (_prefabs.ContainsKey(key)) return;
         var go = new GameObject("Fallback" + key);
         // Deactivated before components are added, so the placeholder never shows while it is
         // being built.
         go.SetActive(false);

         var menuButton = go.AddComponent<MenuButton>();
         // Image is a UI Graphic, which requires a RectTransform, so the RectTransform read on the
         // next line exists.
         var image = go.AddComponent<Image>();
         image.color = Color.gray;
         go.GetComponent<RectTransform>().sizeDelta = new Vector2(200, 80);

         // 添加文本
         var textGo = new GameObject("Text");
         // Passing false keeps local values, so the child's size and position stay as set instead
         // of being adjusted to keep its world placement.
         textGo.transform.SetParent(go.transform, false);
         var text = textGo.AddComponent<Text>();
         text.text = "Button";
         text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
         text.fontSize = 30;
         text.alignment = TextAnchor.MiddleCenter;
         text.color = Color.white;
         text.GetComponent<RectTransform>().sizeDelta = new Vector2(200, 80);

         // IconButton 特殊处理：有图片
         if (key == "IconButton")
         {
            // Only IconButton gets an extra child named "Image" for an icon.
            var iconGo = new GameObject("Image");
            iconGo.transform.SetParent(go.transform, false);
            var iconImage = iconGo.AddComponent<Image>();
            iconImage.color = Color.white;
         }

         // Only the clone is kept and made persistent; the inactive object built here stays in the
         // current scene.
         RegisterPrefab(key, go);
         Debug.LogWarning($"[PrefabMenuObjects] 使用后备按钮预制体: {key}");
      }

      private static void CreateFallbackLabelPrefab()
      {
         var go = new GameObject("FallbackLabel");
         go.SetActive(false);

         var text = go.AddComponent<Text>();
         text.text = "Label";
         text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
         text.fontSize = 30;
         text.color = Color.white;
         text.alignment = TextAnchor.MiddleCenter;
         go.GetComponent<RectTransform>().sizeDelta = new Vector2(400, 60);

         // The indexer in RegisterPrefab replaces any existing StandardLabel entry.
         RegisterPrefab("StandardLabel", go);
         Debug.LogWarning("[PrefabMenuObjects] 使用后备标签预制体");
      }

      private static void CreateFallbackSliderPrefab()
      {
         var go = new GameObject("FallbackSlider");
         go.SetActive(false);

         // The Slider has no fill or handle children. It carries only a label child and a value
         // child, named as below.
         var slider = go.AddComponent<Slider>();

         var labelGo = new GameObject("Menu Option Label");
         labelGo.transform.SetParent(go.transform, false);
         var label = labelGo.AddComponent<Text>();
         label.text = "Label";
         label.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
         label.fontSize = 30;

         var valueGo = new GameObject("Value");
         valueGo.transform.SetParent(go.transform, false);
         var value = valueGo.AddComponent<Text>();
         value.text = "0";
         value.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
         value.fontSize = 24;

         RegisterPrefab("Slider", go);
         Debug.LogWarning("[PrefabMenuObjects] 使用后备滑块预制体");
      }

      private static void CreateFallbackOptionPrefab()
      {
         var go = new GameObject("FallbackOption");
         go.SetActive(false);

         // Added explicitly because no Graphic sits on the root to pull in a RectTransform before
         // it is sized.
         var rt = go.AddComponent<RectTransform>();
         rt.sizeDelta = new Vector2(600, 80);

         var menuButton = go.AddComponent<MenuButton>();

         var labelGo = new GameObject("Menu Option Label");
         labelGo.transform.SetParent(go.transform, false);
         var label = labelGo.AddComponent<Text>();
         label.text = "标签";
         label.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
         label.fontSize = 30;
         label.alignment = TextAnchor.MiddleLeft;

         // Named "Menu Option Label" and "Menu Option Text", the same names Initialize tests for
         // on real option rows.
         var valueGo = new GameObject("Menu Option Text");
         valueGo.transform.SetParent(go.transform, false);
         var value = valueGo.AddComponent<Text>();
         value.text = "值";
         value.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
         value.fontSize = 28;
         value.alignment = TextAnchor.MiddleRight;

         var descGo = new GameObject("Description");
         descGo.transform.SetParent(go.transform, false);
         var desc = descGo.AddComponent<Text>();
         desc.text = "描述";
         desc.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
         desc.fontSize = 24;
         desc.color = Color.gray;

         RegisterPrefab("Option", go);
         Debug.LogWarning("[PrefabMenuObjects] 使用后备选项行预制体");
      }

      /// <summary>
      /// 注册原型到缓存字典
      /// </summary>
      private static void RegisterPrefab(string key, GameObject source)
      {
         // A null source is ignored, so the key stays absent and Get later reports it missing.
         if (source == null) return;
         // Instantiate with one argument creates a root-level copy, which DontDestroyOnLoad needs,
         // because it only applies to root objects.
         var copy = UnityEngine.Object.Instantiate(source);
         copy.name = "Prefab_" + key;
         copy.SetActive(false);
         UnityEngine.Object.DontDestroyOnLoad(copy);
         // Re-registering a key replaces the entry; the earlier clone is left alive.
         _prefabs[key] = copy;
      }

      /// <summary>
      /// 获取指定类型的预制体原型
      /// </summary>
      public static GameObject Get(string key)
      {
         // Unity's overloaded null check treats a destroyed clone as missing, just like an absent
         // key.
         if (_prefabs.TryGetValue(key, out var prefab) && prefab != null)
            return prefab;
         Debug.LogError($"[PrefabMenuObjects] 预制体 {key} 不存在");
         // Callers receive null and must check for it; for example, Get("Option") before
         // Initialize logs this error.
         return null;
      }

   }
}
