/*
 * Tests NativeUIMaker's start-up work, with each scenario run by Scenario.Run in a new host
 * process, addressed by its method name. An optional before-start method runs in that process
 * before the host starts; the scenario then gets the running host. Several runs leave
 * MenuChanger.dll out, so the game runs without that mod. WriteLayout writes the shared layout
 * into the config folder, and a scenario hands it to NativeUIMakerAPI.Initialize either before the
 * host starts or once it is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Host;
using NativeUIMaker;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests.NativeUIMaker
{
    /// <summary>NativeUIMaker's start-up jobs, each through a new host process.</summary>
    public class NativeUIMakerJobTests
    {
        /// <summary>A layout with one control of each kind on two pages; titles in Chinese, as layouts ship.</summary>
        internal static string WriteLayout()
        {
            // Scenario.Run leaves the BepInEx tree out of each host copy, so the config folder may
            // not exist yet and is created before the file is written.
            string path = Path.Combine(Directory.CreateDirectory(Paths.ConfigPath).FullName, "TestLayout.json");
            // Quotes are doubled because this is a verbatim string. PageA holds four controls and
            // PageB two, and those names are the ones the scenarios look up.
            File.WriteAllText(path, @"{""controls"":[
 {""name"":""Btn"",""type"":""Button"",""page"":""PageA"",""style"":1,""title"":""经典模式"",""size"":{""x"":300,""y"":80},""toggleTexts"":[""关"",""开""],""toggleIndex"":1,""fontSize"":33},
 {""name"":""Lbl"",""type"":""Label"",""page"":""PageA"",""labelText"":""房间随机"",""fontSize"":28,""color"":{""r"":1,""g"":0,""b"":0,""a"":1},""size"":{""x"":200,""y"":40}},
 {""name"":""Sld"",""type"":""Slider"",""page"":""PageA"",""labelText"":""物品随机"",""minValue"":0,""maxValue"":10,""value"":4,""wholeNumbers"":true,""size"":{""x"":600,""y"":60}},
 {""name"":""Opt"",""type"":""Option"",""page"":""PageA"",""labelText"":""陷阱随机"",""options"":[""关"",""开""],""optionIndex"":1,""size"":{""x"":600,""y"":80}},
 {""name"":""Arr"",""type"":""Arrow"",""page"":""PageB"",""direction"":2,""clickable"":true,""size"":{""x"":100,""y"":50}},
 {""name"":""Inp"",""type"":""Input"",""page"":""PageB"",""inputText"":""42"",""placeholderText"":""seed"",""size"":{""x"":300,""y"":60}}]}");
            return path;
        }

        [Fact]
        public void TitleStartClonesTheMenuTemplatesAndMakesTheWindow()
        {
            Scenario.Run(TitleStart);
            // The second run hides the menu's mode buttons before the host starts and also leaves
            // MenuChanger.dll out.
            Scenario.Run(NoModeButtons, HideModeButtons, "MenuChanger.dll");
        }

        /// <summary>A title whose play-mode menu holds none of the mode buttons that the icon button is cloned from.</summary>
        private static void HideModeButtons() => UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) =>
        {
            // The hook runs on every scene load. Adding a suffix to each button's name makes
            // lookups by the original names find nothing.
            foreach (Transform button in UIManager.instance.playModeMenuScreen.transform.Find("Content")) button.name += "Hidden";
        };

        /// <summary>Only the missing icon button falls back; the text and small buttons stay the menu's clones.</summary>
        private static void NoModeButtons(HostSession host)
        {
            // Only the icon button lacks the trigger, which shows that it fell back while the
            // other two templates were still cloned from the menu.
            Assert.Null(PrefabMenuObjects.Get("IconButton").GetComponent<StartGameEventTrigger>());
            Assert.NotNull(PrefabMenuObjects.Get("TextButton").GetComponent<ChangeTextFontScaleOnHandHeld>());
            Assert.NotNull(PrefabMenuObjects.Get("SmallButton").transform.Find("CursorLeft"));
        }

        private static void TitleStart(HostSession host)
        {
            // Clones of the title menu's own objects, not the hand-built fallbacks.
            Assert.NotNull(PrefabMenuObjects.Get("IconButton").GetComponent<StartGameEventTrigger>());
            Assert.NotNull(PrefabMenuObjects.Get("SmallButton").transform.Find("CursorLeft"));
            Assert.Equal("OPTIONS", PrefabMenuObjects.Get("StandardLabel").GetComponent<Text>().text);
            Assert.NotNull(PrefabMenuObjects.Get("Slider").GetComponent<MenuAudioSlider>());
            Assert.Equal(new[] { "OFF", "ON" }, PrefabMenuObjects.Get("Option").GetComponent<MenuOptionHorizontal>().optionList);
            // The templates are kept inactive so they never show in the menu themselves.
            Assert.False(PrefabMenuObjects.Get("IconButton").activeSelf);

            // _showWindow is private, so it is read through reflection on the singleton.
            var shown = (bool)typeof(DebugWindow).GetField("_showWindow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(DebugWindow.Instance);
            // The window is expected to be shown exactly when the MenuChanger type cannot be
            // resolved in this process.
            Assert.Equal(Type.GetType("MenuChanger.MenuChangerMod, MenuChanger") == null, shown);
        }

        [Fact]
        public void ALayoutGivenBeforeTheTitleBecomesHiddenPagesOfNamedTranslatedControls() => Scenario.Run(LayoutPages, LayoutBeforeStart, "MenuChanger.dll");

        /// <summary>
        /// This runs before the host starts, as another plug-in's early call would.
        /// </summary>
        private static void LayoutBeforeStart() => NativeUIMakerAPI.Initialize(WriteLayout());

        private static void LayoutPages(HostSession host)
        {
            Assert.True(NativeUIMakerAPI.IsUIReady);
            // ToDictionary throws on a repeated name, so this also checks that each page name is
            // unique.
            var pages = NativePage.AllInstances.ToDictionary(p => p.gameObject.name);
            Assert.False(pages["PageA"].isShowing);
            Assert.False(pages["PageB"].isShowing);
            var btn = NativeButton.AllInstances.Single(b => b.gameObject.name == "Btn");
            Assert.Equal(pages["PageA"].gameObject.transform, btn.gameObject.transform.parent);
            // The game starts in English, so the button shows its English toggle text for index 1
            // rather than the layout's text.
            Assert.Equal("On", btn.GetTitle());
            Assert.Equal("Room", NativeLabel.AllInstances.Single(l => l.gameObject.name == "Lbl").GetText());

            // Showing one page hides the other, as the next two asserts check.
            UIManagerEx.ShowPage("PageB");
            Assert.True(pages["PageB"].isShowing);
            Assert.False(pages["PageA"].isShowing);
        }

        [Fact]
        public void EveryControlKindRaisesItsEventOnTheBus() => Scenario.Run(ControlEvents, null, "MenuChanger.dll");

        private static void ControlEvents(HostSession host)
        {
            NativeUIMakerAPI.Initialize(WriteLayout());
            UIManagerEx.ShowPage("PageA");
            // The handler is added after these frames, so any event raised while the page opens
            // stays out of the list.
            host.Frames(6);
            var seen = new List<string>();
            NativeUIEventDispatcher.OnNativeUIEvent += (s, e) => seen.Add($"{e.ControlType} {e.ControlName} {e.EventType} {e.Value}");

            // The host applies its commands in order, so the recorded events follow the same
            // order.
            host.Run("click Btn", "set Sld 7", "set Opt 0", "frames 6");
            UIManagerEx.ShowPage("PageB");
            host.Run("set Inp hello", "click Arr");

            // Button events carry an empty value, which is why their strings end in a space.
            Assert.Equal(new[]
            {
                "Button Btn Click ", "Slider Sld ValueChanged 7", "Option Opt OptionChanged 0",
                "Input Inp ValueChanged hello", "Button Arr Click ",
            }, seen);
        }

        [Fact]
        public void TheLanguageFollowsTheGameSettingUnlessForced() => Scenario.Run(Language);

        private static void Language(HostSession host)
        {
            Assert.False(UILocale.IsChinese);
            // The language is changed through the game's own options menu. Passing null afterwards
            // clears any forced choice, so the locale follows the game.
            host.Run("click OptionsButton", "click GameOptionsButton", "set LanguageOption ZH");
            UILocale.SetForceChinese(null);
            Assert.True(UILocale.IsChinese);

            UILocale.SetForceChinese(false);
            Assert.False(UILocale.IsChinese);
            // While Chinese is forced off, Get returns the English text for a Chinese key.
            Assert.Equal("Seed", UILocale.Get("种子"));

            // The game settings alone also count when the font manager says English.
            host.Run("set LanguageOption EN");
            // The game-settings field is set directly while the menu option stays English.
            GameManager.instance.gameSettings.language = LanguageCode.ZH_TW;
            UILocale.SetForceChinese(null);
            Assert.True(UILocale.IsChinese);
        }

        [Fact]
        public void ModLogWritesItsFileAndFallsBackToTheLoaderLog() => Scenario.Run(FileLog);

        private static void FileLog(HostSession host)
        {
            string dir = Path.Combine(Paths.ConfigPath, "SilksongItemRandomizer", "logs");
            ModLog.For("JobTest").LogError("written to the file");
            Assert.Contains("[ERROR] written to the file", File.ReadAllText(Path.Combine(dir, "JobTest.log")));

            // A directory with the log file's name keeps the file from being written, so ModLog
            // reports once under its tag and sends later messages to the loader's log, which
            // host.Log holds.
            Directory.CreateDirectory(Path.Combine(dir, "Blocked.log"));
            var blocked = ModLog.For("Blocked");
            blocked.LogError("first");
            blocked.LogInfo("to the loader's log");
            Assert.Contains(host.Log, l => l.Contains("[ModLog]"));
            Assert.Contains(host.Log, l => l.EndsWith("to the loader's log"));
        }
    }
}
