/*
 * Builds a page-based UI from a JSON config file and then switches which page is visible.
 * InitializeUI reads the file, passes each control entry through UILocale, gathers existing
 * NativePage instances into a name-keyed cache, creates any missing pages under the parent from
 * UIParent, and builds each control under its page's transform. ShowPage, HidePage and
 * IsUIDestroyed all read that shared cache; the first two fall back to a name search over
 * NativePage.AllInstances. ResetUI clears the ready flag, the cache, every instance registry and
 * the parent cache, which lets InitializeUI run its full build again.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace NativeUIMaker
{
    public static class UIManagerEx
    {
        /// <summary>
        /// Set only at the end of a successful InitializeUI and cleared by ResetUI; every early
        /// return in InitializeUI leaves it false, so a failed load can be retried.
        /// </summary>
        public static bool IsUIReady { get; private set; } = false;
        /// <summary>
        /// Maps a page GameObject name to its page; rebuilt on each successful initialization and
        /// also filled by ShowPage and HidePage when a name is found only by search.
        /// </summary>
        private static Dictionary<string, NativePage> _pageCache = new Dictionary<string, NativePage>();

        /// <summary>
        /// Raised after pages are built and hidden and IsUIReady is already true, so handlers can
        /// call ShowPage straight away.
        /// </summary>
        public static event System.Action OnUIReady;

        public static void InitializeUI(string configPath)
        {
            // A second call after success does nothing until ResetUI runs.
            if (IsUIReady)
            {
                return;
            }

            if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
            {
                Debug.LogError($"[UIManagerEx] 配置文件不存在: {configPath}");
                return;
            }

            string json = File.ReadAllText(configPath);
            var config = JsonConvert.DeserializeObject<ConfigData>(json);
            if (config == null || config.controls == null)
            {
                Debug.LogError($"[UIManagerEx] 配置文件无效");
                return;
            }

            // Each entry goes through UILocale.TranslateControlConfig before any control is built,
            // so whatever it changes in an entry is what the Apply methods later read.
            foreach (var ctrl in config.controls)
            {
                UILocale.TranslateControlConfig(ctrl);
            }

            // Checked before the cache is touched, so a missing parent leaves the previous cache
            // as it was.
            var parentRT = UIParent.GetDefaultParent();
            if (parentRT == null)
            {
                Debug.LogError($"[UIManagerEx] 无法获取父物体");
                return;
            }

            // Existing pages are reused by GameObject name; if two share a name, the later one in
            // AllInstances wins.
            _pageCache.Clear();
            foreach (var p in NativePage.AllInstances)
            {
                if (p != null && p.gameObject != null)
                {
                    _pageCache[p.gameObject.name] = p;
                }
            }

            // Example: controls on pages "A", "A", "" and "B" give the list A, B; empty page names
            // are dropped here and their controls are skipped in the loop below.
            var pageNames = config.controls
                .Select(c => c.page)
                .Where(p => !string.IsNullOrEmpty(p))
                .Distinct()
                .ToList();

            foreach (var pageName in pageNames)
            {
                if (!_pageCache.ContainsKey(pageName))
                {
                    Debug.Log($"[UIManagerEx] 创建页面: {pageName}");
                    // New pages are hidden as soon as they are made, before any control is added
                    // to them.
                    var page = new NativePage(pageName, parentRT, false, null);
                    page.Hide();
                    _pageCache[pageName] = page;
                }
            }

            foreach (var ctrl in config.controls)
            {
                if (string.IsNullOrEmpty(ctrl.page)) continue;
                if (!_pageCache.TryGetValue(ctrl.page, out var page))
                {
                    Debug.LogError($"[UIManagerEx] 页面 {ctrl.page} 不存在，控件 {ctrl.name} 创建失败");
                    continue;
                }
                // Passes the page's own transform; CreateControl needs it to carry a RectTransform
                // and silently skips the control otherwise.
                CreateControl(ctrl, page.gameObject.transform);
            }

            // Canvas layout is forced to update while the pages are in their built state, and only
            // afterwards are all pages hidden, including any that existed before this call.
            Canvas.ForceUpdateCanvases();

            foreach (var page in NativePage.AllInstances)
            {
                page.Hide();
            }

            // Dispatcher setup, the ready flag and the OnUIReady event come last, in that order,
            // so listeners already see IsUIReady as true.
            NativeUIEventDispatcher.Initialize();

            IsUIReady = true;
            OnUIReady?.Invoke();

            Debug.Log($"[UIManagerEx] UI 初始化完成，所有页面已隐藏");
        }

        /// <summary>
        /// Shows one page exclusively: a cache miss, or a cached entry that is now null, falls back
        /// to a search by GameObject name and caches the hit; every other page in AllInstances is
        /// then hidden before this one is shown. An unknown name logs an error and changes nothing.
        /// </summary>
        public static void ShowPage(string pageName)
        {
            if (!_pageCache.TryGetValue(pageName, out var page) || page == null)
            {
                page = NativePage.AllInstances.FirstOrDefault(p => p.gameObject != null && p.gameObject.name == pageName);
                if (page == null)
                {
                    Debug.LogError($"[UIManagerEx] 页面 {pageName} 不存在");
                    return;
                }
                _pageCache[pageName] = page;
            }

            foreach (var p in NativePage.AllInstances)
            {
                if (p != page)
                {
                    p.Hide();
                }
            }

            page.Show(true);
        }

        /// <summary>
        /// Hides the named page if it is found in the cache or by name search; unlike ShowPage, an
        /// unknown name is ignored without logging.
        /// </summary>
        public static void HidePage(string pageName)
        {
            if (_pageCache.TryGetValue(pageName, out var page) && page != null)
            {
                page.Hide();
                return;
            }

            page = NativePage.AllInstances.FirstOrDefault(p => p.gameObject != null && p.gameObject.name == pageName);
            if (page != null)
            {
                _pageCache[pageName] = page;
                page.Hide();
            }
        }

        /// <summary>
        /// Returns the first page in AllInstances order whose isShowing is true, or null when none
        /// is.
        /// </summary>
        public static NativePage GetCurrentPage()
        {
            return NativePage.AllInstances.FirstOrDefault(p => p != null && p.isShowing);
        }

        /// <summary>
        /// Before initialization this reports false rather than destroyed. Afterwards it is true
        /// only when no cached page still has a live GameObject, which includes an empty cache;
        /// Unity's equality treats destroyed objects as null, so pages whose objects were destroyed
        /// count as dead.
        /// </summary>
        public static bool IsUIDestroyed()
        {
            if (!IsUIReady)
            {
                return false;
            }

            bool allDead = true;
            foreach (var kvp in _pageCache)
            {
                if (kvp.Value != null && kvp.Value.gameObject != null)
                {
                    allDead = false;
                    break;
                }
            }
            return allDead;
        }

        /// <summary>
        /// Returns the manager to its uninitialized state so the next InitializeUI rebuilds from
        /// scratch; the parent cache is cleared too, so a fresh canvas lookup happens.
        /// </summary>
        public static void ResetUI()
        {
            IsUIReady = false;
            _pageCache.Clear();

            NativePage.AllInstances.RemoveAll(p => p == null || p.gameObject == null);
            NativeButton.AllInstances.RemoveAll(b => b == null || b.gameObject == null);
            NativeLabel.AllInstances.RemoveAll(l => l == null || l.gameObject == null);
            NativeSlider.AllInstances.RemoveAll(s => s == null || s.gameObject == null);
            NativeOption.AllInstances.RemoveAll(o => o == null || o.gameObject == null);
            NativeInput.AllInstances.RemoveAll(i => i == null || i.gameObject == null);
            NativeArrow.AllInstances.RemoveAll(a => a == null || a.gameObject == null);

            NativePage.AllInstances.Clear();
            NativeButton.AllInstances.Clear();
            NativeLabel.AllInstances.Clear();
            NativeSlider.AllInstances.Clear();
            NativeOption.AllInstances.Clear();
            NativeInput.AllInstances.Clear();
            NativeArrow.AllInstances.Clear();

            UIParent.ResetCache();

            Debug.Log($"[UIManagerEx] 已重置 UI 生命周期状态");
        }

        /// <summary>
        /// Builds one control under the given page and names its GameObject after the config name.
        /// Types other than the six handled here are ignored without a message.
        /// </summary>
        private static void CreateControl(UIControlConfig cfg, Transform parent)
        {
            var rt = parent.GetComponent<RectTransform>();
            if (rt == null) return;

            switch (cfg.type)
            {
                case "Button":
                    {
                        // The config's numeric style is cast straight to ButtonStyle.
                        var btn = NativeButton.Create(rt, (ButtonStyle)cfg.style);
                        if (btn != null)
                        {
                            btn.gameObject.name = cfg.name;
                            ApplyButtonConfig(btn, cfg);
                        }
                    }
                    break;

                case "Label":
                    {
                        var lbl = NativeLabel.Create(rt);
                        if (lbl != null)
                        {
                            lbl.gameObject.name = cfg.name;
                            ApplyLabelConfig(lbl, cfg);
                        }
                    }
                    break;

                case "Slider":
                    {
                        var sld = NativeSlider.Create(rt);
                        if (sld != null)
                        {
                            sld.gameObject.name = cfg.name;
                            ApplySliderConfig(sld, cfg);
                        }
                    }
                    break;

                case "Option":
                    {
                        var opt = NativeOption.Create(rt);
                        if (opt != null)
                        {
                            opt.gameObject.name = cfg.name;
                            ApplyOptionConfig(opt, cfg);
                        }
                    }
                    break;

                case "Arrow":
                    {
                        var arr = NativeArrow.Create(rt, (NativeArrow.Direction)cfg.direction);
                        if (arr != null)
                        {
                            arr.gameObject.name = cfg.name;
                            ApplyArrowConfig(arr, cfg);
                        }
                    }
                    break;

                case "Input":
                    {
                        var inp = NativeInput.Create(rt);
                        if (inp != null)
                        {
                            inp.gameObject.name = cfg.name;
                            ApplyInputConfig(inp, cfg);
                        }
                    }
                    break;
            }
        }

        private static void ApplyButtonConfig(NativeButton btn, UIControlConfig cfg)
        {
            btn.SetPosition(cfg.position);
            btn.SetSize(cfg.size.x, cfg.size.y);
            if (!string.IsNullOrEmpty(cfg.title)) btn.SetTitle(cfg.title.Trim());
            if (!string.IsNullOrEmpty(cfg.description)) btn.SetDescription(cfg.description.Trim());
            btn.SetDraggable(cfg.draggable);
            btn.SetIconOffset(cfg.iconOffset);
            btn.SetTitleOffset(cfg.titleOffset);
            btn.SetDescOffset(cfg.descOffset);

            // Toggle texts apply only when at least one is given, and the index only when it falls
            // inside them: with three texts, index 2 is applied while 3 or -1 is skipped, leaving
            // whatever SetToggleTexts set.
            if (cfg.toggleTexts != null && cfg.toggleTexts.Length > 0)
            {
                btn.SetToggleTexts(cfg.toggleTexts);
                if (cfg.toggleIndex >= 0 && cfg.toggleIndex < cfg.toggleTexts.Length)
                {
                    btn.SetToggleIndex(cfg.toggleIndex);
                }
            }
        }

        private static void ApplyLabelConfig(NativeLabel lbl, UIControlConfig cfg)
        {
            lbl.SetPosition(cfg.position);
            lbl.SetSize(cfg.size.x, cfg.size.y);
            if (!string.IsNullOrEmpty(cfg.labelText)) lbl.SetText(cfg.labelText.Trim());
            // A font size of zero or less leaves the label's existing size, while the color is
            // always applied.
            if (cfg.fontSize > 0) lbl.SetFontSize(cfg.fontSize);
            lbl.SetColor(cfg.color);
            lbl.SetDraggable(cfg.draggable);
        }

        private static void ApplySliderConfig(NativeSlider sld, UIControlConfig cfg)
        {
            sld.SetPosition(cfg.position);
            sld.SetSize(cfg.size.x, cfg.size.y);
            if (!string.IsNullOrEmpty(cfg.labelText)) sld.SetLabel(cfg.labelText.Trim());
            // The range is set before the value, so the configured value is applied against the
            // configured bounds rather than the previous ones.
            sld.SetMinMax(cfg.minValue, cfg.maxValue, cfg.wholeNumbers);
            sld.SetValueWithoutNotify(cfg.value);
            sld.SetDraggable(cfg.draggable);
            sld.SetSliderXOffset(cfg.sliderXOffset);
            sld.SetSliderWidth(cfg.sliderWidth);
            sld.SetLabelXOffset(cfg.labelXOffset);
            sld.SetValueXOffset(cfg.valueXOffset);
        }

        private static void ApplyOptionConfig(NativeOption opt, UIControlConfig cfg)
        {
            opt.SetPosition(cfg.position);
            opt.SetSize(cfg.size.x, cfg.size.y);
            if (!string.IsNullOrEmpty(cfg.labelText)) opt.SetLabel(cfg.labelText.Trim());
            if (!string.IsNullOrEmpty(cfg.description)) opt.SetDescription(cfg.description.Trim());
            // The option list and index are set together only when the list is non-empty; the
            // index is passed on as given, with no range check here.
            if (cfg.options != null && cfg.options.Length > 0)
            {
                opt.SetOptions(cfg.options, cfg.optionIndex);
            }
            opt.SetDraggable(cfg.draggable);
        }

        private static void ApplyArrowConfig(NativeArrow arr, UIControlConfig cfg)
        {
            arr.SetPosition(cfg.position);
            arr.SetSize(cfg.size.x, cfg.size.y);
            // Every clickable arrow shares OnArrowClick as its handler.
            arr.SetClickable(cfg.clickable, OnArrowClick);
            arr.SetDraggable(cfg.draggable);
        }

        private static void ApplyInputConfig(NativeInput inp, UIControlConfig cfg)
        {
            inp.SetPosition(cfg.position);
            inp.SetSize(cfg.size.x, cfg.size.y);
            inp.SetTextSilent(cfg.inputText);
            // The placeholder text is set only when the input field's placeholder graphic is a
            // Text component; any other graphic is left unchanged. Input controls get no draggable
            // setting here.
            var ph = inp.inputField.placeholder as Text;
            if (ph != null) ph.text = cfg.placeholderText;
        }

        private static void OnArrowClick()
        {
            Debug.Log($"箭头被点击");
        }
    }
}
