using System.Linq;
using Host;
using NativeUIMaker;
using UnityEngine;
using Xunit;

namespace Tests.NativeUIMaker
{
    /// <summary>The rules the start-up jobs rest on: UILocale's translation both ways, the layout's per-type fields.</summary>
    public class NativeUIMakerRuleTests
    {
        [Fact]
        public void ControlTextsAreTranslatedTowardTheCurrentLanguageAndBack()
        {
            var cfg = new UIControlConfig { title = "经典模式", labelText = "房间随机\n", options = new[] { "关", "自定义" }, placeholderText = "" };
            try
            {
                UILocale.SetForceChinese(false);
                UILocale.TranslateControlConfig(cfg);
                Assert.Equal(("Classic", "Room\n"), (cfg.title, cfg.labelText));
                Assert.Equal(new[] { "Off", "自定义" }, cfg.options);
                Assert.Equal("", cfg.placeholderText);

                UILocale.SetForceChinese(true);
                UILocale.TranslateControlConfig(cfg);
                Assert.Equal(("经典模式", "房间随机\n"), (cfg.title, cfg.labelText));
                Assert.Equal("种子", UILocale.Get("种子"));
            }
            finally { UILocale.SetForceChinese(null); }
        }

        [Fact]
        public void EachControlTypeTakesItsOwnLayoutFields() => Scenario.Run(TypeFields, null, "MenuChanger.dll");

        private static void TypeFields(HostSession host)
        {
            NativeUIMakerAPI.Initialize(NativeUIMakerJobTests.WriteLayout());
            var btn = NativeButton.AllInstances.Single(b => b.gameObject.name == "Btn");
            Assert.Equal((ButtonStyle.TextButton, 1, 33), (btn.Style, btn.currentToggleIndex, btn.ExpectedFontSize));
            var lbl = NativeLabel.AllInstances.Single(l => l.gameObject.name == "Lbl");
            Assert.Equal((28, new Color(1, 0, 0, 1)), (lbl.textComponent.fontSize, lbl.textComponent.color));
            var sld = NativeSlider.AllInstances.Single(s => s.gameObject.name == "Sld");
            Assert.Equal((0f, 10f, 4f, true), (sld.slider.minValue, sld.slider.maxValue, sld.slider.value, sld.slider.wholeNumbers));
            var opt = NativeOption.AllInstances.Single(o => o.gameObject.name == "Opt");
            Assert.Equal((1, "On"), (opt.GetCurrentIndex(), opt.GetCurrentValue()));
            var arr = NativeArrow.AllInstances.Single(a => a.gameObject.name == "Arr");
            Assert.Equal(90f, arr.gameObject.transform.localEulerAngles.z, 1);
            var inp = NativeInput.AllInstances.Single(i => i.gameObject.name == "Inp");
            Assert.Equal(("42", "seed"), (inp.GetText(), ((UnityEngine.UI.Text)inp.inputField.placeholder).text));
        }
    }
}
