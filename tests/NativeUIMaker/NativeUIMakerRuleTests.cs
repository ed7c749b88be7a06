/*
 * Checks that UILocale.TranslateControlConfig rewrites a config in place: forced English turns
 * known Chinese texts into English, keeps an unknown option and the empty placeholder, and keeps
 * the trailing newline; forced Chinese turns the texts back.
 */
using NativeUIMaker;
using Xunit;

namespace Tests.NativeUIMaker
{
    /// <summary>The rules the start-up jobs rest on: UILocale's translation both ways.</summary>
    public class NativeUIMakerRuleTests
    {
        [Fact]
        public void ControlTextsAreTranslatedTowardTheCurrentLanguageAndBack()
        {
            var cfg = new UIControlConfig { title = "经典模式", labelText = "房间随机\n", options = new[] { "关", "自定义" }, placeholderText = "" };
            // The finally puts forcing back to null, so later tests in the same process follow the
            // game setting again.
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
    }
}
