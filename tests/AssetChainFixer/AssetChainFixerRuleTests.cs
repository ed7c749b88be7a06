/*
 * Checks three rules of ChainFixer directly. A bundle file name must map to a catalog key, and
 * Animators without a controller must be filled from a list by name. A missing bundle or prefab
 * must spawn nothing and be logged. The first two run in-process; the third runs in a host
 * scenario and reads the log file through the job tests' FileLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AssetChainFixer;
using Host;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace Tests.AssetChainFixer
{
    /// <summary>The rules the asset-chain job rests on: catalog keys by base name, controllers filled by name, the missing bundle or prefab.</summary>
    public class AssetChainFixerRuleTests
    {
        [Theory]
        [InlineData("prompts_assets_all.bundle")]
        [InlineData("missing_assets_all.bundle")]
        public void ToBundleKeyGivesTheCatalogsHashedKeyOfTheBaseName(string name)
        {
            GameScenes.Register();
            // Register fills the Addressables locators. The expected key is the only catalog key
            // that starts with the base name and an underscore, so the .bundle suffix is dropped
            // and the rest of the key follows it.
            string key = Addressables.ResourceLocators.SelectMany(l => l.Keys).OfType<string>().Single(k => k.StartsWith("prompts_assets_all_"));
            // A name with no catalog key must throw a plain Exception with exactly this message.
            if (name.StartsWith("missing"))
                Assert.Equal("Bundle missing_assets_all not found in lookup.", Assert.Throws<Exception>(() => ChainFixer.ToBundleKey(name)).Message);
            else
                Assert.Equal(key, ChainFixer.ToBundleKey(name));
        }

        [Fact]
        public void FixAnimatorControllersFillsAnimatorsWithoutAControllerByTheirObjectsName()
        {
            var root = new GameObject("Root");
            Animator Add(string name, bool active, RuntimeAnimatorController ctrl)
            {
                var go = new GameObject(name);
                go.transform.SetParent(root.transform, false);
                go.SetActive(active);
                var a = go.AddComponent<Animator>();
                a.runtimeAnimatorController = ctrl;
                return a;
            }
            var own = new RuntimeAnimatorController { name = "Own" };
            // Lvl and Lost are active and empty, Hidden is inactive and empty, and Kept already
            // has Own. With the list below the count is 2. Lvl gets LVL, the first name match
            // ignoring case, rather than lvl. Hidden is filled even though it is inactive, Kept
            // keeps Own, and Lost matches no name. A null list fills nothing and returns 0.
            Animator lvl = Add("Lvl", true, null), hidden = Add("Hidden", false, null), kept = Add("Kept", true, own), lost = Add("Lost", true, null);
            var first = new RuntimeAnimatorController { name = "LVL" };
            var ctrls = new List<RuntimeAnimatorController> { first, new RuntimeAnimatorController { name = "lvl" }, new RuntimeAnimatorController { name = "Hidden" }, new RuntimeAnimatorController { name = "Kept" } };

            Assert.Equal(2, ChainFixer.FixAnimatorControllers(root, ctrls));
            Assert.Same(first, lvl.runtimeAnimatorController);
            Assert.Equal("Hidden", hidden.runtimeAnimatorController.name);
            Assert.Same(own, kept.runtimeAnimatorController);
            Assert.Null(lost.runtimeAnimatorController);
            Assert.Equal(0, ChainFixer.FixAnimatorControllers(root, null));
            UnityEngine.Object.DestroyImmediate(root);
        }

        [Fact]
        public void AMissingBundleOrPrefabIsLoggedAndNothingIsSpawned() => Scenario.Run(Missing);

        private static void Missing(HostSession host)
        {
            var canvas = UIManager.instance.UICanvas.transform;
            // Counts every GameObject, inactive ones included, so failed spawns can be shown to
            // leave nothing behind.
            int objects = UnityEngine.Object.FindObjectsOfType<GameObject>(true).Length;
            // The first call fails at the bundle key; the second fails at a prefab path inside a
            // bundle that does exist. Both must return null.
            Assert.True(ChainFixer.SpawnWithFullChain("missing_assets_all.bundle", "Assets/Prefabs/UI/Messages/UI Msg Crest Evolve.prefab", canvas) == null);
            Assert.True(ChainFixer.SpawnWithFullChain("prompts_assets_all.bundle", "Assets/Prefabs/UI/Messages/UI Msg Missing.prefab", canvas) == null);
            Assert.Equal(objects, UnityEngine.Object.FindObjectsOfType<GameObject>(true).Length);

            string log = AssetChainFixerJobTests.FileLog();
            // After the key mapping misses, the Addressables error names the unmapped file name as
            // its key.
            Assert.Contains("bundle key 映射未命中 missing_assets_all.bundle", log);
            Assert.Contains("Addressables 加载失败: System.Exception: No location in the catalog for key 'missing_assets_all.bundle'.", log);
            Assert.Contains("prefab 加载失败: Assets/Prefabs/UI/Messages/UI Msg Missing.prefab", log);
        }
    }
}
