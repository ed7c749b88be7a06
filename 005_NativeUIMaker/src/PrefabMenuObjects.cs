using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NativeUIMaker
{
    public static class PrefabMenuObjects
    {
        /// <summary>
        /// Keys in use are IconButton, TextButton, SmallButton, StandardLabel, Slider and Option;
        /// each value is a clone made by RegisterPrefab.
        /// </summary>
        private static Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private static bool _initialized = false;

        public static void Initialize()
        {
            if (_initialized) return;
            // The flag is set before any searching, so a later call returns at once even if this
            // run fell back to built objects because no UIManager was present.
            _initialized = true;

            UIManager ui = Object.FindObjectOfType<UIManager>();
            if (ui == null)
            {
                ModLog.Error("[PrefabMenuObjects] 无法找到 UIManager，使用后备");
                CreateFallbackPrefabs();
                CreateFallbackLabelPrefab();
                CreateFallbackSliderPrefab();
                CreateFallbackOptionPrefab();
                return;
            }

            MenuButton iconBtn = null;
            if (ui.playModeMenuScreen != null)
            {
                var content = ui.playModeMenuScreen.transform.Find("Content");
                if (content != null)
                {
                    // The three child names are tried in order and the first that carries a
                    // MenuButton wins.
                    iconBtn = content.Find("NormalButton")?.GetComponent<MenuButton>();
                    if (iconBtn == null) iconBtn = content.Find("SteelButton")?.GetComponent<MenuButton>();
                    if (iconBtn == null) iconBtn = content.Find("GGButton")?.GetComponent<MenuButton>();
                }
            }
            if (iconBtn != null)
                RegisterPrefab("IconButton", iconBtn.gameObject);
            else
                ModLog.Warning("[PrefabMenuObjects] 未找到 IconButton，使用后备");

            MenuButton textBtn = null;
            if (ui.optionsMenuScreen != null)
            {
                textBtn = ui.optionsMenuScreen.transform.Find("Content/GameOptions/GameOptionsButton")?.GetComponent<MenuButton>();
                if (textBtn == null)
                    textBtn = ui.optionsMenuScreen.transform.Find("Content/GameOptions/Button")?.GetComponent<MenuButton>();
                // As a last resort within the options screen, the first MenuButton that
                // GetComponentInChildren finds is taken, whatever its role.
                if (textBtn == null)
                    textBtn = ui.optionsMenuScreen.GetComponentInChildren<MenuButton>();
            }
            if (textBtn == null && ui.mainMenuButtons != null)
                textBtn = ui.mainMenuButtons.transform.Find("StartGameButton")?.GetComponent<MenuButton>();
            if (textBtn != null)
                RegisterPrefab("TextButton", textBtn.gameObject);
            else
                ModLog.Warning("[PrefabMenuObjects] 未找到 TextButton，使用后备");

            MenuButton smallBtn = null;
            if (ui.optionsMenuScreen != null)
            {
                smallBtn = ui.optionsMenuScreen.transform.Find("Controls/ApplyButton")?.GetComponent<MenuButton>();
            }
            if (smallBtn != null)
                RegisterPrefab("SmallButton", smallBtn.gameObject);
            else if (textBtn != null)
                RegisterPrefab("SmallButton", textBtn.gameObject);
            else
                ModLog.Warning("[PrefabMenuObjects] 未找到 SmallButton，使用后备");

            if (!_prefabs.ContainsKey("IconButton") || !_prefabs.ContainsKey("TextButton") || !_prefabs.ContainsKey("SmallButton"))
                CreateFallbackPrefabs();

            Text labelSource = null;
            if (ui.optionsMenuScreen != null)
            {
                var title = ui.optionsMenuScreen.transform.Find("Title");
                if (title != null) labelSource = title.GetComponent<Text>();
            }
            // The main menu title is checked only when the options screen gave no Text.
            if (labelSource == null && ui.mainMenuScreen != null)
            {
                var title = ui.mainMenuScreen.transform.Find("Title");
                if (title != null) labelSource = title.GetComponent<Text>();
            }
            if (labelSource != null)
                RegisterPrefab("StandardLabel", labelSource.gameObject);
            else
                CreateFallbackLabelPrefab();

            GameObject sliderSource = null;
            if (ui.audioMenuScreen != null)
            {
                var slider = ui.audioMenuScreen.transform.Find("Content/MasterVolume/MasterSlider");
                if (slider != null) sliderSource = slider.gameObject;
            }
            if (sliderSource != null)
                RegisterPrefab("Slider", sliderSource);
            else
                CreateFallbackSliderPrefab();

            GameObject optionSource = null;

            // The option row search stops at the first hit: the rumble popup option first, then in
            // the game options, video and audio Content lists the first child that has both a Menu
            // Option Label and a Menu Option Text child.
            if (ui.gamepadMenuScreen != null)
            {
                var rumbleSetting = ui.gamepadMenuScreen.transform.Find("Controls/RumbleSetting");
                if (rumbleSetting != null)
                {
                    var rumbleOption = rumbleSetting.Find("RumblePopupOption");
                    if (rumbleOption != null) optionSource = rumbleOption.gameObject;
                }
            }

            if (optionSource == null && ui.gameOptionsMenuScreen != null)
            {
                var content = ui.gameOptionsMenuScreen.transform.Find("Content");
                if (content != null)
                {
                    foreach (Transform child in content)
                    {
                        if (child.Find("Menu Option Label") != null && child.Find("Menu Option Text") != null)
                        {
                            optionSource = child.gameObject;
                            break;
                        }
                    }
                }
            }

            if (optionSource == null && ui.videoMenuScreen != null)
            {
                var content = ui.videoMenuScreen.transform.Find("Content");
                if (content != null)
                {
                    foreach (Transform child in content)
                    {
                        if (child.Find("Menu Option Label") != null && child.Find("Menu Option Text") != null)
                        {
                            optionSource = child.gameObject;
                            break;
                        }
                    }
                }
            }

            if (optionSource == null && ui.audioMenuScreen != null)
            {
                var content = ui.audioMenuScreen.transform.Find("Content");
                if (content != null)
                {
                    foreach (Transform child in content)
                    {
                        if (child.Find("Menu Option Label") != null && child.Find("Menu Option Text") != null)
                        {
                            optionSource = child.gameObject;
                            break;
                        }
                    }
                }
            }

            if (optionSource != null)
                RegisterPrefab("Option", optionSource);
            else
                CreateFallbackOptionPrefab();
        }

        /// <summary>
        /// Called both when no UIManager is found and when some button templates are missing.
        /// </summary>
        private static void CreateFallbackPrefabs()
        {
            CreateFallbackButton("IconButton");
            CreateFallbackButton("TextButton");
            CreateFallbackButton("SmallButton");
        }

        private static void CreateFallbackButton(string key)
        {
            if (_prefabs.ContainsKey(key)) return;
            GameObject go = new GameObject("Fallback" + key);
            go.SetActive(false);
            // Adding the Image makes Unity give the object a RectTransform, which the sizeDelta
            // line below depends on.
            var btn = go.AddComponent<MenuButton>();
            var img = go.AddComponent<Image>();
            img.color = Color.gray;
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(200, 80);

            GameObject textGo = new GameObject("Text");
            textGo.transform.SetParent(go.transform, false);
            Text text = textGo.AddComponent<Text>();
            text.text = "Button";
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = 30;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            text.GetComponent<RectTransform>().sizeDelta = new Vector2(200, 80);

            if (key == "IconButton")
            {
                GameObject iconGo = new GameObject("Image");
                iconGo.transform.SetParent(go.transform, false);
                Image iconImg = iconGo.AddComponent<Image>();
                iconImg.color = Color.white;
            }

            // The built object stays inactive in the current scene; only the clone made here is
            // kept across scene loads.
            RegisterPrefab(key, go);
            ModLog.Warning("[PrefabMenuObjects] 使用后备按钮预制体: " + key);
        }

        private static void CreateFallbackLabelPrefab()
        {
            GameObject go = new GameObject("FallbackLabel");
            go.SetActive(false);
            Text text = go.AddComponent<Text>();
            text.text = "Label";
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = 30;
            text.color = Color.white;
            text.alignment = TextAnchor.MiddleCenter;
            // Adding the Text component supplies the RectTransform read here.
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(400, 60);
            RegisterPrefab("StandardLabel", go);
            ModLog.Warning("[PrefabMenuObjects] 使用后备标签预制体");
        }

        private static void CreateFallbackSliderPrefab()
        {
            GameObject go = new GameObject("FallbackSlider");
            go.SetActive(false);
            var slider = go.AddComponent<Slider>();
            GameObject labelGo = new GameObject("Menu Option Label");
            labelGo.transform.SetParent(go.transform, false);
            Text labelText = labelGo.AddComponent<Text>();
            labelText.text = "Label";
            labelText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            labelText.fontSize = 30;
            GameObject valueGo = new GameObject("Value");
            valueGo.transform.SetParent(go.transform, false);
            Text valueText = valueGo.AddComponent<Text>();
            valueText.text = "0";
            valueText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            valueText.fontSize = 24;
            RegisterPrefab("Slider", go);
            ModLog.Warning("[PrefabMenuObjects] 使用后备滑块预制体");
        }

        private static void CreateFallbackOptionPrefab()
        {
            GameObject go = new GameObject("FallbackOption");
            go.SetActive(false);
            // The root is plain, so a RectTransform is added by hand before it is sized.
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.sizeDelta = new Vector2(600, 80);
            go.AddComponent<MenuButton>();

            GameObject labelGo = new GameObject("Menu Option Label");
            labelGo.transform.SetParent(go.transform, false);
            Text labelText = labelGo.AddComponent<Text>();
            labelText.text = "标签";
            labelText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            labelText.fontSize = 30;
            labelText.alignment = TextAnchor.MiddleLeft;

            GameObject valueGo = new GameObject("Menu Option Text");
            valueGo.transform.SetParent(go.transform, false);
            Text valueText = valueGo.AddComponent<Text>();
            valueText.text = "值";
            valueText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            valueText.fontSize = 28;
            valueText.alignment = TextAnchor.MiddleRight;

            GameObject descGo = new GameObject("Description");
            descGo.transform.SetParent(go.transform, false);
            Text descText = descGo.AddComponent<Text>();
            descText.text = "描述";
            descText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            descText.fontSize = 24;
            descText.color = Color.gray;

            RegisterPrefab("Option", go);
            ModLog.Warning("[PrefabMenuObjects] 使用后备选项行预制体");
        }

        /// <summary>
        /// A null source is ignored. Otherwise the source is instantiated as a new root object,
        /// renamed so that key Slider gives Prefab_Slider, deactivated and marked to survive scene
        /// loads; assigning through the indexer replaces any clone already stored under the key.
        /// </summary>
        private static void RegisterPrefab(string key, GameObject source)
        {
            if (source == null) return;
            GameObject clone = Object.Instantiate(source);
            clone.name = "Prefab_" + key;
            clone.SetActive(false);
            Object.DontDestroyOnLoad(clone);
            _prefabs[key] = clone;
        }

        public static GameObject Get(string key)
        {
            // The prefab != null check uses Unity's overloaded comparison, so a stored clone that
            // has since been destroyed is treated as missing.
            if (_prefabs.TryGetValue(key, out var prefab) && prefab != null)
                return prefab;
            ModLog.Error("[PrefabMenuObjects] 预制体 " + key + " 不存在");
            return null;
        }
    }
}
