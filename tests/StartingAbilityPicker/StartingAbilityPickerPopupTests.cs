/*
 * Drives the plug-in through a host session that runs the game, then inspects the live scene for
 * the pop-ups it creates. Each scenario first starts a new game, skips the opening and waits for
 * the plug-in's ready log, and only then calls the public API and the pop-up helpers. Pop-ups are
 * found in two forms, as PowerUpGetMsg components or as PlayMaker FSMs named "Msg Control", and
 * their child text and sprite renderers are read by child name. One scenario checks what each
 * grant shows and that everything closes by itself; the other unloads the prompts bundle first and
 * checks the fallbacks.
 */
using System.Linq;
using Host;
using HutongGames.PlayMaker.Actions;
using StartingAbilityPicker;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests.StartingAbilityPicker
{
    /// <summary>Through the host: granted abilities show the game's pop-ups, and a missing pop-up bundle falls back.</summary>
    public class StartingAbilityPickerPopupTests
    {
        /// <summary>A new game, past the opening, until the plug-in has seen it playing (the pop-up bundles load with the room).</summary>
        private static void Play(HostSession host)
        {
            GameManager.instance.StartNewGame(false, false);
            // A frame passes between starting and skipping, and four more before the ready log is
            // checked, which both scenarios require before doing anything else.
            host.Frames(1);
            GameManager.instance.SkipCutscene();
            host.Frames(4);
            Assert.Contains(host.Log, l => l.EndsWith("[SAP] 游戏已就绪"));
        }

        private static string Text(Component msg, string child) => msg.transform.Find(child).GetComponent<TMP_Text>().text;

        private static SpriteRenderer Art(Component msg, string child) => msg.transform.Find(child).GetComponent<SpriteRenderer>();

        private static PlayMakerFSM[] Msgs() => Object.FindObjectsOfType<PlayMakerFSM>().Where(f => f.FsmName == "Msg Control").ToArray();

        /// <summary>
        /// The null-conditional skips FSMs with no Item variable instead of throwing, and Single
        /// fails unless exactly one pop-up carries that item, so each item may be shown only once
        /// per scenario.
        /// </summary>
        private static PlayMakerFSM ItemMsg(string item) => Msgs().Single(f => f.FsmVariables.GetFsmString("Item")?.Value == item);

        [Fact]
        public void GrantedAbilitiesShowTheirPopUpsWhichCloseByThemselves() => Scenario.Run(Grants, null, "MenuChanger.dll");

        private static void Grants(HostSession host)
        {
            Play(host);
            // Only HarpoonLeft and FloatRight are allowed, which is why the harpoon dash is
            // expected under LEFT and the umbrella under RIGHT further down.
            StartingAbilityPickerAPI.SetFullRandomMode(true);
            StartingAbilityPickerAPI.SetMovementPermissions(new DirectionPermissions { HarpoonLeft = true, FloatRight = true });
            StartingAbilityPickerAPI.GiveSkill("hasHarpoonDash");
            StartingAbilityPickerAPI.GiveSkill("hasWalljump", false);
            StartingAbilityPickerAPI.GiveSkill("hasBrolly");
            StartingAbilityPickerAPI.GiveSilkHeart();
            bool closed = false;
            Assert.True(DirectionPopupHelper.ShowDirectionSplit("hasDash", false, () => closed = true));
            Assert.True(HeartMsgHelper.Show("Piece 2"));
            Assert.True(MelodyMsgHelper.Show("Melody 1"));
            // Thirty frames let every pop-up spawn, and they must still be open then, since the
            // close callback is checked as not yet fired below.
            host.Frames(30);

            // Split skills: the game's power-up message under the UI, its name led by the side, its art mirrored.
            var power = Object.FindObjectsOfType<PowerUpGetMsg>().ToDictionary(m => Text(m, "Item Name"));
            // Keys are the shown names, so ToDictionary also fails on two identical messages, and
            // sorting makes the check independent of spawn order.
            Assert.Equal(new[] { "LEFTHarpoonDash", "RIGHTDash" }, power.Keys.OrderBy(k => k));
            Assert.Same(UIManager.instance.UICanvas.transform, power["LEFTHarpoonDash"].transform.parent);
            // The art is the sprite named after the skill's player-data field, flipped for the
            // left side.
            Assert.Equal(("hasHarpoonDash", true), (Art(power["LEFTHarpoonDash"], "Prompt_Art").sprite.name, Art(power["LEFTHarpoonDash"], "Prompt_Art").flipX));
            Assert.True(Art(power["RIGHTDash"], "Prompt_Art").flipX);

            // Not native: the got-item message with the skill's icon and name; the split umbrella mirrored with its side.
            var walljump = ItemMsg("Walljump");
            Assert.Equal(("蛛攀术", "hasWalljump"), (Text(walljump, "Item Name"), Art(walljump, "Icon").sprite.name));
            var brolly = ItemMsg("Brolly");
            Assert.Equal(("RIGHT流浪者披风", "hasBrolly", true), (Text(brolly, "Item Name"), Art(brolly, "Icon").sprite.name, Art(brolly, "Icon").flipX));

            // The silk heart passes its state with the player-data test switched off; heart and melody take their events.
            var silk = ItemMsg("SilkHeart");
            Assert.Equal("Set Silk Heart", silk.ActiveStateName);
            Assert.False(silk.Fsm.GetState("Set Silk Heart").Actions.OfType<PlayerDataVariableTest>().Single().Enabled);
            // Heart and melody FSMs have no Item variable, so they are picked out by the null and
            // must sit in states named after the strings passed to Show.
            Assert.Equal(new[] { "Melody 1", "Piece 2" }, Msgs().Where(f => f.FsmVariables.GetFsmString("Item") == null).Select(f => f.ActiveStateName).OrderBy(s => s));

            Assert.False(closed);
            // After 230 frames in all, every pop-up must have closed on its own and the split
            // callback must have run.
            host.Frames(200);
            Assert.True(closed);
            Assert.Empty(Object.FindObjectsOfType<PowerUpGetMsg>());
            Assert.Empty(Msgs());
        }

        [Fact]
        public void WithoutThePopUpBundleTheMissingPrefabIsLoggedAndTheFallbacksRun() => Scenario.Run(MissingBundle, null, "MenuChanger.dll");

        private static void MissingBundle(HostSession host)
        {
            Play(host);
            // Single requires exactly one loaded prompts bundle, and unloading with true also
            // destroys the objects already loaded from it.
            AssetBundle.GetAllLoadedAssetBundles().Single(b => b.name == GameBundles.Prompts + ".bundle").Unload(true);
            StartingAbilityPickerAPI.GiveSkill("hasDash", false);
            StartingAbilityPickerAPI.SetFullRandomMode(true);
            StartingAbilityPickerAPI.SetMovementPermissions(new DirectionPermissions { FloatRight = true });
            StartingAbilityPickerAPI.GiveSkill("hasBrolly");
            bool done = false;
            // With the bundle gone the split call returns false, yet the callback has already run
            // when it returns.
            Assert.False(DirectionPopupHelper.ShowDirectionSplit("hasBrolly", true, () => done = true));
            Assert.True(done);

            Assert.Contains(host.Log, l => l.EndsWith("[UI Msg弹窗] 未找到官方 UI Msg prefab，回退技能弹窗"));
            // The fallback messages carry plain names, so the split umbrella shows no side prefix
            // here.
            Assert.Equal(new[] { "Brolly", "Dash" }, Object.FindObjectsOfType<PowerUpGetMsg>().Select(m => Text(m, "Item Name")).OrderBy(t => t));
            Assert.Empty(Msgs());
        }
    }
}
