/*
 * Builds pages and controls from a JSON configuration file, then shows or hides those pages by
 * name. InitializeUI reads and localizes the control list and resolves a parent through UIParent.
 * It then creates each missing page hidden and builds each control under its page. Finally it
 * hides every page, initializes the event dispatcher and raises OnUIReady. Pages are looked up by
 * GameObject name in a static cache; on a miss, ShowPage and HidePage scan NativePage.AllInstances
 * and store what they find. ResetUI clears the ready flag, the cache, every instance list and the
 * parent cache so that InitializeUI can run again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace NativeUIMaker
{
    public static class UIManagerEx
    {
        public static bool IsUIReady { get; private set; } = false;
        public static event Action OnUIReady;

        /// <summary>
        /// Maps a page GameObject name to its page. InitializeUI fills it, and lookups in ShowPage
        /// and HidePage top it up. IsUIDestroyed reads it to decide whether any built page
        /// survives.
        /// </summary>
        private static Dictionary<string, NativePage> _pageCache = new Dictionary<string, NativePage>();

        public static void InitializeUI(string configPath)
        {
            // Initialization runs at most once until ResetUI clears IsUIReady, so repeated calls
            // leave existing pages and controls untouched.
            if (IsUIReady) return;
            if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
            {
                ModLog.Error($"[UIManagerEx] 配置文件不存在: {configPath}");
                return;
            }

            string json = File.ReadAllText(configPath);
            ConfigData config = JsonConvert.DeserializeObject<ConfigData>(json);
            if (config == null || config.controls == null)
            {
                ModLog.Error("[UIManagerEx] 配置文件无效");
                return;
            }

            // 翻译配置
            foreach (var ctrl in config.controls)
            {
                // Every control config passes through UILocale before pages are collected or
                // controls are created, so both later steps see whatever it changes.
                UILocale.TranslateControlConfig(ctrl);
            }

            // Every early return here leaves IsUIReady false, so a later call can retry the whole
            // setup.
            var parent = UIParent.GetDefaultParent();
            if (parent == null)
            {
                ModLog.Error("[UIManagerEx] 无法获取父物体");
                return;
            }

            // 建立页面缓存：先把当前存活的页面放入缓存
            _pageCache.Clear();
            // Live pages are keyed by GameObject name. A config page whose name matches an
            // existing page reuses it instead of building a duplicate. If two instances share a
            // name, the later one in the list wins.
            foreach (var existing in NativePage.AllInstances)
            {
                if (existing != null && existing.gameObject != null)
                {
                    _pageCache[existing.gameObject.name] = existing;
                }
            }

            // 收集配置中所有需要的页面（确保每个页面只创建一次）
            var pageNames = config.controls.Select(c => c.page).Where(p => !string.IsNullOrEmpty(p)).Distinct().ToList();
            foreach (var pageName in pageNames)
            {
                if (!_pageCache.ContainsKey(pageName))
                {
                    ModLog.Info($"[UIManagerEx] 创建页面: {pageName}");
                    // New pages are hidden immediately, so they stay invisible while their
                    // controls are added.
                    var page = new NativePage(pageName, parent, false, null);
                    page.Hide();
                    _pageCache[pageName] = page;
                }
            }

            // 创建控件（page 为空的控件跳过）
            foreach (var ctrl in config.controls)
            {
                if (!string.IsNullOrEmpty(ctrl.page))
                {
                    // A failed lookup logs and skips only this control; the remaining controls are
                    // still built.
                    if (!_pageCache.TryGetValue(ctrl.page, out NativePage page))
                    {
                        ModLog.Error($"[UIManagerEx] 页面 {ctrl.page} 不存在，控件 {ctrl.name} 创建失败");
                        continue;
                    }
                    CreateControl(ctrl, page.gameObject.transform);
                }
            }

            // Canvases are forced to lay out before the final hide pass. That pass hides every
            // tracked page, including pages that do not come from this config.
            Canvas.ForceUpdateCanvases();
            foreach (var page in NativePage.AllInstances)
                page.Hide();

            // The ready flag is set only after the dispatcher is initialized, so OnUIReady
            // subscribers see a fully built, fully hidden UI.
            NativeUIEventDispatcher.Initialize();
            IsUIReady = true;
            OnUIReady?.Invoke();
            ModLog.Info($"[UIManagerEx] UI 初始化完成，所有页面已隐藏（控件 {config.controls.Count} 个）");
        }

        public static void ShowPage(string pageName)
        {
            // A cache entry holding null is treated like a miss. A page found by the name scan is
            // cached, so later calls skip the scan.
            if (!_pageCache.TryGetValue(pageName, out NativePage page) || page == null)
            {
                page = NativePage.AllInstances.FirstOrDefault(p => p.gameObject != null && p.gameObject.name == pageName);
                if (page == null)
                {
                    ModLog.Error($"[UIManagerEx] 页面 {pageName} 不存在");
                    return;
                }
                _pageCache[pageName] = page;
            }

            // Every other tracked page is hidden before the target is shown.
            foreach (var p in NativePage.AllInstances)
            {
                if (!ReferenceEquals(p, page))
                    p.Hide();
            }

            page.Show(true);
        }

        public static void HideAllPages()
        {
            foreach (var page in NativePage.AllInstances)
            {
                if (page != null)
                    page.Hide();
            }
        }

        /// <summary>
        /// An unknown name does nothing and logs nothing, unlike ShowPage.
        /// </summary>
        public static void HidePage(string pageName)
        {
            if (_pageCache.TryGetValue(pageName, out NativePage page) && page != null)
            {
                page.Hide();
            }
            else
            {
                NativePage foundPage = NativePage.AllInstances.FirstOrDefault(p => p.gameObject != null && p.gameObject.name == pageName);
                if (foundPage != null)
                {
                    _pageCache[pageName] = foundPage;
                    foundPage.Hide();
                }
            }
        }

        public static NativePage GetCurrentPage()
        {
            // Returns the first page with isShowing set, in AllInstances order, or null when none
            // is showing.
            return NativePage.AllInstances.FirstOrDefault(p => p != null && p.isShowing);
        }

        public static bool IsUIDestroyed()
        {
            // Returns false before initialization. After it, returns true when no cache entry
            // still holds a page with a non-null GameObject; an empty cache also yields true.
            if (!IsUIReady) return false;
            bool hasValidPage = false;
            foreach (var kv in _pageCache)
            {
                if (kv.Value != null && kv.Value.gameObject != null)
                {
                    hasValidPage = true;
                    break;
                }
            }
            return !hasValidPage;
        }

        /// <summary>
        /// Only forgets state: no GameObject is destroyed here, so any live pages and controls stay
        /// in the scene but are no longer tracked.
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
            // The parent cache is reset so the next InitializeUI resolves a fresh parent.
            UIParent.ResetCache();
            ModLog.Info("[UIManagerEx] 已重置 UI 生命周期状态");
        }

        /// <summary>
        /// Requires the page transform to carry a RectTransform; otherwise nothing is built. An
        /// unrecognized type string matches no case, so no control is created and nothing is
        /// logged. Each created control's GameObject is renamed after its config entry.
        /// </summary>
        private static void CreateControl(UIControlConfig cfg, Transform parent)
        {
            RectTransform parentRT = parent.GetComponent<RectTransform>();
            if (parentRT == null) return;

            switch (cfg.type)
            {
                case "Button":
                    {
                        // The config style value is cast directly to ButtonStyle, and the Arrow
                        // case casts direction the same way.
                        var btn = NativeButton.Create(parentRT, (ButtonStyle)cfg.style);
                        if (btn != null)
                        {
                            btn.gameObject.name = cfg.name;
                            ApplyButtonConfig(btn, cfg);
                        }
                        break;
                    }
                case "Label":
                    {
                        var lbl = NativeLabel.Create(parentRT);
                        if (lbl != null)
                        {
                            lbl.gameObject.name = cfg.name;
                            ApplyLabelConfig(lbl, cfg);
                        }
                        break;
                    }
                case "Slider":
                    {
                        var sld = NativeSlider.Create(parentRT);
                        if (sld != null)
                        {
                            sld.gameObject.name = cfg.name;
                            ApplySliderConfig(sld, cfg);
                        }
                        break;
                    }
                case "Option":
                    {
                        var opt = NativeOption.Create(parentRT);
                        if (opt != null)
                        {
                            opt.gameObject.name = cfg.name;
                            ApplyOptionConfig(opt, cfg);
                        }
                        break;
                    }
                case "Arrow":
                    {
                        var arr = NativeArrow.Create(parentRT, (NativeArrow.Direction)cfg.direction);
                        if (arr != null)
                        {
                            arr.gameObject.name = cfg.name;
                            ApplyArrowConfig(arr, cfg);
                        }
                        break;
                    }
                case "Input":
                    {
                        var inp = NativeInput.Create(parentRT);
                        if (inp != null)
                        {
                            inp.gameObject.name = cfg.name;
                            ApplyInputConfig(inp, cfg);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Position, size, draggable state and the three offsets are always applied. An empty title
        /// or description leaves the button's own text, and a fontSize of zero or less keeps its
        /// default.
        /// </summary>
        private static void ApplyButtonConfig(NativeButton btn, UIControlConfig cfg)
        {
            btn.SetPosition(cfg.position);
            btn.SetSize(cfg.size.x, cfg.size.y);
            if (!string.IsNullOrEmpty(cfg.title))
                btn.SetTitle(cfg.title.Trim());
            if (!string.IsNullOrEmpty(cfg.description))
                btn.SetDescription(cfg.description.Trim());
            btn.SetDraggable(cfg.draggable);
            btn.SetIconOffset(cfg.iconOffset);
            btn.SetTitleOffset(cfg.titleOffset);
            btn.SetDescOffset(cfg.descOffset);
            if (cfg.fontSize > 0) btn.SetFontSize(cfg.fontSize);
            if (cfg.toggleTexts != null && cfg.toggleTexts.Length > 0)
            {
                btn.SetToggleTexts(cfg.toggleTexts);
                // The toggle index is applied only when it falls inside the text array; for
                // example, three toggle texts accept indexes 0 to 2, and other values keep the
                // default selection.
                if (cfg.toggleIndex >= 0 && cfg.toggleIndex < cfg.toggleTexts.Length)
                    btn.SetToggleIndex(cfg.toggleIndex);
            }
        }

        private static void ApplyLabelConfig(NativeLabel lbl, UIControlConfig cfg)
        {
            lbl.SetPosition(cfg.position);
            lbl.SetSize(cfg.size.x, cfg.size.y);
            if (!string.IsNullOrEmpty(cfg.labelText))
                lbl.SetText(cfg.labelText.Trim());
            if (cfg.fontSize > 0) lbl.SetFontSize(cfg.fontSize);
            // Color is applied unconditionally, unlike text and font size, which are skipped when
            // empty or not positive.
            lbl.SetColor(cfg.color);
            lbl.SetDraggable(cfg.draggable);
        }

        private static void ApplySliderConfig(NativeSlider sld, UIControlConfig cfg)
        {
            sld.SetPosition(cfg.position);
            sld.SetSize(cfg.size.x, cfg.size.y);
            if (!string.IsNullOrEmpty(cfg.labelText))
                sld.SetLabel(cfg.labelText.Trim());
            if (cfg.fontSize > 0) sld.SetFontSize(cfg.fontSize);
            // The range and whole-number setting are applied before the value, so the value is set
            // against the configured bounds.
            sld.SetMinMax(cfg.minValue, cfg.maxValue, cfg.wholeNumbers);
            sld.SetValueWithoutNotify(cfg.value);
            sld.SetDraggable(cfg.draggable);
            sld.SetSliderXOffset(cfg.sliderXOffset);
            sld.SetSliderWidth(cfg.sliderWidth);
            // Bar gap is applied only when positive. Slider offset, slider width, label offset and
            // value offset are always applied, including zero.
            if (cfg.sliderGap > 0)
                sld.SetBarGap(cfg.sliderGap);
            sld.SetLabelXOffset(cfg.labelXOffset);
            sld.SetValueXOffset(cfg.valueXOffset);
        }

        private static void ApplyOptionConfig(NativeOption opt, UIControlConfig cfg)
        {
            opt.SetPosition(cfg.position);
            opt.SetSize(cfg.size.x, cfg.size.y);
            if (!string.IsNullOrEmpty(cfg.labelText))
                opt.SetLabel(cfg.labelText.Trim());
            if (!string.IsNullOrEmpty(cfg.description))
                opt.SetDescription(cfg.description.Trim());
            if (cfg.fontSize > 0) opt.SetFontSize(cfg.fontSize);
            // Options are set only when the array is non-empty, and optionIndex is passed on
            // without a range check here.
            if (cfg.options != null && cfg.options.Length > 0)
                opt.SetOptions(cfg.options, cfg.optionIndex);
            opt.SetDraggable(cfg.draggable);
        }

        private static void ApplyArrowConfig(NativeArrow arr, UIControlConfig cfg)
        {
            arr.SetPosition(cfg.position);
            arr.SetSize(cfg.size.x, cfg.size.y);
            // The click callback only writes a log line.
            arr.SetClickable(cfg.clickable, () => { ModLog.Info("箭头被点击"); });
            arr.SetDraggable(cfg.draggable);
        }

        private static void ApplyInputConfig(NativeInput inp, UIControlConfig cfg)
        {
            inp.SetPosition(cfg.position);
            inp.SetSize(cfg.size.x, cfg.size.y);
            // The text and font size are set as configured. The placeholder is updated only when
            // it is a UnityEngine.UI.Text; any other graphic type is left unchanged.
            inp.SetTextSilent(cfg.inputText);
            if (cfg.fontSize > 0) inp.SetFontSize(cfg.fontSize);
            var placeholder = inp.inputField.placeholder as UnityEngine.UI.Text;
            if (placeholder != null) placeholder.text = cfg.placeholderText;
        }
    }
}
