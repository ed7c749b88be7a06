/*
 * Loads Addressables asset bundles at runtime and reassigns controllers to Animators whose layer
 * count is zero. It pulls GameObjects out of ordinary or streamed-scene bundles as persistent
 * templates, and plays a UI message prefab either by sampling its AnimationClip or by a scripted
 * timeline. Bundle names become locator keys through a lazily built map, and LoadBundleWithDeps is
 * the loader shared by the spawn, prefab-cache, diagnostic and extraction paths. Repair runs in a
 * fixed order: load the bundle, let WarmupBundle collect controllers, load the prefab, then
 * FixAnimatorControllers matches by name. Addressables calls block on WaitForCompletion, most
 * failures become logged null returns, and static fields cache keys, prefabs, sprites and one tk2d
 * collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace AssetChainFixer
{
    /// <summary>
    /// Holds no instance state: every cache below is a static field that lives for the process, is
    /// shared by all callers and is touched without locking, and the Unity object APIs used
    /// throughout need the main thread.
    /// </summary>
    public static class ChainFixer
    {
        /// <summary>
        /// Matches an underscore, exactly 32 hex digits and the extension at the very end of a key,
        /// e.g. "prompts_assets_all_" + 32 hex digits + ".bundle"; Replace with "" leaves
        /// "prompts_assets_all". It is compiled because it runs on every locator key when the map
        /// is built.
        /// </summary>
        private static readonly Regex BundleSuffixRegex =
            new Regex(@"_[0-9a-fA-F]{32}\.bundle+$", RegexOptions.Compiled);

        /// <summary>
        /// Maps base name (hash and extension removed) to full locator key, case-insensitively;
        /// null means either not built yet or built empty, and both states make EnsureBundleKeyMap
        /// scan again on the next call.
        /// </summary>
        private static Dictionary<string, string> _bundleKeys;

        /// <summary>
        /// 从 Addressables locator keys 构建 bundle 基础名 → 完整 key 映射。
        /// bundle 文件名含 hash suffix（如 prompts_assets_all_3e35b836...bundle），
        /// 映射的基础名是去掉 suffix 的名字（如 prompts_assets_all）。
        /// </summary>
        public static void EnsureBundleKeyMap()
        {
            // Only a non-null map short-circuits; because an empty scan stores null below, calls
            // made before the catalog has keys keep rescanning until keys appear.
            if (_bundleKeys != null) return;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var locator in Addressables.ResourceLocators)
                {
                    foreach (var key in locator.Keys)
                    {
                        // Keys are objects; anything other than a string is skipped because only
                        // strings are tested against the file-name pattern.
                        if (!(key is string ks)) continue;
                        if (BundleSuffixRegex.Match(ks).Success)
                        {
                            var baseName = BundleSuffixRegex.Replace(ks, "");
                            // When two keys reduce to the same base name, the later one in locator
                            // order overwrites the earlier, so the map holds one key per base
                            // name.
                            map[baseName] = ks;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception part-way through keeps whatever was collected so far, and that
                // partial map is still stored below if it is non-empty.
                Plugin.Log?.LogWarning($"[ChainFixer] 构建 bundle key 映射异常: {ex.Message}");
            }
            // Storing null instead of an empty map keeps the retry behaviour and lets ToBundleKey
            // tell "not ready" apart from "name unknown".
            _bundleKeys = map.Count > 0 ? map : null;
            Plugin.Log?.LogInfo($"[ChainFixer] bundle key 映射: {map.Count} 个");
        }

        /// <summary>解析 bundle 完整 key：映射未就绪时返回原名，映射中找不到时抛异常。</summary>
        public static string ToBundleKey(string name)
        {
            // Builds the map lazily on first use, so callers never need to call EnsureBundleKeyMap
            // themselves.
            EnsureBundleKeyMap();
            if (_bundleKeys == null)
            {
                Plugin.Log?.LogWarning("[ChainFixer] bundle key 映射未就绪（Addressables 未加载 catalog）");
                // When the map is not ready, the input is returned untouched, hash and extension
                // included, and LoadBundleWithDeps then tries it directly as a key.
                return name;
            }

            // Accepts three spellings of the same bundle: with hash and extension, with ".bundle"
            // only (7 characters removed, e.g. "prompts_assets_all.bundle" →
            // "prompts_assets_all"), or already bare.
            if (BundleSuffixRegex.IsMatch(name))
                name = BundleSuffixRegex.Replace(name, "");
            else if (name.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 7);

            if (_bundleKeys.TryGetValue(name, out string key))
                return key;

            // Unlike the not-ready case, a ready map with no entry throws; LoadBundleWithDeps
            // catches this and falls back to the raw name.
            throw new Exception($"Bundle {name} not found in lookup.");
        }

        /// <summary>Debug：按 key 片段枚举所有 locator 中匹配的 key</summary>
        public static List<string> FindKeysContaining(string fragment, string logTag = "ChainFixer")
        {
            // Collects every string key containing the fragment, case-insensitively, in locator
            // enumeration order; no de-duplication is done, so a key held by several locators
            // appears once per locator.
            var results = new List<string>();
            try
            {
                foreach (var locator in Addressables.ResourceLocators)
                {
                    foreach (var key in locator.Keys)
                    {
                        if (key is string ks && ks.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            results.Add(ks);
                            Plugin.Log?.LogInfo($"[{logTag}] key 匹配 '{fragment}': {ks}");
                        }
                    }
                }
                Plugin.Log?.LogInfo($"[{logTag}] 匹配 '{fragment}' 共 {results.Count} 个");
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[{logTag}] 遍历 key 异常: {ex.Message}"); }
            // If enumeration throws part-way, the keys found before the exception are still
            // returned, so an empty list means either no match or an early failure.
            return results;
        }

        /// <summary>
        /// 按 key 片段找到第一个匹配的数据集 bundle，按 assetPath 加载资源；
        /// 未命中时取 bundle 内第一个同类型资源。
        /// </summary>
        public static T LoadNativeDataSet<T>(string keyFragment, string assetPath, string logTag = "ChainFixer")
            where T : UnityEngine.Object
        {
            // Keys come in locator order from FindKeysContaining, so a fragment that matches
            // several keys silently settles on whichever comes first.
            var keys = FindKeysContaining(keyFragment, logTag);
            if (keys.Count == 0)
            {
                Plugin.Log?.LogWarning($"[{logTag}] 未找到含 '{keyFragment}' 的数据集 key");
                return null;
            }
            var key = keys[0];
            AssetBundle bundle = null;
            try
            {
                var h = Addressables.LoadAssetAsync<IAssetBundleResource>(key);
                // Blocks the calling frame until the operation finishes, which lets this method
                // return the asset directly; the handle is not released, so the bundle stays
                // loaded afterwards.
                h.WaitForCompletion();
                if (h.Status != AsyncOperationStatus.Succeeded || h.Result == null)
                {
                    Plugin.Log?.LogWarning($"[{logTag}] 数据集加载失败: {key} → {h.OperationException}");
                    return null;
                }
                // Reached only after a successful status with a non-null result; the bundle itself
                // is still checked for null just below.
                bundle = h.Result.GetAssetBundle();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[{logTag}] 数据集加载异常 {key}: {ex.Message}");
                return null;
            }

            if (bundle == null) return null;

            // assetPath is the bundle-internal asset name, such as an "Assets/..." path; a miss
            // returns null rather than throwing.
            var asset = bundle.LoadAsset<T>(assetPath);
            if (asset == null)
            {
                // The fallback takes the first asset of type T in the bundle, whichever it is, so
                // a wrong assetPath can still yield a non-null but unrelated object; the hit log
                // prints the actual asset name to reveal this.
                asset = bundle.LoadAllAssets<T>().FirstOrDefault();
            }
            if (asset != null)
                Plugin.Log?.LogInfo($"[{logTag}] 数据集命中: key={key} asset={assetPath} → {asset.name}");
            else
                Plugin.Log?.LogWarning($"[{logTag}] 数据集未命中: key={key} asset={assetPath}");
            return asset;
        }

        /// <summary>
        /// 按 key 片段找到第一个匹配的 bundle，从中加载 SavedItem：
        /// 先直接 LoadAsset&lt;SavedItem&gt;(name)，再尝试 GameObject 上的 SavedItem / PrefabCollectable 组件。
        /// </summary>
        public static SavedItem LoadDataSavedItem(string keyFragment, string assetName, string logTag = "ChainFixer")
        {
            // Uses the same first-key rule as LoadNativeDataSet; an empty match list returns null
            // with only the count that FindKeysContaining logs.
            var bundleKeys = FindKeysContaining(keyFragment, logTag);
            if (bundleKeys.Count == 0) return null;
            var bk = bundleKeys[0];
            try
            {
                var h = Addressables.LoadAssetAsync<IAssetBundleResource>(bk);
                h.WaitForCompletion();
                // Load failures return null without a log of their own; only the final miss and
                // thrown exceptions are logged.
                if (h.Status != AsyncOperationStatus.Succeeded || h.Result == null) return null;
                var bundle = h.Result.GetAssetBundle();
                if (bundle == null) return null;

                // 直接按 SavedItem 加载
                var item = bundle.LoadAsset<SavedItem>(assetName);
                // Three shapes are tried in order: the asset stored directly as a SavedItem, then
                // a GameObject of the same name carrying a SavedItem component, then one carrying
                // a PrefabCollectable, which is returned as a SavedItem.
                if (item != null) { Plugin.Log?.LogInfo($"[{logTag}] 数据集命中 SavedItem '{assetName}' @ {bk}"); return item; }

                // 如果是 GameObject 包裹的 SavedItem/PrefabCollectable
                var go = bundle.LoadAsset<GameObject>(assetName);
                if (go != null)
                {
                    var savedItem = go.GetComponent<SavedItem>();
                    if (savedItem != null) { Plugin.Log?.LogInfo($"[{logTag}] 数据集命中 GameObject→SavedItem '{assetName}' @ {bk}"); return savedItem; }
                    // Checked only when GetComponent<SavedItem> found nothing on the same object.
                    var pc = go.GetComponent<PrefabCollectable>();
                    if (pc != null) { Plugin.Log?.LogInfo($"[{logTag}] 数据集命中 GameObject→PrefabCollectable '{assetName}' @ {bk}"); return pc; }
                }
                Plugin.Log?.LogWarning($"[{logTag}] 数据集未找到 '{assetName}' @ {bk}");
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[{logTag}] 数据集加载异常 {bk}: {ex.Message}"); }
            return null;
        }

        /// <summary>
        /// 路线 B：通过 Addressables 运行时加载 bundle（含依赖）。
        /// 映射未命中时直接用原名作为 key。
        /// </summary>
        public static AssetBundle LoadBundleWithDeps(string bundleName, string logTag = "ChainFixer")
        {
            // The key resolves three ways: a mapped hashed key, the unchanged name when the map is
            // not ready, or, when ToBundleKey throws, the unchanged name again through the catch
            // below.
            string key;
            try
            {
                key = ToBundleKey(bundleName);
            }
            catch (Exception ex)
            {
                // 映射失败 fallback：直接用原 key
                Plugin.Log?.LogWarning($"[{logTag}] bundle key 映射未命中 {bundleName}，尝试直接 key 加载: {ex.Message}");
                key = bundleName;
            }
            Plugin.Log?.LogInfo($"[{logTag}] Addressables 加载 {bundleName} → key={key}");

            // Default-initialised before the try; on no path is the handle released, so a loaded
            // bundle stays resident for later calls and shows up in
            // AssetBundle.GetAllLoadedAssetBundles.
            AsyncOperationHandle<IAssetBundleResource> handle = default;
            try
            {
                handle = Addressables.LoadAssetAsync<IAssetBundleResource>(key);
                // Synchronous wait: the whole frame stalls while the bundle is fetched.
                handle.WaitForCompletion();

                if (handle.Status != AsyncOperationStatus.Succeeded || handle.Result == null)
                {
                    Plugin.Log?.LogWarning($"[{logTag}] Addressables 加载失败: {handle.OperationException}");
                    return null;
                }
                // SpawnWithFullChain, LoadPrefabFixed and the extraction paths rely on a null
                // return from this method to stop their chains.
                var bundle = handle.Result.GetAssetBundle();
                Plugin.Log?.LogInfo($"[{logTag}] bundle 依赖链加载成功: {bundle.name}");
                return bundle;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[{logTag}] Addressables 加载异常 {bundleName}: {ex.Message}");
                return null;
            }
        }

        // 预热：加载 bundle 全部资产，统计 sprite/clip 数量并收集 controller
        public static List<RuntimeAnimatorController> WarmupBundle(AssetBundle bundle, string logTag = "ChainFixer")
        {
            // Returns controllers in LoadAllAssets order; sprites and clips are only counted for
            // the log.
            var ctrls = new List<RuntimeAnimatorController>();
            int spriteCount = 0, clipCount = 0, total = 0;
            try
            {
                // Loads every asset of the bundle in one call, which is what puts controllers in
                // the list for FixAnimatorControllers; if this throws (DetectBundleType treats
                // InvalidOperationException as a streamed-scene bundle), the list returned is
                // whatever was gathered before.
                var all = bundle.LoadAllAssets();
                foreach (var a in all)
                {
                    if (a == null) continue;
                    total++;
                    // The continue keeps a sprite from reaching the controller test; anything else
                    // is tried as a controller first and only then counted as a clip.
                    if (a is Sprite) { spriteCount++; continue; }
                    var ctrl = a as RuntimeAnimatorController;
                    if (ctrl != null) ctrls.Add(ctrl);
                    else if (a is AnimationClip) clipCount++;
                }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[{logTag}] 预热异常: {ex.Message}"); }
            Plugin.Log?.LogInfo($"[{logTag}] 预热(全量): total={total} sprites={spriteCount} controllers={ctrls.Count} clips={clipCount}");
            return ctrls;
        }

        // 遍历 Animator，layerCount 为 0（Controller 失效）则按名匹配回填
        public static int FixAnimatorControllers(GameObject root, List<RuntimeAnimatorController> loadedCtrls, string logTag = "ChainFixer")
        {
            // A null or empty controller list leaves every Animator untouched and returns 0.
            if (loadedCtrls == null || loadedCtrls.Count == 0) return 0;

            // 按 name 建索引
            var byName = new Dictionary<string, RuntimeAnimatorController>(StringComparer.OrdinalIgnoreCase);
            // Indexes controllers by name, case-insensitively; for duplicate names the first in
            // the list wins, so bundle order decides which one gets assigned.
            foreach (var c in loadedCtrls)
            {
                if (!byName.ContainsKey(c.name))
                    byName[c.name] = c;
            }

            int fixedCount = 0;
            // Includes inactive children, which matters because SpawnWithFullChain calls this on
            // an instance it has just deactivated.
            foreach (var animator in root.GetComponentsInChildren<Animator>(true))
            {
                if (animator == null) continue;
                // A layer count above zero is taken as a working controller and left alone; only
                // zero-layer Animators are repaired.
                if (animator.layerCount > 0) continue;

                // Prefers the current controller's name and falls back to the GameObject's name;
                // e.g. an Animator on "Icon" with no controller looks up a controller named
                // "Icon".
                string want = animator.runtimeAnimatorController != null
                    ? animator.runtimeAnimatorController.name
                    : animator.gameObject.name;
                if (string.IsNullOrEmpty(want)) continue;

                // Names with no matching controller are skipped silently; the return value counts
                // only reassigned Animators.
                if (byName.TryGetValue(want, out var ctrl))
                {
                    animator.runtimeAnimatorController = ctrl;
                    fixedCount++;
                    Plugin.Log?.LogInfo($"[{logTag}] 回填 Controller: {want} → {animator.gameObject.name}, Layers={animator.layerCount}");
                }
            }
            return fixedCount;
        }

        /// <summary>完整链路一键修复：加载 bundle → 预热 → 实例化 → 回填 Controller。</summary>
        public static GameObject SpawnWithFullChain(string bundleName, string prefabPath, Transform parent,
            string logTag = "ChainFixer")
        {
            // A null bundle ends the chain before anything is instantiated.
            var bundle = LoadBundleWithDeps(bundleName, logTag);
            if (bundle == null) return null;

            // Warm-up must come before the prefab load and repair, since its list is the only
            // source of replacement controllers.
            var loadedCtrls = WarmupBundle(bundle, logTag);

            var prefab = bundle.LoadAsset<GameObject>(prefabPath);
            if (prefab == null)
            {
                Plugin.Log?.LogWarning($"[{logTag}] prefab 加载失败: {prefabPath}");
                return null;
            }
            Plugin.Log?.LogInfo($"[{logTag}] prefab 加载成功: {prefab.name}");

            // The clone is created at root level and only then parented; passing false keeps its
            // local position, rotation and scale as the prefab defines them, now relative to the
            // parent.
            var instance = UnityEngine.Object.Instantiate(prefab);
            if (parent != null) instance.transform.SetParent(parent, false);

            // Returned inactive for the caller to activate, as RunDemoSpawn does.
            instance.SetActive(false);
            // Repair runs on the deactivated copy, relying on FixAnimatorControllers including
            // inactive children; its count is not used here.
            FixAnimatorControllers(instance, loadedCtrls, logTag);
            return instance;
        }

        // =================================================================================
        // 场景对象提取（_scenes bundle 本质是 streamed Unity scene）
        // =================================================================================

        /// <summary>场景 bundle 诊断：枚举 locator key、定位 location、用场景 address 和 bundle key 加载 IAssetBundleResource，并从磁盘直读，打印内部全部可加载资产</summary>
        public static void DumpSceneExtractDiagnostics(string sceneAddress, string sceneBundleKey, Func<GameObject, bool> matcher, string logTag = "ChainFixer")
        {
            // Each of the five steps below has its own try/catch, so a failure in one is logged
            // and the next still runs; the outer catch only sees errors from code without one,
            // such as the key scan or step 4.
            try
            {
                Plugin.Log?.LogInfo($"[{logTag}] ===== F4 场景提取诊断开始 =====");
                Plugin.Log?.LogInfo($"[{logTag}] 目标场景 address: '{sceneAddress}'，目标 bundle key: '{sceneBundleKey}'");

                // 1. 遍历所有 locator keys，标记含 'aspid' 的 + 所有以 'Scenes/' 开头的
                Plugin.Log?.LogInfo($"[{logTag}] --- 1. 遍历全部 locator keys ---");
                // Counts every string key across all locators; a key held by several locators is
                // counted each time.
                int totalKeys = 0;
                var aspidKeys = new List<string>();
                var sceneKeys = new List<string>();
                foreach (var locator in Addressables.ResourceLocators)
                {
                    foreach (var key in locator.Keys)
                    {
                        if (!(key is string ks)) continue;
                        totalKeys++;
                        // The fixed "aspid" fragment and the "Scenes/" prefix only select what is
                        // logged and do not affect later steps.
                        if (ks.IndexOf("aspid", StringComparison.OrdinalIgnoreCase) >= 0) aspidKeys.Add(ks);
                        if (ks.StartsWith("Scenes/", StringComparison.OrdinalIgnoreCase)) sceneKeys.Add(ks);
                    }
                }
                Plugin.Log?.LogInfo($"[{logTag}] locator 总 key 数: {totalKeys}");
                Plugin.Log?.LogInfo($"[{logTag}] 含 'aspid' 的 key ({aspidKeys.Count}): {string.Join(" | ", aspidKeys)}");
                // Only the first 50 scene keys are printed to bound the log line; the number in
                // parentheses is the full count.
                Plugin.Log?.LogInfo($"[{logTag}] 以 'Scenes/' 开头的 key ({sceneKeys.Count}): {string.Join(" | ", sceneKeys.Take(50))}");

                // 2. LoadResourceLocationsAsync 定位
                Plugin.Log?.LogInfo($"[{logTag}] --- 2. LoadResourceLocations 定位场景 {sceneAddress} ---");
                try
                {
                    // Lists the locations the address resolves to for the Scene type, each logged
                    // with its internal id, primary key and data.
                    var locH = Addressables.LoadResourceLocationsAsync(sceneAddress, typeof(Scene));
                    locH.WaitForCompletion();
                    Plugin.Log?.LogInfo($"[{logTag}] LoadResourceLocations(Scene) Status={locH.Status} Result={(locH.Result != null ? locH.Result.Count.ToString() : "null")} loc");
                    if (locH.Result != null)
                    {
                        foreach (var loc in locH.Result)
                        {
                            Plugin.Log?.LogInfo($"[{logTag}]   Scene location: InternalId='{loc.InternalId}' PrimaryKey='{loc.PrimaryKey}' ResourceType={loc.ResourceType} Data={loc.Data}");
                        }
                    }
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[{logTag}] LoadResourceLocations(Scene) 异常: {ex.Message}"); }

                // 3. 尝试用场景 address 加载 bundle（IAssetBundleResource）
                Plugin.Log?.LogInfo($"[{logTag}] --- 3. 尝试用场景 address 加载 bundle (IAssetBundleResource) ---");
                try
                {
                    var h = Addressables.LoadAssetAsync<IAssetBundleResource>(sceneAddress);
                    h.WaitForCompletion();
                    // GetAssetBundle is called inside the log string whenever Result is non-null,
                    // even if Status is not Succeeded; the dump below only runs on success.
                    Plugin.Log?.LogInfo($"[{logTag}] LoadAssetAsync<IAssetBundleResource>('{sceneAddress}') Status={h.Status} {(h.Result != null ? h.Result.GetAssetBundle()?.name : "Result=null")}");
                    if (h.Status == AsyncOperationStatus.Succeeded && h.Result != null)
                    {
                        var b = h.Result.GetAssetBundle();
                        if (b != null)
                        {
                            Plugin.Log?.LogInfo($"[{logTag}]   bundle 名: '{b.name}'");
                            DumpBundleAssets(b, matcher, logTag);
                        }
                    }
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[{logTag}] 场景 address 加载 bundle 异常: {ex.Message}"); }

                // 4. 直接加载场景 bundle 并枚举
                Plugin.Log?.LogInfo($"[{logTag}] --- 4. 尝试直接 LoadBundleWithDeps ---");
                // Uses the same loader as normal spawning, including its key-map fallback, so this
                // step shows whether the ordinary path can reach the scene bundle.
                var directBundle = LoadBundleWithDeps(sceneBundleKey, logTag);
                if (directBundle != null)
                {
                    Plugin.Log?.LogInfo($"[{logTag}]   LoadBundleWithDeps 成功: '{directBundle.name}'");
                    DumpBundleAssets(directBundle, matcher, logTag);
                }
                else
                {
                    Plugin.Log?.LogWarning($"[{logTag}]   LoadBundleWithDeps 失败 (返回 null)");
                }

                // 5. 直接从磁盘加载场景 bundle（不走 Addressables）
                Plugin.Log?.LogInfo($"[{logTag}] --- 5. 尝试 AssetBundle.LoadFromFile 直接读磁盘 ---");
                try
                {
                    // Addressables' local build folder under StreamingAssets for the 64-bit
                    // Windows target; the candidates are fixed paths plus the given bundle key
                    // used as a file name.
                    var sa = UnityEngine.Application.streamingAssetsPath + "/aa/StandaloneWindows64";
                    var candidates = new[] {
                        sa + "/scenes_scenes_scenes/aspid_01.bundle",
                        sa + "/" + sceneBundleKey,
                        sa + "/aspid_01.bundle",
                    };
                    foreach (var p in candidates)
                    {
                        Plugin.Log?.LogInfo($"[{logTag}]   检查磁盘路径: {p} exists={File.Exists(p)}");
                        if (File.Exists(p))
                        {
                            // Unity refuses to load a bundle whose name is already loaded and
                            // returns null, for example when step 3 or 4 already loaded the same
                            // bundle.
                            var b = AssetBundle.LoadFromFile(p);
                            Plugin.Log?.LogInfo($"[{logTag}]   LoadFromFile 结果: {(b != null ? b.name : "null")}");
                            if (b != null)
                            {
                                DumpBundleAssets(b, matcher, logTag);
                                // Unload(false) drops the bundle but keeps any assets already
                                // loaded from it, so the file-loaded copy does not stay open after
                                // the dump.
                                b.Unload(false);
                            }
                        }
                    }
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[{logTag}] LoadFromFile 异常: {ex.Message}"); }

                Plugin.Log?.LogInfo($"[{logTag}] ===== F4 场景提取诊断结束 =====");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[{logTag}] DumpSceneExtractDiagnostics 异常: {ex}");
            }
        }

        /// <summary>打印 bundle 所有资产，区分 GameObject vs 其他类型</summary>
        private static void DumpBundleAssets(AssetBundle bundle, Func<GameObject, bool> matcher, string logTag)
        {
            try
            {
                // Loads every asset just to classify it; the logged total covers all of them.
                var all = bundle.LoadAllAssets<UnityEngine.Object>();
                Plugin.Log?.LogInfo($"[{logTag}]   bundle '{bundle.name}' LoadAllAssets 总数: {all.Length}");
                int goCount = 0, otherCount = 0;
                var goList = new List<GameObject>();
                foreach (var a in all)
                {
                    if (a == null) continue;
                    if (a is GameObject go) { goCount++; goList.Add(go); }
                    else { otherCount++; }
                }
                Plugin.Log?.LogInfo($"[{logTag}]   GameObject 资产: {goCount} 个，其他资产: {otherCount} 个");
                // Only the first 80 GameObjects are passed to the matcher and logged; later ones
                // are counted above but never tested.
                foreach (var go in goList.Take(80))
                {
                    bool hit = false;
                    // A matcher that throws counts as a miss for that object and does not stop the
                    // dump.
                    try { hit = matcher(go); } catch { }
                    if (hit)
                    {
                        // Hits list their component type names, e.g. "Transform,SpriteRenderer",
                        // to help tighten the matcher.
                        Plugin.Log?.LogInfo($"[{logTag}]   ★命中★ GameObject: '{go.name}' components=" + string.Join(",", Array.ConvertAll(go.GetComponents<Component>(), c => c.GetType().Name)));
                    }
                    else
                    {
                        Plugin.Log?.LogInfo($"[{logTag}]   GameObject: '{go.name}' hit={hit}");
                    }
                }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[{logTag}] DumpBundleAssets 异常: {ex.Message}"); }
        }

        /// <summary>ExtractSceneObjectAsTemplate：不加载场景，走 AssetBundle 提取路径：
        /// 复用已加载 bundle / 场景 address 取 bundle / LoadBundleWithDeps / 磁盘直读 → 枚举
        /// GameObject 资产 → matcher 命中后 Instantiate 为 [Template]。</summary>
        public static GameObject ExtractSceneObjectAsTemplate(string bundleName, Func<GameObject, bool> matcher,
            string logTag = "ChainFixer")
        {
            // Four sources are tried in order until one yields a bundle: an already loaded bundle
            // by name, the scene address through Addressables, LoadBundleWithDeps, and finally
            // files on disk.
            try
            {
                Plugin.Log?.LogInfo($"[{logTag}] 从 bundle {bundleName} 提取模板");

                // 1. 优先复用已加载的同名 bundle（避免重复加载）
                AssetBundle bundle = null;
                // 规范化：去掉目录前缀和 hash 后缀，用于匹配已加载 bundle
                var cleanName = bundleName;
                {
                    // Keeps only the part after the last '/', e.g. "Scenes/Area/bar_x.bundle"
                    // becomes "bar_x.bundle".
                    var lastSep = cleanName.LastIndexOf('/');
                    if (lastSep >= 0) cleanName = cleanName.Substring(lastSep + 1);
                }
                // Unlike BundleSuffixRegex, this keeps the extension: "area_" + 32 hex digits +
                // ".bundle" becomes "area.bundle", the form compared with loaded bundle names.
                var normalized = System.Text.RegularExpressions.Regex.Replace(cleanName, @"_[0-9a-fA-F]{32}\.bundle$", ".bundle");
                Plugin.Log?.LogInfo($"[{logTag}] 遍历已加载 bundle，匹配名: '{normalized}' (来源 '{bundleName}')");
                foreach (var b in AssetBundle.GetAllLoadedAssetBundles())
                {
                    if (b == null) continue;
                    // The case-insensitive substring test already covers both earlier tests, so
                    // any loaded bundle whose name contains the normalized name matches, and the
                    // first one enumerated wins.
                    bool nameMatch = b.name == normalized
                        || b.name.EndsWith("/" + normalized, StringComparison.OrdinalIgnoreCase)
                        || b.name.IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0;
                    Plugin.Log?.LogInfo($"[{logTag}]   已加载 bundle: '{b.name}' nameMatch={nameMatch}");
                    if (nameMatch)
                    {
                        bundle = b;
                        break;
                    }
                }

                // 2-a. 如果 bundleName 是场景 address（含 '/'），用场景 address 取 bundle
                if (bundle == null)
                {
                    // Treats the argument as a scene address when it contains '/' or starts with
                    // "Scenes" (case-insensitive); plain bundle names go straight to
                    // LoadBundleWithDeps.
                    if (bundleName.IndexOf("/", StringComparison.Ordinal) >= 0 || bundleName.StartsWith("Scenes", StringComparison.OrdinalIgnoreCase))
                    {
                        Plugin.Log?.LogInfo($"[{logTag}] 参数为场景 address，尝试 LoadAssetAsync<IAssetBundleResource> 直接取场景 bundle");
                        try
                        {
                            var byScene = Addressables.LoadAssetAsync<IAssetBundleResource>(bundleName);
                            byScene.WaitForCompletion();
                            Plugin.Log?.LogInfo($"[{logTag}] LoadAssetAsync<IAssetBundleResource> Status={byScene.Status}");
                            if (byScene.Status == AsyncOperationStatus.Succeeded && byScene.Result != null)
                                bundle = byScene.Result.GetAssetBundle();
                        }
                        catch (Exception ex) { Plugin.Log?.LogWarning($"[{logTag}] 场景 address 加载 bundle 异常: {ex.Message}"); }
                    }
                }

                // 2-b. 否则走 LoadBundleWithDeps（按 bundle id 加载）
                if (bundle == null)
                {
                    Plugin.Log?.LogInfo($"[{logTag}] 尝试 LoadBundleWithDeps 加载");
                    // Also reached after a failed scene-address attempt, so a scene address may be
                    // tried here as a bundle name too.
                    bundle = LoadBundleWithDeps(bundleName, logTag);
                }

                // 2-c. 再不行直接 LoadFromFile
                if (bundle == null)
                {
                    Plugin.Log?.LogInfo($"[{logTag}] 尝试 AssetBundle.LoadFromFile 磁盘直读");
                    try
                    {
                        var sa = UnityEngine.Application.streamingAssetsPath + "/aa/StandaloneWindows64";
                        // Replace swaps every ".bundle" in the normalized name for a fixed hash
                        // suffix followed by ".bundle", giving the hashed file name the second
                        // candidate looks for.
                        var hashedName = normalized.Replace(".bundle", "_3f5daa59bb73e1ff0f6bb2d9a0e72e54.bundle");
                        var candidates = new[] {
                            sa + "/scenes_scenes_scenes/" + normalized,
                            sa + "/scenes_scenes_scenes/" + hashedName,
                            sa + "/" + normalized,
                        };
                        foreach (var p in candidates)
                        {
                            // Candidates are tried in order and the first file that loads ends the
                            // loop; a bundle opened here is not unloaded, so a later call finds it
                            // in the first step.
                            if (File.Exists(p))
                            {
                                Plugin.Log?.LogInfo($"[{logTag}]   LoadFromFile: {p}");
                                var b = AssetBundle.LoadFromFile(p);
                                if (b != null) { bundle = b; break; }
                            }
                        }
                    }
                    catch (Exception ex) { Plugin.Log?.LogWarning($"[{logTag}] LoadFromFile 异常: {ex.Message}"); }
                }

                if (bundle == null)
                {
                    Plugin.Log?.LogWarning($"[{logTag}] bundle 加载失败: {bundleName}");
                    return null;
                }

                // 3. 从 bundle 枚举 GameObject 资产，matcher 命中后 Instantiate 为模板
                GameObject extracted = null;

                // On a streamed-scene bundle this is where DetectBundleType expects an exception;
                // here it lands in the outer catch and the method returns null.
                var allGo = bundle.LoadAllAssets<GameObject>();
                Plugin.Log?.LogInfo($"[{logTag}] bundle 内 GameObject 资产数: {allGo.Length}");
                foreach (var go in allGo)
                {
                    if (go == null) continue;
                    // The first GameObject the matcher accepts is used; unlike in
                    // DumpBundleAssets, a throwing matcher is not caught here and ends the whole
                    // call with null through the outer catch.
                    if (matcher(go)) { extracted = go; break; }
                }

                if (extracted == null)
                {
                    Plugin.Log?.LogWarning($"[{logTag}] bundle {bundleName} 中未找到匹配对象 (GameObject资产={allGo.Length})");
                    return null;
                }

                // 4. 复制为模板：Instantiate → DontDestroyOnLoad
                //    不调用 SceneManager.SetActiveScene
                var templateObj = UnityEngine.Object.Instantiate(extracted);
                // The suffix marks the clone, e.g. "Door" becomes "Door [Template]".
                templateObj.name = extracted.name + " [Template]";
                // Keeps the copy alive across scene loads; it is not deactivated, so it is as
                // active as the source asset.
                UnityEngine.Object.DontDestroyOnLoad(templateObj);

                Plugin.Log?.LogInfo($"[{logTag}] 模板提取成功: {templateObj.name}（源自 bundle {bundleName}，未加载场景）");
                return templateObj;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[{logTag}] ExtractSceneObjectAsTemplate 异常: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Keyed by "bundleName|prefabPath" with ordinal comparison; values are prefab assets
        /// repaired in place, not instances.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _prefabCache =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);

        /// <summary>
        /// 一次性加载 bundle + prefab + 回填 Controller，结果缓存供后续 cloneSelf 使用。
        /// 此方法自动检查缓存，命中直接返回。
        /// </summary>
        public static GameObject LoadPrefabFixed(string bundleName, string prefabPath, string logTag = "ChainFixer")
        {
            var cacheKey = bundleName + "|" + prefabPath;
            // Unity's null check also rejects entries whose prefab was destroyed or unloaded;
            // those go through a fresh load that overwrites the stale entry.
            if (_prefabCache.TryGetValue(cacheKey, out var cached) && cached != null)
            {
                Plugin.Log?.LogInfo($"[{logTag}] prefab 缓存命中: {prefabPath}");
                return cached;
            }

            var bundle = LoadBundleWithDeps(bundleName, logTag);
            if (bundle == null) return null;

            var loadedCtrls = WarmupBundle(bundle, logTag);
            var prefab = bundle.LoadAsset<GameObject>(prefabPath);
            if (prefab == null)
            {
                Plugin.Log?.LogWarning($"[{logTag}] prefab 加载失败: {prefabPath}");
                return null;
            }
            Plugin.Log?.LogInfo($"[{logTag}] prefab 加载成功: {prefab.name}");

            // Repairs the prefab asset itself rather than a clone, so every later Instantiate from
            // it inherits the reassigned controllers.
            FixAnimatorControllers(prefab, loadedCtrls, logTag);
            // Only successful loads are cached; failures return earlier and are retried on the
            // next call.
            _prefabCache[cacheKey] = prefab;
            return prefab;
        }

        /// <summary>报告对象下所有 SpriteRenderer 的 sprite / texture 状态</summary>
        public static string ReportSpriteState(GameObject root)
        {
            // One line per SpriteRenderer, inactive ones included; with no renderers the result is
            // an empty string.
            var report = new System.Text.StringBuilder();
            foreach (var sr in root.GetComponentsInChildren<SpriteRenderer>(true))
            {
                var name = sr.sprite != null ? sr.sprite.name : "null";
                var tex = "";
                if (sr.sprite != null)
                {
                    // A null sprite leaves texture empty, a sprite without a texture shows
                    // "noTex", otherwise name and size appear, e.g. "atlas(1024x512)".
                    tex = sr.sprite.texture != null ? sr.sprite.texture.name : "noTex";
                    tex += sr.sprite.texture != null ? $"({sr.sprite.texture.width}x{sr.sprite.texture.height})" : "";
                }
                report.AppendLine($"  SpriteRenderer '{sr.gameObject.name}': sprite={name} texture={tex}");
            }
            return report.ToString();
        }

        // =================================================================================
        // tk2d sprite collection 工具
        // =================================================================================

        /// <summary>
        /// 在已加载的游戏中按名字搜索 tk2dSpriteCollectionData。
        /// </summary>
        public static tk2dSpriteCollectionData FindSpriteCollection(string collectionName, string logTag = "ChainFixer")
        {
            // FindObjectsOfTypeAll also returns inactive and non-scene objects, so collections
            // loaded from bundles but not in use are found too.
            var collections = Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>();
            foreach (var c in collections)
            {
                // Exact, case-sensitive name comparison; the first match in search order is
                // returned.
                if (c != null && c.name == collectionName)
                {
                    Plugin.Log?.LogInfo($"[{logTag}] 找到 sprite collection: '{collectionName}' sprites={c.Count}");
                    return c;
                }
            }
            Plugin.Log?.LogWarning($"[{logTag}] 未找到 sprite collection: '{collectionName}'");
            return null;
        }

        // =================================================================================
        // Bundle 类型检测与安全提取
        // =================================================================================

        public enum BundleType { Unknown, Normal, StreamedScene }

        /// <summary>
        /// 检测 bundle 类型：LoadAllAssets 成功为普通 bundle，抛 InvalidOperationException 为 streamed scene bundle。
        /// </summary>
        public static BundleType DetectBundleType(AssetBundle bundle, string logTag = "ChainFixer")
        {
            // Detection works by side effect: LoadAllAssets really loads every asset of a normal
            // bundle, so the check costs as much as a full load.
            if (bundle == null) return BundleType.Unknown;
            try
            {
                var assets = bundle.LoadAllAssets();
                Plugin.Log?.LogInfo($"[{logTag}] bundle '{bundle.name}' 是普通 bundle，LoadAllAssets={assets.Length} 个资产");
                return BundleType.Normal;
            }
            catch (InvalidOperationException)
            {
                Plugin.Log?.LogInfo($"[{logTag}] bundle '{bundle.name}' 是 streamed scene bundle（LoadAllAssets 抛异常）");
                return BundleType.StreamedScene;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[{logTag}] bundle '{bundle.name}' 类型检测异常: {ex.Message}");
                return BundleType.Unknown;
            }
        }

        /// <summary>
        /// 对 streamed scene bundle：通过 Addressables 加载场景再从 hierarchy 中找对象。
        /// </summary>
        public static GameObject ExtractFromSceneBundle(string bundleName, Func<GameObject, bool> matcher, string logTag = "ChainFixer")
        {
            // Rather than reading assets, this loads the scene additively, searches its hierarchy,
            // clones the first match and unloads the scene, trying candidate keys one at a time.
            Plugin.Log?.LogInfo($"[{logTag}] 从 streamed scene bundle 提取对象: {bundleName}");

            // Derives a name fragment to search keys with; see ExtractSceneNameFromBundle for the
            // trimming steps.
            var sceneName = ExtractSceneNameFromBundle(bundleName);
            Plugin.Log?.LogInfo($"[{logTag}] 推断场景名: '{sceneName}'");

            var candidateKeys = new List<string>();
            foreach (var locator in Addressables.ResourceLocators)
            {
                foreach (var key in locator.Keys)
                {
                    // Any string key containing the fragment, case-insensitively, becomes a
                    // candidate, so a short fragment can collect many keys, each costing a
                    // location lookup below.
                    if (key is string ks && ks.IndexOf(sceneName, StringComparison.OrdinalIgnoreCase) >= 0)
                        candidateKeys.Add(ks);
                }
            }
            Plugin.Log?.LogInfo($"[{logTag}] locator 中匹配的 key ({candidateKeys.Count}): {string.Join(" | ", candidateKeys.Take(20))}");

            foreach (var key in candidateKeys)
            {
                Plugin.Log?.LogInfo($"[{logTag}] 尝试 LoadResourceLocations: '{key}'");
                try
                {
                    // A key with no SceneInstance location is skipped without a load attempt, so
                    // non-scene keys never reach LoadSceneAsync.
                    var h = Addressables.LoadResourceLocationsAsync(key, typeof(SceneInstance));
                    h.WaitForCompletion();
                    if (h.Result != null && h.Result.Count > 0)
                    {
                        Plugin.Log?.LogInfo($"[{logTag}] LoadResourceLocations 命中 {h.Result.Count} 个");
                        foreach (var loc in h.Result)
                        {
                            Plugin.Log?.LogInfo($"[{logTag}]   location: InternalId='{loc.InternalId}' PrimaryKey='{loc.PrimaryKey}'");
                        }
                        // 加载场景
                        var sceneHandle = Addressables.LoadSceneAsync(key, LoadSceneMode.Additive);
                        try
                        {
                            // A throwing wait is logged but not fatal; the Status check after it
                            // decides what happens.
                            sceneHandle.WaitForCompletion();
                        }
                        catch (Exception e)
                        {
                            Plugin.Log?.LogWarning($"[{logTag}] WaitForCompletion 异常: {e.Message}");
                        }
                        // Every key gets its own load; on a miss the scene is unloaded and the
                        // loop moves on to the next key.
                        if (sceneHandle.Status == AsyncOperationStatus.Succeeded)
                        {
                            var scene = sceneHandle.Result.Scene;
                            Plugin.Log?.LogInfo($"[{logTag}] 场景加载成功: '{scene.name}' rootObjects={scene.rootCount}");
                            var roots = scene.GetRootGameObjects();
                            int totalObjs = 0;
                            GameObject matchedGo = null;
                            foreach (var root in roots)
                            {
                                // Visits every Transform, inactive ones included.
                                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                                {
                                    totalObjs++;
                                    // activeInHierarchy can only be true when activeSelf is, so
                                    // this admits exactly the objects whose own active flag is
                                    // set.
                                    if (t.gameObject.activeSelf || t.gameObject.activeInHierarchy)
                                    {
                                        bool hit = false;
                                        // Matcher exceptions count as misses.
                                        try { hit = matcher(t.gameObject); } catch { }
                                        if (hit) { matchedGo = t.gameObject; break; }
                                    }
                                }
                                // The break above leaves only the inner loop; this check stops the
                                // outer one too.
                                if (matchedGo != null) break;
                            }
                            // totalObjs counts every Transform visited up to the hit, not only
                            // active ones.
                            Plugin.Log?.LogInfo($"[{logTag}] 场景内扫描: {totalObjs} 个活跃对象, 命中={matchedGo != null}");

                            if (matchedGo != null)
                            {
                                // 克隆为模板
                                var tpl = UnityEngine.Object.Instantiate(matchedGo);
                                // Cloned before the unload so the copy outlives the scene; "
                                // [Extracted]" tells it apart from templates made by
                                // ExtractSceneObjectAsTemplate.
                                tpl.name = matchedGo.name + " [Extracted]";
                                UnityEngine.Object.DontDestroyOnLoad(tpl);
                                Plugin.Log?.LogInfo($"[{logTag}] ★ 模板提取成功: {tpl.name}");
                                // 卸载场景
                                try
                                {
                                    // The second argument lets Addressables release the handle
                                    // once unloaded; the call is not awaited, so the unload
                                    // finishes later.
                                    Addressables.UnloadSceneAsync(sceneHandle, true);
                                    Plugin.Log?.LogInfo($"[{logTag}] 场景已卸载");
                                }
                                catch (Exception e) { Plugin.Log.LogWarning($"[{logTag}] 场景卸载异常: {e.Message}"); }
                                return tpl;
                            }
                            else
                            {
                                Plugin.Log?.LogInfo($"[{logTag}] 未命中，打印场景对象:");
                                // On a miss, every component except Transform and MeshFilter is
                                // listed with its object name to help adjust the matcher.
                                foreach (var root in roots)
                                    foreach (var c in root.GetComponentsInChildren<Component>(true))
                                    {
                                        if (!(c is Transform) && !(c is MeshFilter))
                                            Plugin.Log?.LogInfo($"[{logTag}]   '{c.gameObject.name}' → {c.GetType().Name}");
                                    }
                                // Unload errors are ignored because the next key is tried
                                // regardless.
                                try { Addressables.UnloadSceneAsync(sceneHandle, true); } catch { }
                            }
                        }
                        else
                        {
                            Plugin.Log?.LogWarning($"[{logTag}] 场景加载失败: Status={sceneHandle.Status}");
                            try
                            {
                                // A failed load still holds a handle; releasing it while valid
                                // keeps repeated failures from piling up handles.
                                if (sceneHandle.IsValid())
                                    Addressables.Release(sceneHandle);
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        Plugin.Log?.LogInfo($"[{logTag}] LoadResourceLocations 无结果");
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"[{logTag}] key '{key}' 加载异常: {ex.Message}"); }
            }
            Plugin.Log?.LogWarning($"[{logTag}] 所有 key 尝试完毕，未成功提取");
            return null;
        }

        /// <summary>
        /// Trace for "scenes/scenes_town_a.bundle": cut after the last '/' to
        /// "scenes_town_a.bundle", the hash regex finds nothing, ".bundle" goes to give
        /// "scenes_town_a", the first segment goes to give "town_a"; "_a" is 2 characters, not 33,
        /// so "town_a" is returned.
        /// </summary>
        private static string ExtractSceneNameFromBundle(string bundleName)
        {
            var name = bundleName;
            var slash = name.LastIndexOf('/');
            if (slash >= 0) name = name.Substring(slash + 1);
            name = BundleSuffixRegex.Replace(name, "");
            if (name.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 7);
            // The first segment is dropped only when the underscore is past index 0, so a name
            // such as "_x" stays as it is.
            int underscore = name.IndexOf('_');
            if (underscore > 0) name = name.Substring(underscore + 1);
            // A trailing segment of exactly 33 characters ('_' plus 32) is dropped, e.g. "town_" +
            // 32 hex digits with no extension becomes "town"; the characters are not checked for
            // hex.
            int tail = name.LastIndexOf('_');
            if (tail > 0 && name.Length - tail == 33)
                name = name.Substring(0, tail);
            return name;
        }

        // =================================================================================
        // bundle 资产探测
        // =================================================================================

        /// <summary>
        /// 对任意 bundle 做资产探测。自动区分 streamed scene bundle
        /// （需场景加载访问）和普通 bundle（可直接资产扫描）。
        /// </summary>
        public static List<UnityEngine.Object> ProbeBundleAssets(AssetBundle bundle, Func<UnityEngine.Object, bool> matcher = null, string logTag = "ChainFixer")
        {
            // Returns only assets the matcher accepts; with no matcher every asset is still logged
            // but the list stays empty.
            var found = new List<UnityEngine.Object>();
            if (bundle == null) return found;

            // Detection already loads all assets once; the Normal branch below loads them a second
            // time to iterate.
            var type = DetectBundleType(bundle, logTag);

            if (type == BundleType.Normal)
            {
                var all = bundle.LoadAllAssets();
                Plugin.Log?.LogInfo($"[{logTag}] 普通 bundle '{bundle.name}' 全量资产: {all.Length}");
                foreach (var asset in all)
                {
                    if (asset == null) continue;
                    // A null matcher makes every hit false.
                    bool hit = matcher != null && matcher(asset);
                    if (hit) found.Add(asset);
                    if (asset is GameObject go)
                    {
                        // Null component entries are printed as "?" instead of throwing.
                        Plugin.Log?.LogInfo($"[{logTag}]   GO: '{go.name}' components=[{string.Join(",", Array.ConvertAll(go.GetComponents<Component>(), c => c?.GetType().Name ?? "?"))}] hit={hit}");
                    }
                    else
                    {
                        Plugin.Log?.LogInfo($"[{logTag}]   Asset: '{asset.name}' type={asset.GetType().Name} hit={hit}");
                    }
                }
            }
            else if (type == BundleType.StreamedScene)
            {
                // StreamedScene and Unknown both return an empty list; Unknown gets no log here
                // beyond DetectBundleType's warning.
                Plugin.Log?.LogInfo($"[{logTag}] streamed scene bundle '{bundle.name}' → 需要通过加载场景访问内容");
            }

            return found;
        }

        /// <summary>设置 tk2dSprite 从 collection 中按帧名获取 sprite</summary>
        public static bool SetSpriteFromCollection(tk2dSprite sprite, tk2dSpriteCollectionData collection, string spriteName, string logTag = "ChainFixer")
        {
            // Null inputs return false without a log.
            if (sprite == null || collection == null) return false;
            // 按帧名查找（tk2dSpriteCollectionData.GetSpriteIdByName）
            int spriteId = collection.GetSpriteIdByName(spriteName);
            // A negative id means the name was not found; the sprite is left unchanged then.
            if (spriteId < 0)
            {
                Plugin.Log?.LogWarning($"[{logTag}] collection '{collection.name}' 中未找到 sprite: '{spriteName}'");
                return false;
            }
            // Sets both the collection and the frame, so the sprite may end up on a different
            // collection than before.
            sprite.SetSprite(collection, spriteId);
            Plugin.Log?.LogInfo($"[{logTag}] sprite 设置成功: '{spriteName}' (collection='{collection.name}')");
            return true;
        }

        // =================================================================================
        // 模板构建
        // =================================================================================

        /// <summary>创建一个隐藏的模板 GameObject（供 cloneSelf 实例化）</summary>
        public static GameObject CreateTemplate(string name, Action<GameObject> builder, string logTag = "ChainFixer")
        {
            // The new object is made inactive before the builder runs, so components the builder
            // adds receive no OnEnable until a clone is activated.
            var template = new GameObject(name);
            template.SetActive(false);
            try
            {
                // A builder exception is logged, and the partly built template is still kept and
                // returned, so the result alone does not show whether building finished.
                builder(template);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[{logTag}] CreateTemplate builder 异常: {ex.Message}");
            }
            // The template has no parent, so DontDestroyOnLoad applies directly and it persists
            // across scene loads while staying inactive.
            UnityEngine.Object.DontDestroyOnLoad(template);
            Plugin.Log?.LogInfo($"[{logTag}] 模板创建完成: '{name}'");
            return template;
        }

        /// <summary>
        /// Result of LoadTk2dCollectionBundle, kept once found.
        /// </summary>
        private static tk2dSpriteCollectionData _cachedCoinRocksCollection;
        /// <summary>
        /// Set at the start of the first search; with the cache it limits searching to one attempt
        /// per process.
        /// </summary>
        private static bool _coinRocksLoadAttempted;

        /// <summary>
        /// 尝试找到包含目标 sprite 的已加载 tk2dSpriteCollectionData。
        /// 先遍历全内存找，再遍历已加载 bundle 找。
        /// </summary>
        public static tk2dSpriteCollectionData LoadTk2dCollectionBundle(string logTag = "ChainFixer")
        {
            if (_cachedCoinRocksCollection != null) return _cachedCoinRocksCollection;
            // If the cached collection was destroyed, Unity's null check fails the test above and
            // this flag returns null without searching again.
            if (_coinRocksLoadAttempted) return null;
            _coinRocksLoadAttempted = true;

            Plugin.Log?.LogInfo($"[{logTag}] 搜索全内存 tk2dSpriteCollectionData...");
            foreach (var c in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
            {
                if (c == null || c.spriteDefinitions == null) continue;
                for (int i = 0; i < c.spriteDefinitions.Length; i++)
                {
                    // A collection is recognised by holding a sprite definition with this exact
                    // name; the first such collection in search order is taken.
                    if (c.spriteDefinitions[i] != null && c.spriteDefinitions[i].name == "rosary_rock_type_020000")
                    {
                        _cachedCoinRocksCollection = c;
                        Plugin.Log?.LogInfo($"[{logTag}] ★ 找到 Coin Rocks collection: sprites={c.spriteDefinitions.Length} target_index={i}");
                        return _cachedCoinRocksCollection;
                    }
                }
            }

            Plugin.Log?.LogInfo($"[{logTag}] 全内存未命中，遍历已加载 bundle...");
            foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null) continue;
                // LoadAllAssets can throw on some loaded bundles, such as streamed-scene ones;
                // those are skipped silently.
                try
                {
                    foreach (var c in bundle.LoadAllAssets<tk2dSpriteCollectionData>())
                    {
                        if (c == null || c.spriteDefinitions == null) continue;
                        for (int i = 0; i < c.spriteDefinitions.Length; i++)
                        {
                            if (c.spriteDefinitions[i] != null && c.spriteDefinitions[i].name == "rosary_rock_type_020000")
                            {
                                _cachedCoinRocksCollection = c;
                                Plugin.Log?.LogInfo($"[{logTag}] ★ 从 bundle '{bundle.name}' 找到 Coin Rocks collection: sprites={c.spriteDefinitions.Length}");
                                return _cachedCoinRocksCollection;
                            }
                        }
                    }
                }
                catch { }
            }

            Plugin.Log?.LogWarning($"[{logTag}] 全内存+全 bundle 搜索均未找到 Coin Rocks collection");
            return null;
        }

        // =================================================================================
        // 演示逻辑
        // =================================================================================

        /// <summary>路线 B 演示：UI Msg Crest Evolve（单次 spawn）</summary>
        public static void RunDemoSpawn()
        {
            try
            {
                // The canvas is looked up first so the message is parented under it; with none
                // found the instance stays at scene root.
                var canvas = UIManagerFindCanvas();
                const string bundle = "prompts_assets_all.bundle";
                const string prefabPath = "Assets/Prefabs/UI/Messages/UI Msg Crest Evolve.prefab";

                // The name carries ".bundle" but no hash; ToBundleKey strips the extension and
                // maps it to the hashed locator key.
                var instance = SpawnWithFullChain(bundle, prefabPath, canvas != null ? canvas.transform : null, "F5Demo");
                if (instance == null)
                {
                    Plugin.Log?.LogWarning("[F5Demo] 修复流程失败");
                    return;
                }

                // SpawnWithFullChain returns the instance deactivated; activating it here lets its
                // components start before playback takes over.
                instance.SetActive(true);
                Plugin.Log?.LogInfo($"[F5Demo] 实例化成功: {instance.name}");
                Plugin.Log?.LogInfo("[F5Demo] " + ReportSpriteState(instance));
                // Plugin.ManualPlayEnabled picks between the scripted timeline and sampling the
                // controller's own clip.
                if (Plugin.ManualPlayEnabled) StartManualPlay(instance); else StartNativeClipPlay(instance);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[F5Demo] 异常: {ex}");
            }
        }

        /// <summary>
        /// Two strategies: reflection on a UIManager type's UICanvas property, then any Canvas
        /// found in memory.
        /// </summary>
        private static Transform UIManagerFindCanvas()
        {
            // 优先通过反射取 UIManager.UICanvas，失败时取第一个未 overrideSorting 的 Canvas
            try
            {
                // Looked up by assembly-qualified name, so no compile-time reference is needed; a
                // missing type, object, property or non-Canvas value all fall through to the scan
                // below.
                var uiManagerType = Type.GetType("UIManager, Assembly-CSharp");
                if (uiManagerType != null)
                {
                    var uiMgr = UnityEngine.Object.FindObjectOfType(uiManagerType);
                    if (uiMgr != null)
                    {
                        var prop = uiManagerType.GetProperty("UICanvas");
                        if (prop != null)
                        {
                            var canvas = prop.GetValue(uiMgr) as UnityEngine.Canvas;
                            if (canvas != null)
                                return canvas.transform;
                        }
                    }
                }
            }
            catch { }

            // Takes the first Canvas without overrideSorting in FindObjectsOfTypeAll order, which
            // can include inactive canvases; null when none qualifies.
            foreach (var c in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Canvas>())
            {
                if (c != null && !c.overrideSorting)
                    return c.transform;
            }
            return null;
        }

        // =================================================================================
        // 原生 AnimationClip 运行时采样 / 手动演出
        // =================================================================================

        /// <summary>
        /// 原生 AnimationClip 运行时采样。
        /// 流程：禁用所有 FSM/Animator → 找带 Controller 的 Animator → clip.SampleAnimation(gameObject, t)
        ///   每帧采样并触发事件 → 终帧保持 1s 后销毁
        /// 若 clip 未找到 → 回退 ManualPlayCoroutine。
        /// </summary>
        public static void StartNativeClipPlay(GameObject go, string logTag = "原生采样")
        {
            if (go == null) return;
            // Runs on Plugin.Instance and returns at once; playback stops if that host object is
            // destroyed or deactivated.
            Plugin.Instance.StartCoroutine(NativeClipCoroutine(go, logTag));
        }

        /// <summary>在全内存中按名字精确搜索已加载的 Sprite（结果缓存，包括未找到）</summary>
        public static Sprite FindLoadedSprite(string name)
        {
            // Misses are cached as null too, so a sprite loaded after the first failed lookup for
            // its name is never found here.
            if (_spriteCache != null && _spriteCache.TryGetValue(name, out var cached))
                return cached;
            if (_spriteCache == null) _spriteCache = new Dictionary<string, Sprite>();
            // Exact, case-sensitive name; the first match in FindObjectsOfTypeAll order is cached.
            foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (s == null || s.name != name) continue;
                _spriteCache[name] = s;
                return s;
            }
            _spriteCache[name] = null;
            return null;
        }

        /// <summary>
        /// 手动演出：禁用 Animator 和 FSM 后，逐帧驱动各 SpriteRenderer 的颜色与缩放完成演出，结束后销毁。
        /// </summary>
        public static void StartManualPlay(GameObject go, string logTag = "手动演出")
        {
            if (go == null) return;
            // Uses the same host as StartNativeClipPlay; go is destroyed when the timeline ends.
            Plugin.Instance.StartCoroutine(ManualPlayCoroutine(go, logTag));
        }

        /// <summary>
        /// Sprite name to Sprite, or to null for a recorded miss; created on first use by
        /// FindLoadedSprite.
        /// </summary>
        private static Dictionary<string, Sprite> _spriteCache;

        /// <summary>
        /// Timeline of about 3.04 s: 0–0.58 s background and icon fade in, 0.58–1.0 s crest grows,
        /// 0.12 s pause, up to 0.22 s flash with particle burst, 1.2 s hold, 0.5 s fade out, then
        /// destroy. Every phase uses scaled time, so it follows the game's time scale.
        /// </summary>
        private static IEnumerator ManualPlayCoroutine(GameObject go, string logTag)
        {
            // 禁用所有 Animator + FSM
            int animatorsDisabled = 0;
            // Animators and FSMs are disabled first so they cannot overwrite the colours, sprites
            // and scales set here each frame.
            foreach (var anim in go.GetComponentsInChildren<Animator>(true))
            {
                anim.enabled = false;
                animatorsDisabled++;
            }
            Plugin.Log?.LogInfo($"[{logTag}] 已禁用 Animator x{animatorsDisabled}");

            int fsmsDisabled = 0;
            foreach (var f in go.GetComponentsInChildren<PlayMakerFSM>(true))
            {
                f.enabled = false;
                fsmsDisabled++;
            }
            Plugin.Log?.LogInfo($"[{logTag}] 已禁用 PlayMakerFSM x{fsmsDisabled}");

            // Child paths are fixed; a missing lvl1 child ends the coroutine at once and go is not
            // destroyed.
            var lvlObj = go.transform.Find("Tool_Socket_Evolve_lvl1");
            if (lvlObj == null)
            {
                Plugin.Log?.LogWarning($"[{logTag}] 找不到 Tool_Socket_Evolve_lvl1");
                yield break;
            }

            var iconTr = lvlObj.Find("Pivot/Icon");
            var glowTr = lvlObj.Find("Pivot/Icon_Glow");
            var crestTr = lvlObj.Find("Pivot/Crest");
            var crestGlowTr = lvlObj.Find("Pivot/Crest_Glow");
            var flashTr = lvlObj.Find("white_flash");
            var burstTr = lvlObj.Find("evolve_burst");
            var loopTr = lvlObj.Find("evolve_loop");
            var bgTr = go.transform.Find("BG");

            // Null-tolerant lookup, so any missing child simply yields a null renderer.
            SpriteRenderer RendererOf(Transform t) => t != null ? t.GetComponent<SpriteRenderer>() : null;
            // A renderer's existing sprite wins over the one found in memory.
            Sprite SpriteOrFallback(SpriteRenderer sr, Sprite fallback) => sr != null && sr.sprite != null ? sr.sprite : fallback;

            var iconSR = RendererOf(iconTr);
            var glowSR = RendererOf(glowTr);
            var crestSR = RendererOf(crestTr);
            var crestGlowSR = RendererOf(crestGlowTr);
            var flashSR = RendererOf(flashTr);
            var bgSR = RendererOf(bgTr);

            // 从内存中搜索游戏 sprite；渲染器上已有 sprite 时优先使用原 sprite
            var singleSlotSprite = FindLoadedSprite("UI_tool_slot_extra_sockets_single");
            var tinyFilledSprite = FindLoadedSprite("UI_tool_slot_extra_sockets_0000_filled_tiny");
            var glowFilledSprite = FindLoadedSprite("UI_tool_slot_extra_sockets_0000_filled_glow");
            var iconSprite = FindLoadedSprite("hornet_prompts_tool_sockets_0001_explorer_socket");
            // Both single and tiny fall back on the crest renderer, so a crest that already has a
            // sprite uses it for both and the later swap to tiny changes nothing visible.
            singleSlotSprite = SpriteOrFallback(crestSR, singleSlotSprite);
            tinyFilledSprite = SpriteOrFallback(crestSR, tinyFilledSprite);
            glowFilledSprite = SpriteOrFallback(crestGlowSR, glowFilledSprite);
            iconSprite = SpriteOrFallback(iconSR, iconSprite);
            Plugin.Log?.LogInfo($"[{logTag}] sprite: single={singleSlotSprite?.name ?? "null"} tiny={tinyFilledSprite?.name ?? "null"} glow={glowFilledSprite?.name ?? "null"} icon={iconSprite?.name ?? "null"} bg={bgSR?.sprite?.name ?? "null"}");

            // Particle systems are optional; missing children just skip the particle steps.
            var burstPS = burstTr != null ? burstTr.GetComponent<ParticleSystem>() : null;
            var loopPS = loopTr != null ? loopTr.GetComponent<ParticleSystem>() : null;

            // 关闭粒子发射；loop 立即停止并清空
            if (burstPS != null)
            {
                var burstEmission = burstPS.emission;
                burstEmission.enabled = false;
            }
            if (loopPS != null)
            {
                var loopEmission = loopPS.emission;
                loopEmission.enabled = false;
                // StopEmittingAndClear also removes particles already alive, so the looping effect
                // vanishes at once.
                loopPS.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            // BG：初始隐藏，后续渐现
            if (bgSR != null) { bgSR.color = new Color(0f, 0f, 0f, 0f); bgTr.SetAsFirstSibling(); }

            // 初始全部透明
            if (iconSR != null) { iconSR.sprite = iconSprite; iconSR.color = new Color(1f, 1f, 1f, 0f); }
            // Everything starts at alpha 0 so the fade-ins below start from transparent.
            if (glowSR != null) { glowSR.color = new Color(1f, 1f, 1f, 0f); }
            if (crestSR != null) { crestSR.sprite = singleSlotSprite; crestSR.color = new Color(1f, 1f, 1f, 0f); }
            if (crestGlowSR != null) { crestGlowSR.sprite = glowFilledSprite; crestGlowSR.color = new Color(1f, 1f, 1f, 0f); }
            if (flashSR != null) { flashSR.color = new Color(1f, 1f, 1f, 0f); }
            // Matches the 0.4 the grow phase lerps from, so there is no jump when it starts.
            crestTr.localScale = Vector3.one * 0.4f;

            // t=0～0.58s：BG 在 0.28 秒内淡入到 0.85，Icon 从 0.05 秒起 0.22 秒内淡入
            float t = 0f;
            // Example: at t = 0.14 s background alpha is 0.14 / 0.28 × 0.85 = 0.425; it reaches
            // 0.85 at 0.28 s and holds there.
            const float bgFadeIn = 0.28f;
            // t is not reset between the two loops, so the grow phase starts from whatever the
            // last frame overshot past 0.58.
            while (t < 0.58f)
            {
                t += Time.deltaTime;
                float bgF = Mathf.Clamp01(t / bgFadeIn) * 0.85f;
                if (bgSR != null) bgSR.color = new Color(0f, 0f, 0f, bgF);

                // Example: at t = 0.16 s icon alpha is (0.16 − 0.05) / 0.22 = 0.5 and glow gets
                // half, 0.25; before 0.05 s both clamp to 0.
                float iconFadeIn = Mathf.Clamp01((t - 0.05f) / 0.22f);
                if (iconSR != null) iconSR.color = new Color(1f, 1f, 1f, iconFadeIn);
                if (glowSR != null) glowSR.color = new Color(1f, 1f, 1f, iconFadeIn * 0.5f);
                yield return null;
            }

            // t=0.58s～1.0s：Crest 淡入 + 从 0.4 放大到 1.12
            while (t < 1f)
            {
                t += Time.deltaTime;
                // f runs from 0 to 1 over the 0.42 s between 0.58 s and 1.0 s.
                float f = Mathf.Clamp01((t - 0.58f) / 0.42f);
                // Ease-out cubic
                float ease = 1f - Mathf.Pow(1f - f, 3f);
                // Example at t = 0.79 s: f = 0.5, ease = 1 − 0.5³ = 0.875, crest scale 0.4 + 0.72
                // × 0.875 = 1.03, and the glow scale below is 2.2 + 0.6 × 0.875 = 2.725.
                crestTr.localScale = Vector3.one * Mathf.Lerp(0.4f, 1.12f, ease);

                if (crestSR != null) crestSR.color = new Color(1f, 1f, 1f, ease);
                if (crestGlowSR != null)
                {
                    crestGlowSR.color = new Color(1f, 1f, 1f, ease);
                    crestGlowSR.transform.localScale = Vector3.one * Mathf.Lerp(2.2f, 2.8f, ease);
                }

                yield return null;
            }

            // Crest 切到填充轮廓，停顿 0.12 秒
            if (crestSR != null && tinyFilledSprite != null)
            {
                // Swapped only when a sprite exists; otherwise the crest keeps the single-slot
                // sprite.
                crestSR.sprite = tinyFilledSprite;
            }
            // WaitForSeconds uses scaled time, like the deltaTime loops.
            yield return new WaitForSeconds(0.12f);

            // Crest 切到填充发光，播放 burst
            if (crestSR != null && glowFilledSprite != null)
            {
                crestSR.sprite = glowFilledSprite;
            }
            // Burst emission was disabled earlier, so it is switched back on before Play(). The
            // system is stopped and cleared right after the flash.
            if (burstPS != null) { var burstEmission = burstPS.emission; burstEmission.enabled = true; burstPS.Play(); }

            // 白色闪光：0.07s 上升 → 0.15s 衰减
            if (flashSR != null)
            {
                // The flash runs only when its renderer exists; without it the burst is stopped
                // right after Play with no delay.
                float flashElapsed = 0f;
                const float flashDur = 0.22f;
                while (flashElapsed < flashDur)
                {
                    flashElapsed += Time.deltaTime;
                    // Example: at 0.035 s alpha is 0.5 × 0.95 = 0.475; at 0.145 s it is (1 − 0.075
                    // / 0.15) × 0.95 = 0.475.
                    float flashT = flashElapsed < 0.07f
                        ? flashElapsed / 0.07f
                        : 1f - (flashElapsed - 0.07f) / 0.15f;
                    flashSR.color = new Color(1f, 1f, 1f, Mathf.Clamp01(flashT) * 0.95f);
                    yield return null;
                }
                // Forced to 0 because the last frame can stop short of full decay.
                flashSR.color = new Color(1f, 1f, 1f, 0f);
            }

            // Stopping and clearing right after the flash keeps the burst to about 0.22 s.
            if (burstPS != null) burstPS.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // 保持 1.2s
            yield return new WaitForSeconds(1.2f);

            // 消散：0.5 秒内淡出至透明
            float fadeOut = 0f;
            // Example: 0.25 s into the fade, fadeT = 0.5, so background alpha is 0.425 and glow
            // 0.25.
            const float totalFadeOut = 0.5f;
            while (fadeOut < totalFadeOut)
            {
                fadeOut += Time.deltaTime;
                float fadeT = 1f - Mathf.Clamp01(fadeOut / totalFadeOut);

                // The background fades from 0.85, the level it held since the first phase, not
                // from 1.
                if (bgSR != null && bgTr != null) bgSR.color = new Color(0f, 0f, 0f, 0.85f * fadeT);
                if (iconSR != null) iconSR.color = new Color(1f, 1f, 1f, fadeT);
                if (glowSR != null) glowSR.color = new Color(1f, 1f, 1f, fadeT * 0.5f);
                if (crestSR != null) crestSR.color = new Color(1f, 1f, 1f, fadeT);
                if (crestGlowSR != null) crestGlowSR.color = new Color(1f, 1f, 1f, fadeT);
                yield return null;
            }

            // Destroys the whole instance; the flash was already at 0 and has no fade of its own.
            UnityEngine.Object.Destroy(go);
            Plugin.Log?.LogInfo($"[{logTag}] 演出完成，已销毁");
        }

        /// <summary>
        /// Plays the prefab's own animation without a running Animator by sampling its first clip
        /// onto the Animator's object each frame and firing its events by hand, falling back to
        /// ManualPlayCoroutine when no clip exists.
        /// </summary>
        private static IEnumerator NativeClipCoroutine(GameObject go, string logTag)
        {
            // === Step 1：禁用所有 FSM + Animator ===
            int fsmsDisabled = 0;
            foreach (var f in go.GetComponentsInChildren<PlayMakerFSM>(true))
            {
                f.enabled = false;
                fsmsDisabled++;
            }
            int animatorsDisabled = 0;
            // Animators are disabled so their own evaluation does not overwrite the poses written
            // by SampleAnimation.
            foreach (var anim in go.GetComponentsInChildren<Animator>(true))
            {
                anim.enabled = false;
                animatorsDisabled++;
            }
            Plugin.Log?.LogInfo($"[{logTag}] 已禁用 FSM x{fsmsDisabled} Animator x{animatorsDisabled}");

            // === Step 2：找带 Controller 的 Animator，取 AnimationClip ===
            Animator animator = null;
            // Disabled Animators still qualify; the first with any controller is used, whatever
            // its layer count.
            foreach (var a in go.GetComponentsInChildren<Animator>(true))
            {
                if (a.runtimeAnimatorController != null) { animator = a; break; }
            }
            if (animator == null)
            {
                Plugin.Log?.LogWarning($"[{logTag}] 无 Animator");
                yield break;
            }
            var ctrl = animator.runtimeAnimatorController;

            // 取 runtimeAnimatorController.animationClips[0]
            AnimationClip clip = null;
            string clipInfo = "";
            try
            {
                // Takes the first clip in the controller's list; a controller with several clips
                // plays only that one.
                var clips = ctrl.animationClips;
                Plugin.Log?.LogInfo($"[{logTag}] controller={ctrl.name} clips={(clips != null ? clips.Length.ToString() : "null")}");
                if (clips != null && clips.Length > 0)
                {
                    clip = clips[0];
                    clipInfo = clip != null ? $"{clip.name} len={clip.length}" : "null";
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[{logTag}] 取 clip 异常: {ex.Message}");
            }
            Plugin.Log?.LogInfo($"[{logTag}] clip0 = {clipInfo}");

            // === 定位图标 SpriteRenderer（"Tool_Socket_Evolve_lvl1/Pivot/Icon"）===
            var lvlObj = go.transform.Find("Tool_Socket_Evolve_lvl1");
            // A missing lvl1 child ends the coroutine before the clip test and go is not destroyed
            // on this path; iconSR is only read for the final log.
            if (lvlObj == null)
            {
                Plugin.Log?.LogWarning($"[{logTag}] 找不到 lvl1");
                yield break;
            }
            var iconTr = lvlObj.Find("Pivot/Icon");
            var iconSR = iconTr != null ? iconTr.GetComponent<SpriteRenderer>() : null;

            if (clip == null)
            {
                // 回退：clip 为空，走手动演出
                Plugin.Log?.LogWarning($"[{logTag}] clip 为空，回退手动演出");
                // Yielding the enumerator runs the manual timeline as a nested coroutine; it
                // disables the already disabled components again and destroys go itself.
                yield return ManualPlayCoroutine(go, logTag);
                yield break;
            }

            // === Step 3：按时间排序事件表，采样时到点触发 SendMessage ===
            var events = clip.events;
            if (events != null && events.Length > 0)
            {
                // Sorting by time lets one forward index fire events in order; Array.Sort is not
                // stable, so events with equal times keep no fixed order.
                Array.Sort(events, (a, b) => a.time.CompareTo(b.time));
                Plugin.Log?.LogInfo($"[{logTag}] 事件表: {string.Join(", ", Array.ConvertAll(events, e => $"{e.functionName}@{e.time:F2}s"))}");
            }

            float t = 0f;
            // A zero-length clip still plays for 0.1 s, e.g. length 0 gives dur 0.1.
            float dur = Mathf.Max(0.1f, clip.length);
            // Index of the next unfired event; it only moves forward.
            int evtIdx = 0;

            // 采样主循环：每帧采样一次 clip，并触发已到时间的事件
            while (t < dur)
            {
                // Samples before advancing t, so the first frame shows time 0 and the last loop
                // frame a time just under dur.
                clip.SampleAnimation(animator.gameObject, t);

                if (events != null)
                {
                    // Fires every event whose time has passed, so one slow frame can fire several;
                    // events at or after dur never fire inside the loop.
                    while (evtIdx < events.Length && t >= events[evtIdx].time)
                    {
                        var fn = events[evtIdx].functionName;
                        Plugin.Log?.LogInfo($"[{logTag}] 事件@{t:F2}s: {fn}");
                        // DontRequireReceiver turns an event with no matching method into a no-op
                        // instead of an error.
                        animator.gameObject.SendMessage(fn, SendMessageOptions.DontRequireReceiver);
                        // The root also receives the event when the Animator sits on a child, so
                        // handlers on either object run.
                        if (go != null && go != animator.gameObject)
                        {
                            go.SendMessage(fn, SendMessageOptions.DontRequireReceiver);
                        }
                        evtIdx++;
                    }
                }

                t += Time.deltaTime;
                yield return null;
            }

            // 终帧：采样 clip 结束状态
            clip.SampleAnimation(animator.gameObject, dur - 0.001f);
            // The final sample just above uses dur − 0.001 so the time stays inside the clip; the
            // icon name logged reflects that end pose.
            var lastIcon = iconSR != null && iconSR.sprite != null ? iconSR.sprite.name : "nullSprite";
            Plugin.Log?.LogInfo($"[{logTag}] 采样完成 dur={dur:F2} 终帧Icon={lastIcon}");

            // 终帧保持 1s 后销毁
            yield return new WaitForSeconds(1f);
            // Holds the end pose for 1 s of scaled time, then destroys the whole instance, not
            // only the Animator's object.
            UnityEngine.Object.Destroy(go);
        }
    }
}
