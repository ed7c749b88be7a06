/*
 * Drives the plug-in through a host session with key presses and frame counts. It then checks the
 * spawned pop-up under the UI canvas, the bundles loaded for it and the plug-in's log file. Each
 * test reads the log only at its end, because FileLog shuts the logger down first.
 */
using System.IO;
using System.Linq;
using AssetChainFixer;
using BepInEx;
using Host;
using NativeUIMaker;
using UnityEngine;
using Xunit;

namespace Tests.AssetChainFixer
{
    /// <summary>Through the host: F5 spawns the pop-up through the bundle chain, F6 picks how the spawn plays.</summary>
    public class AssetChainFixerJobTests
    {
        /// <summary>The plug-in's file log, written out (its logger closes as it would when the game ends).</summary>
        internal static string FileLog()
        {
            // Single fails the test unless exactly one such log exists anywhere under the config
            // folder.
            ModLog.Shutdown();
            return File.ReadAllText(Directory.GetFiles(Paths.ConfigPath, "AssetChainFixer.log", SearchOption.AllDirectories).Single());
        }

        private static Transform Spawned() => UIManager.instance.UICanvas.transform.Find("UI Msg Crest Evolve(Clone)");

        [Fact]
        public void F5SpawnsThePopUpWithItsBundleChainAndPlaysItByHand() => Scenario.Run(ManualPlay);

        private static void ManualPlay(HostSession host)
        {
            host.Run("key F5");
            var pop = Spawned();
            var loaded = AssetBundle.GetAllLoadedAssetBundles().Select(b => b.name).ToArray();
            foreach (var b in new[] { GameBundles.Prompts, GameBundles.Sprites, GameBundles.Textures }) Assert.Contains(b + ".bundle", loaded);
            // The true argument counts inactive children too. Both Animators must carry a
            // controller named after their own object and still be disabled.
            var animators = pop.GetComponentsInChildren<Animator>(true);
            Assert.Equal(2, animators.Length);
            Assert.All(animators, a => Assert.Equal((a.gameObject.name, false), (a.runtimeAnimatorController.name, a.enabled)));
            Assert.False(pop.GetComponent<PlayMakerFSM>().enabled);

            host.Run("frames 90");
            // At 90 frames the manual play is midway: the crest is scaled to 1.12 (checked to
            // three decimals) and the burst emits.
            Assert.Equal(1.12f, pop.Find("Tool_Socket_Evolve_lvl1/Pivot/Crest").localScale.x, 3);
            Assert.True(pop.Find("Tool_Socket_Evolve_lvl1/evolve_burst").GetComponent<ParticleSystem>().emission.enabled);
            host.Run("frames 110");
            // After 110 more frames the clone has been destroyed, and Unity's == null is true for
            // a destroyed object.
            Assert.True(pop == null);

            string log = FileLog();
            Assert.Contains("SpriteRenderer 'Crest': sprite=UI_tool_slot_extra_sockets_single texture=ui_prompts_atlas(4x4)", log);
            Assert.Contains("[手动演出] 演出完成，已销毁", log);
        }

        [Fact]
        public void AfterF6TheSpawnPlaysThroughItsOwnClip() => Scenario.Run(NativeClipPlay);

        private static void NativeClipPlay(HostSession host)
        {
            host.Run("key F6", "key F5", "frames 60");
            var pop = Spawned();
            Assert.False(pop.GetComponent<PlayMakerFSM>().enabled);
            // After 60 frames on the clip path the crest is still at scale 1, unlike the manual
            // path's 1.12.
            Assert.Equal(1f, pop.Find("Tool_Socket_Evolve_lvl1/Pivot/Crest").localScale.x);
            host.Run("frames 110");
            Assert.True(pop == null);

            string log = FileLog();
            Assert.Contains("[原生采样] 事件表: Burst@0.60s, Flash@0.72s", log);
            Assert.Contains("[原生采样] 采样完成 dur=1.50", log);
            Assert.DoesNotContain("[手动演出]", log);
        }
    }
}
