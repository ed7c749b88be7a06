/*
 * Drives the F9 debug window by clicking and setting its English labels, then checks the controls
 * it creates, drags, pins, edits and deletes; its saving and loading of the whole layout and of
 * single pages; the API another mod calls; UIScanner; and the unique names saved controls get.
 * Each scenario loads the layout from NativeUIMakerJobTests.WriteLayout or makes its own controls,
 * then reads results back through the controls' AllInstances lists and GUI.LastPassLabels, the
 * labels of the window's last drawn pass. Page and Named pick one object by GameObject name and
 * throw when there is none or more than one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using NativeUIMaker;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Tests.NativeUIMaker
{
    /// <summary>
    /// The F9 window, its layout files, and the API and scanner that other mods call, each through a new host
    /// process; the window is driven by its labels in English, as it starts without MenuChanger (which builds its own
    /// layout and starts the window hidden).
    /// </summary>
    public class NativeUIMakerWindowTests
    {
        /// <summary>
        /// The file the window's Save Config writes and Load Config reads, in the plugin directory.
        /// </summary>
        private static string ConfigPath => Path.Combine(NativeUIMakerMod.PluginDirectory, "NativeUIMaker_Config.json");
        private static Transform Page(string name) => NativePage.AllInstances.Single(p => p.gameObject.name == name).gameObject.transform;
        /// <summary>
        /// go maps each control to its GameObject, so one helper serves every control kind.
        /// </summary>
        private static T Named<T>(List<T> all, System.Func<T, GameObject> go, string name) => all.Single(c => go(c).name == name);

        /// <summary>A player's drag, as the event system hands it to an enabled drag handler.</summary>
        private static void Drag(GameObject go, Vector2 by)
        {
            var handler = go.GetComponent<DragHandler>();
            // A handler whose dragging is off does nothing, which is how an unselected control
            // stays put.
            if (!handler.isActiveAndEnabled) return;
            // The position is offset by the same delta from an arbitrary starting point; the
            // begin, drag and end calls run in the order the event system uses.
            var e = new PointerEventData { position = new Vector2(500, 500) + by, delta = by };
            handler.OnBeginDrag(e);
            handler.OnDrag(e);
            handler.OnEndDrag(e);
        }

        [Fact]
        public void TheWindowMakesEditsDragsPinsAndDeletesEachKindAndScansOtherMods() => Scenario.Run(Window, null, "MenuChanger.dll");

        private static void Window(HostSession host)
        {
            NativeUIMakerAPI.Initialize(NativeUIMakerJobTests.WriteLayout());
            NativeUIMakerAPI.ShowPage("PageA");
            // The window starts shown, so the first F9 hides it and the second shows it again.
            host.Run("key F9");
            Assert.DoesNotContain("UI Debug", GUI.LastPassLabels);
            // Each click on a style or direction is followed by the matching Create, so the new
            // controls are three buttons (icon, text, small), a label, a slider, an option, four
            // arrows and an input, all on PageA with toggle text Go.
            host.Run("key F9", "click PageA", "set \"Toggle Texts:\" Go", "click \"Create Icon\"", "click Text", "click \"Create Text\"",
                     "click Small", "click \"Create Small\"", "click \"Create Label\"", "click \"Create Slider\"", "click \"Create Option\"",
                     "click Left", "click Right", "click Up", "click Down", "click \"Create Input\"", "frames 1");
            var pageA = Page("PageA");
            // The window names its buttons with this prefix, which leaves out the layout's Btn;
            // Take(3) keeps them in the order they were created.
            var buttons = NativeButton.AllInstances.Where(b => b.gameObject.name.StartsWith("NativeButton_")).ToList();
            // The layout's arrow is on PageB, so only the four new ones are on PageA.
            var arrows = NativeArrow.AllInstances.Where(a => a.gameObject.transform.parent == pageA).ToList();
            Assert.All(buttons, b => Assert.Equal(pageA, b.gameObject.transform.parent));
            Assert.Equal(new[] { ButtonStyle.IconButton, ButtonStyle.TextButton, ButtonStyle.SmallButton }, buttons.Take(3).Select(b => b.Style));
            Assert.Equal(new[] { NativeArrow.Direction.Left, NativeArrow.Direction.Right, NativeArrow.Direction.Up, NativeArrow.Direction.Down },
                         arrows.Select(a => a.GetDirection()));
            var label = Named(NativeLabel.AllInstances, c => c.gameObject, "NativeLabel");
            var slider = Named(NativeSlider.AllInstances, c => c.gameObject, "NativeSlider");
            var option = Named(NativeOption.AllInstances, c => c.gameObject, "NativeOption");
            var input = Named(NativeInput.AllInstances, c => c.gameObject, "NativeInput");
            Assert.All(new[] { label.gameObject, slider.gameObject, option.gameObject, input.gameObject }, g => Assert.Equal(pageA, g.transform.parent));
            // The list entries show defaults: each button titled Go, a slider at 50, an option on
            // Opt1, and arrows at position zero.
            foreach (var entry in new[] { "Btn 2: Go", "Label 0: NewLabel", "=== Sliders ===", "Slider 0: NewSlider val=50", "=== Options ===",
                                          "Opt 0: NewOpt val=Opt1", "Arrow 3: Down pos=(0.0, 0.0)", "Input 0: " })
                Assert.Contains(entry, GUI.LastPassLabels);

            // Left Ctrl switches dragging for the selected control; a drag moves only the selected one.
            host.Run("click \"Slider 0: NewSlider val=50\"", "key LeftControl", "click \"Label 0: NewLabel\"", "key LeftControl");
            Assert.Contains(host.Log, l => l.EndsWith("控件 NativeLabel 拖拽状态切换为: 开启"));
            Drag(slider.gameObject, new Vector2(30, -10));
            Drag(label.gameObject, new Vector2(30, -10));
            // After both drags the slider is still at zero, while the label moved by exactly the
            // drag delta.
            Assert.Equal((Vector2.zero, new Vector2(30, -10)), (slider.GetPosition(), label.GetPosition()));

            // Pinned to another page, the label keeps its place on screen.
            Vector3 before = label.gameObject.transform.position;
            // Pinning moves the label under PageB, and its world position is compared exactly with
            // the one from before.
            host.Run("click PageB", "click \"Pin to Current Page\"");
            Assert.Equal((Page("PageB"), before), (label.gameObject.transform.parent, label.gameObject.transform.position));

            // Each kind: selected from its list, edited, applied, deleted.
            host.Run("click \"Btn 0: Go\"", "set Title: Play", "set \"Pos XY:\" 12", "click Apply");
            // "Pos XY:" set to 12 moves the button's x to 12.
            Assert.Equal(("Play", 12f), (buttons[0].GetTitle(), buttons[0].GetPosition().x));
            // Each run opens with Delete, which removes the control edited in the step before, and
            // then selects the next kind.
            host.Run("click Delete", "click \"Label 0: NewLabel\"", "set Text: Hi", "set \"Font Size:\" 40", "click Apply");
            Assert.Equal(("Hi", 40), (label.GetText(), label.textComponent.fontSize));
            // The slider's field is labelled with its current value, "Val: 50".
            host.Run("click Delete", "click \"Slider 0: NewSlider val=50\"", "set \"Val: 50\" 7", "click Apply");
            Assert.Equal(7f, slider.Value);
            // Next moves the option from index 0 to 1.
            host.Run("click Delete", "click \"Opt 0: NewOpt val=Opt1\"", "click Next", "click Apply");
            Assert.Equal(1, option.GetCurrentIndex());
            // Clickable switches off the arrow's click.
            host.Run("click Delete", "click \"Arrow 0: Left pos=(0.0, 0.0)\"", "click Clickable", "click Apply");
            Assert.False(arrows[0].IsClickable());
            host.Run("click Delete", "click \"Input 0: \"", "set Text: hello", "click Apply");
            Assert.Equal("hello", input.GetText());
            // With the icon button gone, "Btn 0" is now the text-style button, which is
            // buttons[1].
            host.Run("click Delete", "click \"Btn 0: Go\"", "set Title: Renamed", "click Apply");
            Assert.Equal("Renamed", buttons[1].GetTitle());                  // the text-style button's one Text
            // The last "Btn 0" is the small button, deleted without being edited.
            host.Run("click Delete", "click \"Btn 0: Go\"", "click Delete");
            // As each arrow is deleted the next becomes "Arrow 0", so it is picked by its
            // direction.
            for (int i = 1; i < 4; i++) host.Run($"click \"Arrow 0: {arrows[i].GetDirection()} pos=(0.0, 0.0)\"", "click Delete");
            // Unity's == null is true for a destroyed object, so this shows every created control
            // is gone.
            Assert.All(buttons.Select(b => b.gameObject).Concat(new[] { label.gameObject, slider.gameObject, option.gameObject, input.gameObject }),
                       g => Assert.True(g == null));

            // The scan lists the layout's controls, which another mod made; the arrow's own button is listed as an arrow only.
            host.Run("click External", "click \"Scan External\"");
            // The log ends with six counts, each 1: one control of each kind, with the arrow's
            // button not counted twice.
            Assert.Contains(host.Log, l => l.EndsWith("扫描完成: 按钮=1, 标签=1, 滑块=1, 选项=1, 箭头=1, 输入框=1"));
            // The layout's button is listed with its translated title.
            Assert.Contains("Btn 0: On", GUI.LastPassLabels);
        }

        [Fact]
        public void TheWindowSavesAndLoadsTheLayoutAndEachPage() => Scenario.Run(LayoutFiles, null, "MenuChanger.dll");

        private static void LayoutFiles(HostSession host)
        {
            NativeUIMakerAPI.Initialize(NativeUIMakerJobTests.WriteLayout());
            var sld = Named(NativeSlider.AllInstances, c => c.gameObject, "Sld");
            // The bar gap is set before the save so the loader check at the end can find it in the
            // saved file.
            sld.SetBarGap(20);
            // The scan comes first, so the layout's controls are in the window's lists and get
            // saved.
            host.Run("click External", "click \"Scan External\"", "click \"Save Config\"");

            // Changed after the save, the button even rebuilt in another style: the load finds it again by name.
            var btn = Named(NativeButton.AllInstances, c => c.gameObject, "Btn");
            int clicks = 0;
            btn.AddClickListener(() => clicks++);
            // Rebuilt as an icon button, it gets the icon offset (-400, -20).
            btn.SetStyle(ButtonStyle.IconButton);
            Assert.Equal(new Vector2(-400f, -20f), btn.GetIconOffset());
            btn.SetTitle("X");
            // SetValueWithoutNotify changes the value without raising an event.
            sld.SetValueWithoutNotify(1);
            host.Run("click \"Load Config\"");
            // Fetched again by name because the load may replace the object, and Named needs
            // exactly one match.
            btn = Named(NativeButton.AllInstances, c => c.gameObject, "Btn");
            // The load restores the saved style, title and slider value: TextButton, "On" and 4.
            Assert.Equal((ButtonStyle.TextButton, "On", 4f), (btn.Style, btn.GetTitle(), sld.Value));
            NativeUIMakerAPI.ShowPage("PageA");
            host.Run("click Btn");
            // The listener added before the load still fires, exactly once.
            Assert.Equal(1, clicks);

            host.Run("click \"Page Mgmt\"", "click \"Page 0: PageA\"", "click \"Save Page\"");
            // A page is saved to PageConfigs/PageConfig_<page>.json under the plugin directory.
            Assert.True(File.Exists(Path.Combine(NativeUIMakerMod.PluginDirectory, "PageConfigs", "PageConfig_PageA.json")));
            var lbl = Named(NativeLabel.AllInstances, c => c.gameObject, "Lbl");
            lbl.SetText("Y");
            sld.SetValueWithoutNotify(2);
            host.Run("click \"Load Page\"");
            // Loading the page restores both the label text and the slider value it held when
            // saved.
            Assert.Equal(("Room", 4f), (lbl.GetText(), sld.Value));

            // The saved layout, given to the layout loader, keeps the button's font size and the slider's bar gap.
            UIManagerEx.ResetUI();
            // The layout loader reads the same file the window saved.
            UIManagerEx.InitializeUI(ConfigPath);
            // 33 is the button's fontSize in the layout written by WriteLayout.
            Assert.Equal(33, Named(NativeButton.AllInstances, c => c.gameObject, "Btn").ExpectedFontSize);
            Assert.Equal(20f, Named(NativeSlider.AllInstances, c => c.gameObject, "Sld").GetBarGap());
        }

        [Fact]
        public void AnotherModFindsSetsAndReadsControlsAndRunsPagesWindowReloadAndSave() => Scenario.Run(Api, null, "MenuChanger.dll");

        private static void Api(HostSession host)
        {
            NativeUIMakerAPI.Initialize(NativeUIMakerJobTests.WriteLayout());
            var seen = new List<string>();
            NativeUIMakerAPI.OnUIEvent += (s, e) => seen.Add($"{e.ControlName} {e.Value}");
            NativeUIMakerAPI.ShowPage("PageA");
            // Frames run before the lookups, as in the job test, with the page shown.
            host.Frames(6);
            var btn = NativeUIMakerAPI.GetButton("PageA", "Btn");
            Assert.Same(Named(NativeButton.AllInstances, c => c.gameObject, "Btn"), btn);
            Assert.Equal("Room", NativeUIMakerAPI.GetLabel("PageA", "Lbl").GetText());
            // direction 2 in the layout comes back as Up.
            Assert.Equal(NativeArrow.Direction.Up, NativeUIMakerAPI.GetArrow("PageB", "Arr").GetDirection());
            // Lookups are per page, so a button on PageA is not found under PageB.
            Assert.Null(NativeUIMakerAPI.GetButton("PageB", "Btn"));

            NativeUIMakerAPI.SetButtonTitle("PageA", "Btn", "Go");
            NativeUIMakerAPI.SetSliderValue("PageA", "Sld", 8);
            NativeUIMakerAPI.SetOptionIndex("PageA", "Opt", 0);
            NativeUIMakerAPI.SetInputText("PageB", "Inp", "abc");
            host.Frames(10);
            // Option index 0 reads back as "Off", its translated text.
            Assert.Equal(("Go", 8f, 0, "Off", "abc"), (NativeUIMakerAPI.GetButtonTitle("PageA", "Btn"), NativeUIMakerAPI.GetSliderValue("PageA", "Sld"),
                NativeUIMakerAPI.GetOptionIndex("PageA", "Opt"), NativeUIMakerAPI.GetOptionValue("PageA", "Opt"), NativeUIMakerAPI.GetInputText("PageB", "Inp")));
            // Only the slider and input changes raised OnUIEvent; setting the title and the option
            // index through the API raised none here.
            Assert.Equal(new[] { "Sld 8", "Inp abc" }, seen);

            NativeUIMakerAPI.ShowPage("PageB");
            Assert.Equal("PageB", NativeUIMakerAPI.GetCurrentPage().gameObject.name);
            NativeUIMakerAPI.HidePage("PageB");
            // Hiding the shown page leaves no current page, and so does HideAllPages.
            Assert.Null(NativeUIMakerAPI.GetCurrentPage());
            NativeUIMakerAPI.ShowPage("PageA");
            NativeUIMakerAPI.HideAllPages();
            Assert.Null(NativeUIMakerAPI.GetCurrentPage());

            NativeUIMakerAPI.HideDebugWindow();
            host.Frames(1);
            // After one frame the hidden window draws no "UI Debug" label.
            Assert.DoesNotContain("UI Debug", GUI.LastPassLabels);
            NativeUIMakerAPI.ShowDebugWindow();
            host.Run("click External", "click \"Scan External\"");
            NativeUIMakerAPI.SaveCurrentConfig();
            // The save needs the scan first, so the layout's controls are in the file.
            Assert.Contains("\"Btn\"", File.ReadAllText(ConfigPath));

            // A reload rebuilds the pages from the layout file, in place of the old ones.
            NativeUIMakerAPI.ReloadUI();
            host.Frames(1);
            var rebuilt = NativeUIMakerAPI.GetButton("PageA", "Btn");
            // The old button is destroyed and a new one takes its place, reading "On" again.
            Assert.Equal((false, true, "On"), (rebuilt == btn, btn.gameObject == null, rebuilt.GetTitle()));
            // Only one PageA exists after the reload, so the old page was not left behind.
            Assert.Single(NativePage.AllInstances, p => p.gameObject.name == "PageA");
        }

        [Fact]
        public void TheScannerReportsEachUiObjectWithItsComponentsAndFields() => Scenario.Run(Scanner, null, "MenuChanger.dll");

        private static void Scanner(HostSession host)
        {
            var scanner = new UIScanner();
            var seen = new List<(GameObject go, string info)>();
            scanner.OnScanCompleted += (go, info) => seen.Add((go, info));
            // ScanNext returns false once every object has been reported through OnScanCompleted.
            while (scanner.ScanNext()) { }
            var canvas = UIManager.instance.UICanvas.transform;
            // One report per transform under the canvas, inactive ones included, and the canvas
            // itself comes first.
            Assert.Equal(canvas.GetComponentsInChildren<Transform>(true).Length, seen.Count);
            Assert.Same(canvas.gameObject, seen[0].go);
            string slider = seen.Single(s => s.go.name == "MasterSlider").info;
            Assert.Contains("  - UnityEngine.UI.Slider", slider);
            // A slider's report lists its component and a line with its value, min and max.
            Assert.Contains(">>> Value: 10, Min: 0, Max: 10", slider);

            NativeUIMakerAPI.Initialize(NativeUIMakerJobTests.WriteLayout());
            seen.Clear();
            // A custom root limits the scan to that page's subtree, starting with the page.
            scanner.SetCustomRoot(Page("PageB"));
            while (scanner.ScanNext()) { }
            Assert.Equal("PageB", seen[0].go.name);
            // An input's report includes its text, here the "42" from the layout.
            Assert.Contains(seen, s => s.go.name == "Inp" && s.info.Contains(">>> Text: \"42\""));
        }

        [Fact]
        public void SavedNamesAreMadeUniquePerKindAndSuffixedArrowsFindTheirDuplicatesOnLoad() => Scenario.Run(Names, null, "MenuChanger.dll");

        private static void Names(HostSession host)
        {
            // Another mod's controls, all named alike.
            var arrows = Enumerable.Range(0, 3).Select(_ => NativeArrow.Create()).ToList();
            var buttons = new[] { NativeButton.Create(null, ButtonStyle.TextButton), NativeButton.Create(null, ButtonStyle.TextButton) };
            var label = NativeLabel.Create();
            // All six get the same name, as another mod might give them.
            foreach (var go in arrows.Select(a => a.gameObject).Concat(buttons.Select(b => b.gameObject)).Append(label.gameObject)) go.name = "Dup";
            // The arrows sit at x 10, 20 and 30 in creation order, so each can be told apart after
            // the load.
            for (int i = 0; i < 3; i++) arrows[i].SetPosition(new Vector2(10 * (i + 1), 0));
            host.Run("click External", "click \"Scan External\"", "click \"Save Config\"");
            var saved = JsonConvert.DeserializeObject<ConfigData>(File.ReadAllText(ConfigPath));
            // Names are made unique within each kind only: the label keeps Dup though a button has
            // it too, and the second and third duplicates get _2 and _3.
            Assert.Equal(new[] { "Button Dup", "Button Dup_2", "Label Dup", "Arrow Dup", "Arrow Dup_2", "Arrow Dup_3" },
                         saved.controls.Select(c => c.type + " " + c.name));

            // As the mod makes them in a later session: alike again, in their first places.
            foreach (var a in arrows) { a.gameObject.name = "Dup"; a.SetPosition(Vector2.zero); }
            // The load renames the alike arrows in order and moves each back to its saved place.
            host.Run("click \"Load Config\"");
            Assert.Equal(new[] { "Dup", "Dup_2", "Dup_3" }, arrows.Select(a => a.gameObject.name));
            Assert.Equal(new[] { 10f, 20f, 30f }, arrows.Select(a => a.GetPosition().x));
        }
    }
}
