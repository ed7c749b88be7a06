/*
 * Locates asset bundles through the Addressables catalog, loads them with their dependencies, and
 * rebuilds usable objects from them: prefabs whose Animator controllers are reassigned by name,
 * templates cloned from normal or streamed-scene bundles, and tk2d collections or sprites found in
 * memory. Plain bundle names become catalog keys through a lazily built map that ToBundleKey and
 * LoadBundleWithDeps consult. SpawnWithFullChain and LoadPrefabFixed then run bundle loading,
 * WarmupBundle and FixAnimatorControllers in that order. Static caches for prefabs, sprites and
 * one tk2d collection are never cleared here. The last part plays a short sequence in a coroutine,
 * either by clip sampling or by scripted fades.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.SceneManagement;

namespace AssetChainFixer
{
    /// <summary>
    /// 通用资产链重建框架
    /// </summary>
    public static class ChainFixer
    {
        // ============================
        //  1. bundle key 映射
        // ============================

        private static Dictionary<string, string> _bundleKeys;

        /// <summary>
        /// Matches an underscore, 32 hex digits and the bundle extension at the end of a name. The
        /// same pattern both detects hashed catalog keys and strips them back to their plain name.
        /// </summary>
        private static readonly Regex BundleSuffixRegex = new Regex(@"_[0-9a-fA-F]{32}\.bundle+$", RegexOptions.Compiled);

        /// <summary>
        /// Builds the map from plain bundle name to hashed catalog key. ToBundleKey calls this on
        /// every use, so callers never need to call it first.
        /// </summary>
        public static void EnsureBundleKeyMap()
        {
            // The field is non-null only after a build that found keys. An empty build leaves it
            // null (see below), so this early return stops rebuilding only after a successful
            // build.
            if (_bundleKeys != null) return;
            // Case-insensitive, so a plain name that differs only in letter case still finds its
            // key.
            var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var loc in Addressables.ResourceLocators)
                {
                    foreach (var k in loc.Keys)
                    {
                        // Locator keys can be non-string objects; only string keys can carry a
                        // bundle file name.
                        if (!(k is string s)) continue;
                        var mm = BundleSuffixRegex.Match(s);
                        if (!mm.Success) continue;
                        // Example: a key made of "foo_", 32 hex digits and ".bundle" becomes
                        // "foo", which is the form ToBundleKey looks up.
                        var plain = BundleSuffixRegex.Replace(s, "");
                        // If several keys reduce to the same plain name, the one enumerated last
                        // overwrites the others.
                        m[plain] = s;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[ChainFixer] 构建 bundle key 映射异常: " + ex.Message);
            }
            // Storing null when nothing was found makes the next call try again. This matters when
            // the map is first requested before Addressables has loaded its catalog.
            _bundleKeys = m.Count > 0 ? m : null;
            Plugin.Log?.LogInfo($"[ChainFixer] bundle key 映射: {m.Count} 个");
        }

        /// <summary>
        /// Converts a bundle name into the exact hashed catalog key. A name that is not in the map
        /// throws; LoadBundleWithDeps catches that and retries with the raw name.
        /// </summary>
        public static string ToBundleKey(string name)
        {
            EnsureBundleKeyMap();
            if (_bundleKeys == null)
            {
                Plugin.Log?.LogWarning("[ChainFixer] bundle key 映射未就绪（Addressables 未加载 catalog）");
                // Without a map the name is returned unchanged, so the caller still attempts a
                // load with it.
                return name;
            }
            // Normalises the input to the plain form used as map keys: a hashed name loses its
            // hash suffix, and a plain one loses ".bundle". Example: "prompts_assets_all.bundle"
            // has no hash, so the second branch cuts 7 characters and leaves "prompts_assets_all".
            if (BundleSuffixRegex.IsMatch(name))
                name = BundleSuffixRegex.Replace(name, "");
            else if (name.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 7);
            // A hit returns the full hashed key that EnsureBundleKeyMap stored for this plain
            // name.
            if (_bundleKeys.TryGetValue(name, out var key)) return key;
            throw new Exception($"Bundle {name} not found in lookup.");
        }

        // ============================
        //  2. locator key 遍历查找
        // ============================

        /// <summary>遍历所有 locator keys，返回包含指定片段的 key 列表（打印每个命中）</summary>
        public static List<string> FindKeysContaining(string fragment, string logTag = "ChainFixer")
        {
            // Runs a case-insensitive substring search over every string key of every locator and
            // logs each hit. Results keep locator enumeration order; LoadNativeDataSet and
            // LoadDataSavedItem rely on that order when they take element 0.
            var result = new List<string>();
            try
            {
                foreach (var loc in Addressables.ResourceLocators)
                {
                    foreach (var k in loc.Keys)
                    {
                        if (!(k is string s)) continue;
                        if (s.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        result.Add(s);
                        Plugin.Log?.LogInfo($"[{logTag}] key 匹配 '{fragment}': {s}");
                    }
                }
                Plugin.Log?.LogInfo($"[{logTag}] 匹配 '{fragment}' 共 {result.Count} 个");
            }
            catch (Exception ex)
            {
                // If enumeration throws, the keys collected before the exception are still
                // returned.
                Plugin.Log?.LogWarning($"[{logTag}] 遍历 key 异常: {ex.Message}");
            }
            return result;
        }

        /// <summary>遍历 locator keys 找含 keyFragment 的第一个 bundle key，加载并从中取出指定原生数据集资产
        /// （如 tk2dSpriteCollectionData / SavedItem / 图集等）。返回 null 表示未命中。</summary>
        public static T LoadNativeDataSet<T>(string keyFragment, string assetPath, string logTag = "ChainFixer") where T : UnityEngine.Object
        {
            // Only the first matching key is used. A fragment that matches several keys must
            // therefore be specific enough that the wanted bundle is enumerated first.
            var keys = FindKeysContaining(keyFragment, logTag);
            if (keys.Count == 0)
            {
                Plugin.Log?.LogWarning($"[{logTag}] 未找到含 '{keyFragment}' 的数据集 key");
                return null;
            }
            var key = keys[0];
            AssetBundle b = null;
            try
            {
                // Requesting IAssetBundleResource for a bundle key makes Addressables load that
                // bundle together with its dependencies. WaitForCompletion blocks the calling
                // frame until the load finishes.
                var h = Addressables.LoadAssetAsync<IAssetBundleResource>(key);
                h.WaitForCompletion();
                if (h.Status != AsyncOperationStatus.Succeeded || h.Result == null)
                {
                    Plugin.Log?.LogWarning($"[{logTag}] 数据集加载失败: {key} → {h.OperationException}");
                    return null;
                }
                // GetAssetBundle exposes the raw AssetBundle, so assets can be pulled by their
                // path inside it rather than by Addressables address.
                b = h.Result.GetAssetBundle();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[{logTag}] 数据集加载异常 {key}: {ex.Message}");
                return null;
            }
            // Reached when the resource loaded but exposes no AssetBundle.
            if (b == null) return null;
            // 优先按完整路径 LoadAsset；按类型取第一个兜底
            var a = b.LoadAsset<T>(assetPath);
            if (a == null)
                a = b.LoadAllAssets<T>().FirstOrDefault();
            if (a != null)
                Plugin.Log?.LogInfo($"[{logTag}] 数据集命中: key={key} asset={assetPath} → {a.name}");
            else
                Plugin.Log?.LogWarning($"[{logTag}] 数据集未命中: key={key} asset={assetPath}");
            return a;
        }
        /// <summary>从原生 bundle 取 SavedItem/PrefabCollectable</summary>
        public static SavedItem LoadDataSavedItem(string keyFragment, string assetName, string logTag = "ChainFixer")
        {
            var keys = FindKeysContaining(keyFragment, logTag);
            if (keys.Count == 0) return null;
            var key = keys[0];
            try
            {
                var h = Addressables.LoadAssetAsync<IAssetBundleResource>(key);
                h.WaitForCompletion();
                // Failed or empty loads return null without a log line here, unlike
                // LoadNativeDataSet, which logs them.
                if (h.Status != AsyncOperationStatus.Succeeded || h.Result == null) return null;
                var b = h.Result.GetAssetBundle();
                if (b == null) return null;
                // Three shapes are tried in order: the asset itself as a SavedItem, then a
                // GameObject carrying a SavedItem, then a GameObject carrying a PrefabCollectable.
                // The SavedItem return type accepts the last one.
                var si = b.LoadAsset<SavedItem>(assetName);
                if (si != null) { Plugin.Log?.LogInfo($"[{logTag}] 数据集命中 SavedItem '{assetName}' @ {key}"); return si; }
                var go = b.LoadAsset<GameObject>(assetName);
                if (go != null)
                {
                    var csi = go.GetComponent<SavedItem>();
                    if (csi != null) { Plugin.Log?.LogInfo($"[{logTag}] 数据集命中 GameObject→SavedItem '{assetName}' @ {key}"); return csi; }
                    var pc = go.GetComponent<PrefabCollectable>();
                    if (pc != null) { Plugin.Log?.LogInfo($"[{logTag}] 数据集命中 GameObject→PrefabCollectable '{assetName}' @ {key}"); return pc; }
                }
                Plugin.Log?.LogWarning($"[{logTag}] 数据集未找到 '{assetName}' @ {key}");
                return null;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[{logTag}] 数据集加载异常 {key}: {ex.Message}");
                return null;
            }
        }

        // ============================
        //  3. bundle+依赖链加载
        // ============================

        /// <summary>通过 Addressables 加载 bundle（自动带齐依赖链）</summary>
        public static AssetBundle LoadBundleWithDeps(string bundleName, string logTag = "ChainFixer")
        {
            // Resolves the catalog key first. A failed lookup falls back to using bundleName
            // itself as the key, so callers may pass either a plain bundle file name or an already
            // valid Addressables key.
            string key;
            try { key = ToBundleKey(bundleName); }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[{logTag}] bundle key 映射未命中 {bundleName}，尝试直接 key 加载: {ex.Message}");
                key = bundleName;
            }

            Plugin.Log?.LogInfo($"[{logTag}] Addressables 加载 {bundleName} → key={key}");

            // A default handle, so the variable is assigned before the try block.
            var handle = new AsyncOperationHandle<IAssetBundleResource>();
            try
            {
                // Loading by bundle key also pulls in the bundle's dependency bundles. That is why
                // assets later taken from the result can resolve references into other bundles.
                handle = Addressables.LoadAssetAsync<IAssetBundleResource>(key);
                handle.WaitForCompletion();
                if (handle.Status != AsyncOperationStatus.Succeeded || handle.Result == null)
                {
                    Plugin.Log?.LogWarning($"[{logTag}] Addressables 加载失败: {handle.OperationException}");
                    // Failure returns null, and every caller in this class checks for null before
                    // using the bundle.
                    return null;
                }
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

        // ============================
        //  4. 预热 + controller 回填
        // ============================

        /// <summary>从已加载 bundle 收集预热资产（sprite/controller/clip）</summary>
        public static List<RuntimeAnimatorController> WarmupBundle(AssetBundle bundle, string logTag = "ChainFixer")
        {
            // Loads every asset in the bundle without a type filter, which brings sprites,
            // controllers and clips into memory before a prefab is instantiated. Only controllers
            // are kept and returned for FixAnimatorControllers; sprites and clips are just
            // counted.
            var ctrls = new List<RuntimeAnimatorController>();
            int sp = 0, cl = 0, total = 0;
            try
            {
                var all = bundle.LoadAllAssets(); // 全量加载（不指定类型，避免类型不匹配丢资产）
                foreach (var obj in all)
                {
                    // Null entries are skipped and do not raise total.
                    if (obj == null) continue;
                    total++;
                    // Each object lands in at most one bucket; objects of any other type only
                    // raise total.
                    if (obj is Sprite) { sp++; continue; }
                    var ctrl = obj as RuntimeAnimatorController;
                    if (ctrl != null) { ctrls.Add(ctrl); continue; }
                    if (obj is AnimationClip) { cl++; continue; }
                }
            }
            catch (Exception ex)
            {
                // After an exception, the controllers gathered so far are still returned.
                Plugin.Log?.LogWarning($"[{logTag}] 预热异常: {ex.Message}");
            }
            Plugin.Log?.LogInfo($"[{logTag}] 预热(全量): total={total} sprites={sp} controllers={ctrls.Count} clips={cl}");
            return ctrls;
        }
        /// <summary>回填 Animator.runtimeAnimatorController（按名匹配，只处理 layerCount==0 的 Animator）</summary>
        public static int FixAnimatorControllers(GameObject root, List<RuntimeAnimatorController> loadedCtrls, string logTag = "ChainFixer")
        {
            // With nothing to assign from, no Animator is touched and the result is 0.
            if (loadedCtrls == null || loadedCtrls.Count == 0) return 0;
            // Lookup by name ignores case. When two controllers share a name, only the first in
            // list order is kept.
            var ctrlMap = new Dictionary<string, RuntimeAnimatorController>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in loadedCtrls)
                if (!ctrlMap.ContainsKey(c.name))
                    ctrlMap[c.name] = c;

            int fixedCount = 0;
            // Passing true includes Animators on inactive children, so an instance deactivated by
            // SpawnWithFullChain is still covered.
            foreach (var anim in root.GetComponentsInChildren<Animator>(true))
            {
                // An Animator that reports zero layers is taken as one whose controller did not
                // resolve. Animators with at least one layer are left untouched.
                if (anim == null || anim.layerCount > 0) continue;
                // The expected name comes from the controller reference that remains, if any, and
                // otherwise from the GameObject's own name. Example: an Animator on "Glow" with no
                // controller receives a loaded controller named "glow", because the match ignores
                // case.
                var expected = anim.runtimeAnimatorController != null
                    ? anim.runtimeAnimatorController.name
                    : anim.gameObject.name;
                if (string.IsNullOrEmpty(expected) || !ctrlMap.TryGetValue(expected, out var ctrl)) continue;
                anim.runtimeAnimatorController = ctrl;
                fixedCount++;
                Plugin.Log?.LogInfo($"[{logTag}] 回填 Controller: {expected} → {anim.gameObject.name}, Layers={anim.layerCount}");
            }
            // Number of Animators that were reassigned; the callers in this class ignore it.
            return fixedCount;
        }

        // ============================
        //  5. 完整修复管线（核心）
        // ============================

        /// <summary>完整资产链修复：加载 bundle → 预热 → 实例化 prefab（未激活）→ 回填 Controller</summary>
        public static GameObject SpawnWithFullChain(string bundleName, string prefabPath, Transform parent, string logTag = "ChainFixer")
        {
            // Order matters here. The bundle and its dependencies must be loaded before
            // WarmupBundle can enumerate them, and warmup must produce the controller list before
            // FixAnimatorControllers runs on the instance.
            var bundle = LoadBundleWithDeps(bundleName, logTag);
            if (bundle == null) return null;

            var ctrls = WarmupBundle(bundle, logTag);

            // prefabPath is the asset path inside the bundle, in the "Assets/Prefabs/...prefab"
            // form that RunDemoSpawn passes.
            var prefab = bundle.LoadAsset<GameObject>(prefabPath);
            if (prefab == null)
            {
                Plugin.Log?.LogWarning($"[{logTag}] prefab 加载失败: {prefabPath}");
                return null;
            }
            Plugin.Log?.LogInfo($"[{logTag}] prefab 加载成功: {prefab.name}");

            // The prefab asset itself is not changed; only this clone receives reassigned
            // controllers.
            var instance = UnityEngine.Object.Instantiate(prefab);
            // Passing false keeps the prefab's local position, rotation and scale relative to the
            // new parent instead of preserving its world placement.
            if (parent != null) instance.transform.SetParent(parent, false);
            // The instance is returned inactive. The caller activates it once ready, as
            // RunDemoSpawn does.
            instance.SetActive(false);

            FixAnimatorControllers(instance, ctrls, logTag);
            return instance;
        }

        // ============================
        //  6. 场景-对象提取管线（单场景）
        // ============================

        /// <summary>诊断：从指定场景 address 的 bundle 中枚举全部 GameObject 名称，
        /// 用 matcher 报告命中情况（用于 F4 独立验证场景内对象路径/组件）</summary>
        public static void DumpSceneExtractDiagnostics(string sceneAddress, string sceneBundleKey, Func<GameObject, bool> matcher, string logTag = "ChainFixer")
        {
            // Each of the five probes has its own handler, so one failing step does not stop the
            // rest. This outer catch only sees errors outside those blocks.
            try
            {
                Plugin.Log?.LogInfo($"[{logTag}] ===== F4 场景提取诊断开始 =====");
                Plugin.Log?.LogInfo($"[{logTag}] 目标场景 address: '{sceneAddress}'，目标 bundle key: '{sceneBundleKey}'");

                // 1. 枚举全部 locator key，收集含 "aspid" 与以 "Scenes/" 开头的 key
                Plugin.Log?.LogInfo($"[{logTag}] --- 1. 遍历全部 locator keys ---");
                int totalKeys = 0;
                var scenesKeys = new List<string>();
                var aspidKeys = new List<string>();
                // Counts every string key and separately collects the keys containing the literal
                // fragment and those starting with "Scenes/".
                foreach (var loc in Addressables.ResourceLocators)
                {
                    foreach (var k in loc.Keys)
                    {
                        if (!(k is string s)) continue;
                        totalKeys++;
                        if (s.IndexOf("aspid", StringComparison.OrdinalIgnoreCase) >= 0) aspidKeys.Add(s);
                        if (s.StartsWith("Scenes/", StringComparison.OrdinalIgnoreCase)) scenesKeys.Add(s);
                    }
                }
                Plugin.Log?.LogInfo($"[{logTag}] locator 总 key 数: {totalKeys}");
                Plugin.Log?.LogInfo($"[{logTag}] 含 'aspid' 的 key ({aspidKeys.Count}): {string.Join(" | ", aspidKeys)}");
                // Only the first 50 scene keys are printed.
                Plugin.Log?.LogInfo($"[{logTag}] 以 'Scenes/' 开头的 key ({scenesKeys.Count}): {string.Join(" | ", scenesKeys.Take(50).ToArray())}");

                // 2. LoadResourceLocationsAsync 定位场景
                Plugin.Log?.LogInfo($"[{logTag}] --- 2. LoadResourceLocations 定位场景 {sceneAddress} ---");
                try
                {
                    // Asks only for locations whose resource type is Scene, so a non-scene entry
                    // under the same address yields no result.
                    var hLoc = Addressables.LoadResourceLocationsAsync(sceneAddress, typeof(UnityEngine.SceneManagement.Scene));
                    hLoc.WaitForCompletion();
                    // Result may be null when the operation failed, which is why the count is
                    // guarded.
                    Plugin.Log?.LogInfo($"[{logTag}] LoadResourceLocations(Scene) Status={hLoc.Status} Result={(hLoc.Result == null ? "null" : hLoc.Result.Count.ToString())} loc");
                    if (hLoc.Result != null)
                    {
                        foreach (var loc in hLoc.Result)
                        {
                            Plugin.Log?.LogInfo($"[{logTag}]   Scene location: InternalId='{loc.InternalId}' PrimaryKey='{loc.PrimaryKey}' ResourceType={loc.ResourceType} Data={loc.Data}");
                        }
                    }
                }
                catch (Exception exLoc)
                {
                    Plugin.Log?.LogWarning($"[{logTag}] LoadResourceLocations(Scene) 异常: {exLoc.Message}");
                }

                // 3. 尝试直接用场景 address 加载 bundle 资产
                Plugin.Log?.LogInfo($"[{logTag}] --- 3. 尝试用场景 address 加载 bundle (IAssetBundleResource) ---");
                try
                {
                    // Probes whether the scene address itself can be loaded as a bundle resource.
                    // Either way the outcome is only logged and dumped.
                    var hBundle = Addressables.LoadAssetAsync<IAssetBundleResource>(sceneAddress);
                    hBundle.WaitForCompletion();
                    Plugin.Log?.LogInfo($"[{logTag}] LoadAssetAsync<IAssetBundleResource>('{sceneAddress}') Status={hBundle.Status} {(hBundle.Result == null ? "Result=null" : hBundle.Result.GetAssetBundle()?.name)}");
                    if (hBundle.Status == AsyncOperationStatus.Succeeded && hBundle.Result != null)
                    {
                        var b = hBundle.Result.GetAssetBundle();
                        if (b != null)
                        {
                            Plugin.Log?.LogInfo($"[{logTag}]   bundle 名: '{b.name}'");
                            DumpBundleAssets(b, matcher, logTag);
                        }
                    }
                }
                catch (Exception exB)
                {
                    Plugin.Log?.LogWarning($"[{logTag}] 场景 address 加载 bundle 异常: {exB.Message}");
                }

                // 4. 尝试用 bundle key 加载
                Plugin.Log?.LogInfo($"[{logTag}] --- 4. 尝试直接 LoadBundleWithDeps ---");
                // Uses the same key-map and dependency-loading path as the rest of the class.
                var sceneBundle = LoadBundleWithDeps(sceneBundleKey, logTag);
                if (sceneBundle != null)
                {
                    Plugin.Log?.LogInfo($"[{logTag}]   LoadBundleWithDeps 成功: '{sceneBundle.name}'");
                    DumpBundleAssets(sceneBundle, matcher, logTag);
                }
                else
                    Plugin.Log?.LogWarning($"[{logTag}]   LoadBundleWithDeps 失败 (返回 null)");

                // 5. 尝试 LoadFromFile（流式盘路径直读）
                Plugin.Log?.LogInfo($"[{logTag}] --- 5. 尝试 AssetBundle.LoadFromFile 直接读磁盘 ---");
                try
                {
                    // The directory is the streaming assets path plus a fixed platform subfolder.
                    // Candidate paths that do not exist are only logged.
                    var root = UnityEngine.Application.streamingAssetsPath + "/aa/StandaloneWindows64";
                    var paths = new[] {
                        root + "/scenes_scenes_scenes/aspid_01.bundle",
                        root + "/" + sceneBundleKey,
                        root + "/aspid_01.bundle"
                    };
                    foreach (var path in paths)
                    {
                        Plugin.Log?.LogInfo($"[{logTag}]   检查磁盘路径: {path} exists={System.IO.File.Exists(path)}");
                        if (!System.IO.File.Exists(path)) continue;
                        // Loads the file outside Addressables. Unity returns null when the same
                        // bundle is already loaded, and that result is logged below.
                        var direct = AssetBundle.LoadFromFile(path);
                        Plugin.Log?.LogInfo($"[{logTag}]   LoadFromFile 结果: " + (direct == null ? "null" : direct.name));
                        if (direct != null)
                        {
                            DumpBundleAssets(direct, matcher, logTag);
                            // Unload(false) releases the bundle but keeps assets already loaded
                            // from it, so the next path or a later call can open the file again.
                            direct.Unload(false);
                        }
                    }
                }
                catch (Exception exF)
                {
                    Plugin.Log?.LogWarning($"[{logTag}] LoadFromFile 异常: {exF.Message}");
                }

                Plugin.Log?.LogInfo($"[{logTag}] ===== F4 场景提取诊断结束 =====");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[{logTag}] DumpSceneExtractDiagnostics 异常: {ex}");
            }
        }

        private static void DumpBundleAssets(AssetBundle bundle, Func<GameObject, bool> matcher, string logTag)
        {
            try
            {
                // Logs the totals, then at most 80 GameObject names. A name is printed with its
                // component types when the matcher accepts the object.
                var all = bundle.LoadAllAssets();
                Plugin.Log?.LogInfo($"[{logTag}]   bundle '{bundle.name}' LoadAllAssets 总数: {all.Length}");
                int goCount = 0, otherCount = 0;
                var goList = new List<GameObject>();
                foreach (var o in all)
                {
                    if (o == null) continue;
                    if (o is GameObject go)
                    {
                        goCount++;
                        goList.Add(go);
                    }
                    else otherCount++;
                }
                Plugin.Log?.LogInfo($"[{logTag}]   GameObject 资产: {goCount} 个，其他资产: {otherCount} 个");
                // 打印所有 GameObject 名（最多 80 个）
                foreach (var go in goList.Take(80))
                {
                    bool hit = false;
                    // A throwing matcher counts as a miss here, so one bad object does not abort
                    // the listing.
                    try { hit = matcher(go); } catch { }
                    if (hit)
                        Plugin.Log?.LogInfo($"[{logTag}]   ★命中★ GameObject: '{go.name}' components=" + string.Join(",", Array.ConvertAll(go.GetComponents<Component>(), c => c.GetType().Name)));
                    else
                        Plugin.Log?.LogInfo($"[{logTag}]   GameObject: '{go.name}' hit={hit}");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[{logTag}] DumpBundleAssets 异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Tries sources in a fixed order and uses the first one that yields a bundle. The order
        /// is: an already loaded bundle whose name matches, then the argument as a scene address,
        /// then LoadBundleWithDeps, then reading a file from disk.
        /// </summary>
        public static GameObject ExtractSceneObjectAsTemplate(string bundleName, Func<GameObject,bool> matcher, string logTag = "ChainFixer")
        {
            try
            {
                Plugin.Log?.LogInfo($"[{logTag}] 从 bundle {bundleName} 提取模板");

                // 优先复用已加载 bundle
                AssetBundle sceneBundle = null;

                // 已加载的 AssetBundle.name 通常是 bundle 文件名（不含 _<hash>.bundle 后缀），
                // 但也可能是别的格式；多方式匹配。
                string shortName = bundleName;
                // Drops any directory part of the argument.
                int slash = shortName.LastIndexOf('/');
                if (slash >= 0) shortName = shortName.Substring(slash + 1);
                // 去掉 _<32hex>.bundle 后缀
                string stripped = System.Text.RegularExpressions.Regex.Replace(
                    shortName, @"_[0-9a-fA-F]{32}\.bundle$", ".bundle");
                // At this point a path such as "dir/foo_" followed by 32 hex digits and ".bundle"
                // has become "foo.bundle". A name without the hash passes through unchanged.
                Plugin.Log?.LogInfo($"[{logTag}] 遍历已加载 bundle，匹配名: '{stripped}' (来源 '{bundleName}')");
                foreach (var ab in UnityEngine.AssetBundle.GetAllLoadedAssetBundles())
                {
                    if (ab == null) continue;
                    // Three tests, from strict to loose. The last accepts any loaded bundle whose
                    // name contains the stripped name, and the first loaded bundle passing any
                    // test is taken.
                    bool nameMatch = (ab.name == stripped
                        || ab.name.EndsWith("/" + stripped, StringComparison.OrdinalIgnoreCase)
                        || ab.name.IndexOf(stripped, StringComparison.OrdinalIgnoreCase) >= 0);
                    Plugin.Log?.LogInfo($"[{logTag}]   已加载 bundle: '{ab.name}' nameMatch={nameMatch}");
                    if (nameMatch) { sceneBundle = ab; break; }
                }
                // A slash or a leading "Scenes" marks the argument as an Addressables scene
                // address rather than a bundle file name.
                if (sceneBundle == null && (bundleName.IndexOf("/", StringComparison.Ordinal) >= 0 || bundleName.StartsWith("Scenes", StringComparison.OrdinalIgnoreCase)))
                {
                    // 首先：bundleName 本身就是场景 address
                    Plugin.Log?.LogInfo($"[{logTag}] 参数为场景 address，尝试 LoadAssetAsync<IAssetBundleResource> 直接取场景 bundle");
                    try
                    {
                        var h = Addressables.LoadAssetAsync<IAssetBundleResource>(bundleName);
                        h.WaitForCompletion();
                        Plugin.Log?.LogInfo($"[{logTag}] LoadAssetAsync<IAssetBundleResource> Status={h.Status}");
                        if (h.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded && h.Result != null)
                            sceneBundle = h.Result.GetAssetBundle();
                    }
                    catch (Exception ex2) { Plugin.Log?.LogWarning($"[{logTag}] 场景 address 加载 bundle 异常: " + ex2.Message); }
                }
                if (sceneBundle == null)
                {
                    // 回退：当参数是 bundle key 时尝试 Addressables 动态加载
                    Plugin.Log?.LogInfo($"[{logTag}] 尝试 LoadBundleWithDeps 加载");
                    // Goes through ToBundleKey, which falls back to the raw name on a miss.
                    sceneBundle = LoadBundleWithDeps(bundleName, logTag);
                }
                if (sceneBundle == null)
                {
                    // 最后：按常见文件名规则直读磁盘（不经过 Addressables 运行时）
                    Plugin.Log?.LogInfo($"[{logTag}] 尝试 AssetBundle.LoadFromFile 磁盘直读");
                    try {
                        // Uses the same on-disk root as the diagnostics probe. A candidate is
                        // opened only if its file exists, and the first file that loads is used.
                        var root = UnityEngine.Application.streamingAssetsPath + "/aa/StandaloneWindows64";
                        // 场景 bundle 命名常见形态："<dir>_<scene>_<subscene>...bundle"
                        var sceneBundleName = stripped.Replace(".bundle", "_3f5daa59bb73e1ff0f6bb2d9a0e72e54.bundle"); // 含 hash 占位，读不到自动失败
                        var candidates = new[] {
                            root + "/scenes_scenes_scenes/" + stripped,
                            root + "/scenes_scenes_scenes/" + sceneBundleName,
                            root + "/" + stripped,
                        };
                        foreach (var path in candidates)
                        {
                            if (!System.IO.File.Exists(path)) continue;
                            Plugin.Log?.LogInfo($"[{logTag}]   LoadFromFile: {path}");
                            var b2 = AssetBundle.LoadFromFile(path);
                            if (b2 != null) { sceneBundle = b2; break; }
                        }
                    }
                    catch (Exception ex3) { Plugin.Log?.LogWarning($"[{logTag}] LoadFromFile 异常: " + ex3.Message); }
                }
                if (sceneBundle == null)
                {
                    Plugin.Log?.LogWarning($"[{logTag}] bundle 加载失败: {bundleName}");
                    return null;
                }

                // 直接全量枚举资产（LoadAllAssets<GameObject>()）
                GameObject targetObject = null;
                // Typed enumeration of top-level GameObject assets only. Objects nested inside a
                // prefab are not visited, so the matcher must accept a root asset.
                var allGos = sceneBundle.LoadAllAssets<GameObject>();
                Plugin.Log?.LogInfo($"[{logTag}] bundle 内 GameObject 资产数: {allGos.Length}");
                foreach (var go in allGos)
                {
                    if (go == null) continue;
                    // Unlike DumpBundleAssets, a matcher exception here is not swallowed; it
                    // reaches the outer catch, and the method returns null.
                    if (matcher(go)) { targetObject = go; break; }
                }
                if (targetObject == null)
                {
                    Plugin.Log?.LogWarning($"[{logTag}] bundle {bundleName} 中未找到匹配对象 (GameObject资产={allGos.Length})");
                    return null;
                }

                // The clone, not the bundle asset, is returned. DontDestroyOnLoad keeps it alive
                // across later scene loads, and the name suffix marks it as a template.
                var template = UnityEngine.Object.Instantiate(targetObject);
                template.name = targetObject.name + " [Template]";
                UnityEngine.Object.DontDestroyOnLoad(template);
                Plugin.Log?.LogInfo($"[{logTag}] 模板提取成功: {template.name}（源自 bundle {bundleName}，未加载场景）");
                return template;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[{logTag}] ExtractSceneObjectAsTemplate 异常: {ex}");
                return null;
            }
        }

        // ============================
        //  7. Prefab 链路加载（bundle + prefab + controller）
        // ============================

        private static Dictionary<string, GameObject> _prefabCache = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        /// <summary>加载 prefab 本体（controller 回填 + 缓存），不实例化</summary>
        public static GameObject LoadPrefabFixed(
                string bundleName,
                string prefabPath,
                string logTag = "ChainFixer")
        {
            // The cache key joins bundleName and prefabPath with "|", so the same path requested
            // under different bundle names is cached separately.
            string cacheKey = bundleName + "|" + prefabPath;
            // Unity's overloaded null check also treats a destroyed cached prefab as missing, so
            // that prefab is reloaded rather than returned.
            if (_prefabCache.TryGetValue(cacheKey, out var cached) && cached != null)
            {
                Plugin.Log?.LogInfo($"[{logTag}] prefab 缓存命中: {prefabPath}");
                return cached;
            }

            var bundle = LoadBundleWithDeps(bundleName, logTag);
            if (bundle == null) return null;
            var ctrls = WarmupBundle(bundle, logTag);

            var prefab = bundle.LoadAsset<GameObject>(prefabPath);
            if (prefab == null)
            {
                Plugin.Log?.LogWarning($"[{logTag}] prefab 加载失败: {prefabPath}");
                return null;
            }
            Plugin.Log?.LogInfo($"[{logTag}] prefab 加载成功: {prefab.name}");

            // Controllers are reassigned on the prefab asset itself, so every later Instantiate of
            // it inherits them without another fix-up.
            FixAnimatorControllers(prefab, ctrls, logTag);
            // Only successful loads are cached; a failure is attempted again on the next call.
            _prefabCache[cacheKey] = prefab;
            return prefab;
        }

        // ============================
        //  Spawn 后状态检查
        // ============================

        public static string ReportSpriteState(GameObject root)
        {
            // Writes one line per SpriteRenderer, including inactive ones. Each line has the
            // sprite name or "null", and the texture name with width x height. The texture field
            // reads "noTex" when the sprite has no texture and is empty when there is no sprite.
            var sb = new System.Text.StringBuilder();
            foreach (var sr in root.GetComponentsInChildren<SpriteRenderer>(true))
            {
                var sprName = sr.sprite != null ? sr.sprite.name : "null";
                var texName = "";
                if (sr.sprite != null)
                {
                    texName = sr.sprite.texture != null ? sr.sprite.texture.name : "noTex";
                    texName += sr.sprite.texture != null ? $"({sr.sprite.texture.width}x{sr.sprite.texture.height})" : "";
                }
                sb.AppendLine($"  SpriteRenderer '{sr.gameObject.name}': sprite={sprName} texture={texName}");
            }
            return sb.ToString();
        }

        // ============================
        //  8. tk2d 支线：资产链修复
        // ============================

        /// <summary>搜索全内存的 tk2dSpriteCollectionData（不再加载外部 bundle）</summary>
        public static tk2dSpriteCollectionData FindSpriteCollection(string collectionName, string logTag = "ChainFixer")
        {
            // FindObjectsOfTypeAll also returns loaded objects that are not in any scene, so
            // collections held only in memory are found. The name comparison is exact and
            // case-sensitive, and the first match wins.
            foreach (var col in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
            {
                if (col != null && col.name == collectionName)
                {
                    Plugin.Log?.LogInfo($"[{logTag}] 找到 sprite collection: '{collectionName}' sprites={col.Count}");
                    return col;
                }
            }
            Plugin.Log?.LogWarning($"[{logTag}] 未找到 sprite collection: '{collectionName}'");
            return null;
        }

        // ============================
        //  9. bundle 类型检测 + 提取（解决 Scene bundle 盲区）
        // ============================

        public enum BundleType { Unknown, Normal, StreamedScene }

        /// <summary>检测 bundle 类型：普通 bundle vs streamed scene bundle</summary>
        public static BundleType DetectBundleType(AssetBundle bundle, string logTag = "ChainFixer")
        {
            // A null bundle gives Unknown without logging.
            if (bundle == null) return BundleType.Unknown;
            try
            {
                // Loading all assets doubles as the probe: a normal bundle succeeds, while a
                // streamed-scene bundle throws InvalidOperationException, which is caught below.
                // The assets stay loaded as a side effect.
                var all = bundle.LoadAllAssets();
                int count = all.Length;
                Plugin.Log?.LogInfo($"[{logTag}] bundle '{bundle.name}' 是普通 bundle，LoadAllAssets={count} 个资产");
                return BundleType.Normal;
            }
            catch (InvalidOperationException)
            {
                // Unity: "An asset bundle that contains streamed scene(s) can not load assets,
                //         load the scene(s) then query the assets in the scene(s)."
                Plugin.Log?.LogInfo($"[{logTag}] bundle '{bundle.name}' 是 streamed scene bundle（LoadAllAssets 抛异常）");
                return BundleType.StreamedScene;
            }
            catch (Exception ex)
            {
                // Any other exception type is reported as Unknown, which ProbeBundleAssets treats
                // as nothing to list.
                Plugin.Log?.LogWarning($"[{logTag}] bundle '{bundle.name}' 类型检测异常: {ex.Message}");
                return BundleType.Unknown;
            }
        }

        /// <summary>从 streamed scene bundle 中提取匹配对象的模板 GameObject</summary>
        public static GameObject ExtractFromSceneBundle(string bundleName, Func<GameObject, bool> matcher, string logTag = "ChainFixer")
        {
            Plugin.Log?.LogInfo($"[{logTag}] 从 streamed scene bundle 提取对象: {bundleName}");

            // 推断场景名（bundle 名形如 "ap_thronekingdom_scenes_mgstag_ap_room_thronekingdom_04_xxx.bundle"）
            string sceneName = ExtractSceneNameFromBundle(bundleName);
            // From here each key whose text contains the derived scene name is tried in turn. For
            // every key that resolves to a scene location, the scene is loaded additively and
            // scanned with the matcher; the first match is cloned and the scene unloaded.
            Plugin.Log?.LogInfo($"[{logTag}] 推断场景名: '{sceneName}'");

            // 收集可能包含该场景的 locator keys
            var candidates = new List<string>();
            // Collects every string key that contains the scene name, ignoring case.
            foreach (var loc in Addressables.ResourceLocators)
            {
                foreach (var k in loc.Keys)
                {
                    if (!(k is string s)) continue;
                    if (s.IndexOf(sceneName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    candidates.Add(s);
                }
            }
            Plugin.Log?.LogInfo($"[{logTag}] locator 中匹配的 key ({candidates.Count}): {string.Join(" | ", candidates.Take(20))}");

            foreach (var key in candidates)
            {
                Plugin.Log?.LogInfo($"[{logTag}] 尝试 LoadResourceLocations: '{key}'");
                try
                {
                    // Only keys that actually resolve to a SceneInstance location go further, so
                    // other entries that merely share the name are skipped.
                    var locs = Addressables.LoadResourceLocationsAsync(key, typeof(UnityEngine.ResourceManagement.ResourceProviders.SceneInstance));
                    locs.WaitForCompletion();
                    if (locs.Result != null && locs.Result.Count > 0)
                    {
                        Plugin.Log?.LogInfo($"[{logTag}] LoadResourceLocations 命中 {locs.Result.Count} 个");
                        foreach (var loc in locs.Result)
                            Plugin.Log?.LogInfo($"[{logTag}]   location: InternalId='{loc.InternalId}' PrimaryKey='{loc.PrimaryKey}'");

                        // 加载场景（additive；不卸载旧场景，避免破坏当前游戏）
                        var handle = Addressables.LoadSceneAsync(key, LoadSceneMode.Additive, true, 100);
                        // 同步等待（LoadSceneAsync 在 bundle 已加载时可能立即完成）
                        try { handle.WaitForCompletion(); }
                        catch (Exception exW) { Plugin.Log?.LogWarning($"[{logTag}] WaitForCompletion 异常: {exW.Message}"); }

                        // If WaitForCompletion threw, this status check alone decides the outcome;
                        // anything other than Succeeded goes to the release branch.
                        if (handle.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                        {
                            // The loaded scene's root objects are the starting points of the scan.
                            var scene = handle.Result.Scene;
                            Plugin.Log?.LogInfo($"[{logTag}] 场景加载成功: '{scene.name}' rootObjects={scene.rootCount}");

                            // Walks every Transform under each root, counts it, and stops at the
                            // first object the matcher accepts. A throwing matcher counts as a
                            // miss.
                            var roots = scene.GetRootGameObjects();
                            int checkedCount = 0;
                            GameObject found = null;
                            foreach (var root in roots)
                            {
                                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                                {
                                    checkedCount++;
                                    // 只看已激活的
                                    if (!t.gameObject.activeSelf && !t.gameObject.activeInHierarchy)
                                        continue;
                                    bool hit = false;
                                    try { hit = matcher(t.gameObject); } catch { }
                                    if (hit) { found = t.gameObject; break; }
                                }
                                if (found != null) break;
                            }
                            Plugin.Log?.LogInfo($"[{logTag}] 场景内扫描: {checkedCount} 个活跃对象, 命中={found != null}");

                            if (found != null)
                            {
                                // The object is cloned before the scene is unloaded, because the
                                // scene's own objects are destroyed with it. DontDestroyOnLoad
                                // keeps the clone alive past later scene loads.
                                var template = UnityEngine.Object.Instantiate(found);
                                template.name = found.name + " [Extracted]";
                                UnityEngine.Object.DontDestroyOnLoad(template);
                                Plugin.Log?.LogInfo($"[{logTag}] ★ 模板提取成功: {template.name}");
                                try
                                {
                                    // Passing true also releases the load handle as part of the
                                    // unload.
                                    Addressables.UnloadSceneAsync(handle, true);
                                    Plugin.Log?.LogInfo($"[{logTag}] 场景已卸载");
                                }
                                catch (Exception exU)
                                {
                                    Plugin.Log.LogWarning($"[{logTag}] 场景卸载异常: {exU.Message}");
                                }
                                return template;
                            }

                            // 不命中：打印场景里所有非 Transform 非 MeshFilter 的对象，辅助判断
                            Plugin.Log?.LogInfo($"[{logTag}] 未命中，打印场景对象:");
                            // Lists every component except Transform and MeshFilter, to show what
                            // the scene holds when the matcher finds nothing.
                            foreach (var root in roots)
                            {
                                foreach (var t in root.GetComponentsInChildren<Component>(true))
                                {
                                    if (t is Transform || t is MeshFilter) continue;
                                    Plugin.Log?.LogInfo($"[{logTag}]   '{t.gameObject.name}' → {t.GetType().Name}");
                                }
                            }

                            // The scene is unloaded before the next candidate key is tried, so
                            // these attempts do not accumulate loaded scenes.
                            try { Addressables.UnloadSceneAsync(handle, true); } catch { }
                        }
                        else
                        {
                            Plugin.Log?.LogWarning($"[{logTag}] 场景加载失败: Status={handle.Status}");
                            // A failed load is released only while its handle is still valid.
                            try { if (handle.IsValid()) Addressables.Release<UnityEngine.ResourceManagement.ResourceProviders.SceneInstance>(handle); } catch { }
                        }
                    }
                    else
                    {
                        Plugin.Log?.LogInfo($"[{logTag}] LoadResourceLocations 无结果");
                    }
                }
                catch (Exception ex2)
                {
                    Plugin.Log.LogWarning($"[{logTag}] key '{key}' 加载异常: {ex2.Message}");
                }
            }

            // Reached when no candidate matched or when the candidate list was empty.
            Plugin.Log?.LogWarning($"[{logTag}] 所有 key 尝试完毕，未成功提取");
            return null;
        }

        /// <summary>
        /// Example: "dir/ap_room_04.bundle" loses the directory and has no hash suffix, then drops
        /// ".bundle" to give "ap_room_04". Everything up to the first underscore is removed, giving
        /// "room_04". The last underscore sits 3 characters from the end, not 33, so "room_04" is
        /// returned.
        /// </summary>
        private static string ExtractSceneNameFromBundle(string bundleName)
        {
            // "ap_thronekingdom_scenes_mgstag_ap_room_thronekingdom_04_9b0b232e0agd1ce08....bundle"
            string name = bundleName;
            int slash = name.LastIndexOf('/');
            if (slash >= 0) name = name.Substring(slash + 1);
            // Removes a hash suffix together with its extension when one is present.
            name = BundleSuffixRegex.Replace(name, "");
            if (name.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 7);
            // 去掉前缀（ap_、gg_ 等）
            int firstUnderscore = name.IndexOf('_');
            // The > 0 check leaves a name that starts with an underscore unchanged.
            if (firstUnderscore > 0) name = name.Substring(firstUnderscore + 1);
            // 去掉尾部随机 hash（如果有）
            int lastUnderscore = name.LastIndexOf('_');
            // A trailing segment of exactly 32 characters after the last underscore is dropped;
            // its characters are not checked to be hex.
            if (lastUnderscore > 0 && name.Length - lastUnderscore == 33) // _ + 32 hex
                name = name.Substring(0, lastUnderscore);
            return name;
        }

        // ============================
        //  10. 探查打印（消除盲区）
        // ============================

        /// <summary>全量枚举 bundle 内所有资产并打印（Sprite/Material/GameObject/Controller），返回匹配列表</summary>
        public static List<UnityEngine.Object> ProbeBundleAssets(AssetBundle bundle,
            Func<UnityEngine.Object, bool> matcher = null, string logTag = "ChainFixer")
        {
            var found = new List<UnityEngine.Object>();
            // A null bundle gives an empty list, not null.
            if (bundle == null) return found;

            // 先判断 bundle 类型
            var type = DetectBundleType(bundle, logTag);
            // Only normal bundles are enumerated. A streamed-scene bundle is only logged as
            // needing a scene load, and Unknown produces no output.
            if (type == BundleType.Normal)
            {
                var all = bundle.LoadAllAssets();
                Plugin.Log?.LogInfo($"[{logTag}] 普通 bundle '{bundle.name}' 全量资产: {all.Length}");
                foreach (var obj in all)
                {
                    if (obj == null) continue;
                    // Without a matcher nothing counts as a hit, so the call logs every asset and
                    // returns an empty list.
                    bool hit = matcher != null && matcher(obj);
                    if (hit) found.Add(obj);
                    // GameObjects are printed with their component type names, with "?" shown for
                    // a component reference that is null.
                    if (obj is GameObject go)
                        Plugin.Log?.LogInfo($"[{logTag}]   GO: '{go.name}' components=[{string.Join(",", Array.ConvertAll(go.GetComponents<Component>(), c => c?.GetType().Name ?? "?"))}] hit={hit}");
                    else
                        Plugin.Log?.LogInfo($"[{logTag}]   Asset: '{obj.name}' type={obj.GetType().Name} hit={hit}");
                }
            }
            else if (type == BundleType.StreamedScene)
            {
                Plugin.Log?.LogInfo($"[{logTag}] streamed scene bundle '{bundle.name}' → 需要通过加载场景访问内容");
            }

            return found;
        }

        /// <summary>通用 sprite 替换器：按名字从 collection 中取 sprite 设上去</summary>
        public static bool SetSpriteFromCollection(tk2dSprite sprite, tk2dSpriteCollectionData collection, string spriteName, string logTag = "ChainFixer")
        {
            // Returns false without logging when either reference is null. A negative id from
            // GetSpriteIdByName is treated as not found.
            if (sprite == null || collection == null) return false;
            int id = collection.GetSpriteIdByName(spriteName);
            if (id < 0)
            {
                Plugin.Log?.LogWarning($"[{logTag}] collection '{collection.name}' 中未找到 sprite: '{spriteName}'");
                return false;
            }
            // Switches the tk2d sprite to this collection and the definition index found above.
            sprite.SetSprite(collection, id);
            Plugin.Log?.LogInfo($"[{logTag}] sprite 设置成功: '{spriteName}' (collection='{collection.name}')");
            return true;
        }

        /// <summary>通用模板创建器：New a GameObject + 用 builder 委托挂载组件</summary>
        public static GameObject CreateTemplate(string name, Action<GameObject> builder, string logTag = "ChainFixer")
        {
            // The object is deactivated before builder runs, so the components it adds stay
            // inactive until the caller activates the template. A builder exception is logged, and
            // the partly built object is still returned and kept across scene loads.
            var go = new GameObject(name);
            go.SetActive(false);
            try { builder(go); }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[{logTag}] CreateTemplate builder 异常: {ex.Message}"); }
            UnityEngine.Object.DontDestroyOnLoad(go);
            Plugin.Log?.LogInfo($"[{logTag}] 模板创建完成: '{name}'");
            return go;
        }

        /// <summary>TK2D 加载器：从内存或已加载 bundle 中找 coinrock tk2dSpriteCollectionData</summary>
        private static tk2dSpriteCollectionData _cachedCoinRocksCollection;
        /// <summary>
        /// Set on the first call whatever the outcome. After a failed search, every later call
        /// returns null while the cache is empty.
        /// </summary>
        private static bool _coinRocksLoadAttempted;

        public static tk2dSpriteCollectionData LoadTk2dCollectionBundle(string logTag = "ChainFixer")
        {
            if (_cachedCoinRocksCollection != null) return _cachedCoinRocksCollection;
            if (_coinRocksLoadAttempted) return null;
            _coinRocksLoadAttempted = true;

            // 先尝试全内存搜索
            Plugin.Log?.LogInfo($"[{logTag}] 搜索全内存 tk2dSpriteCollectionData...");
            // First pass: every tk2dSpriteCollectionData in memory is scanned, and the first whose
            // sprite definitions include one named exactly "rosary_rock_type_020000" is cached.
            var allCols = Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>();
            foreach (var col in allCols)
            {
                if (col == null || col.spriteDefinitions == null) continue;
                for (int i = 0; i < col.spriteDefinitions.Length; i++)
                {
                    if (col.spriteDefinitions[i] != null && col.spriteDefinitions[i].name == "rosary_rock_type_020000")
                    {
                        _cachedCoinRocksCollection = col;
                        Plugin.Log?.LogInfo($"[{logTag}] ★ 找到 Coin Rocks collection: sprites={col.spriteDefinitions.Length} target_index={i}");
                        return _cachedCoinRocksCollection;
                    }
                }
            }

            // 再通过已加载的 bundle 枚举
            Plugin.Log?.LogInfo($"[{logTag}] 全内存未命中，遍历已加载 bundle...");
            // Second pass: each loaded bundle is asked for its collections. Bundles that throw,
            // streamed-scene bundles among them, are skipped silently.
            var loaded = AssetBundle.GetAllLoadedAssetBundles();
            foreach (var bd in loaded)
            {
                if (bd == null) continue;
                try
                {
                    var assets = bd.LoadAllAssets<tk2dSpriteCollectionData>();
                    foreach (var col in assets)
                    {
                        if (col == null || col.spriteDefinitions == null) continue;
                        for (int i = 0; i < col.spriteDefinitions.Length; i++)
                        {
                            if (col.spriteDefinitions[i] != null && col.spriteDefinitions[i].name == "rosary_rock_type_020000")
                            {
                                _cachedCoinRocksCollection = col;
                                Plugin.Log?.LogInfo($"[{logTag}] ★ 从 bundle '{bd.name}' 找到 Coin Rocks collection: sprites={col.spriteDefinitions.Length}");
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

        // ============================
        //  调试演示用（F5）
        // ============================

        /// <summary>演示：加载 Crest Evolve 提示 prefab，实例化到 UI Canvas 下并打印 sprite 状态</summary>
        public static void RunDemoSpawn()
        {
            // Finds a UI canvas, spawns the prompt prefab under it through the full chain, then
            // activates it and logs the sprite report. If no canvas is found, the instance is left
            // without a parent.
            try
            {
                // ---- Crest Evolve prefab ----
                var canvasTr = UIManagerFindCanvas();

                // Example of the chain: "prompts_assets_all.bundle" resolves through ToBundleKey
                // to its hashed catalog key, the bundle and its dependencies load, controllers are
                // collected, and the named prefab is instantiated under the canvas.
                var go = SpawnWithFullChain(
                    "prompts_assets_all.bundle",
                    "Assets/Prefabs/UI/Messages/UI Msg Crest Evolve.prefab",
                    canvasTr != null ? canvasTr.transform : null,
                    "F5Demo");
                if (go == null) { Plugin.Log?.LogWarning("[F5Demo] 修复流程失败"); return; }

                // Activated only after FixAnimatorControllers has already run inside
                // SpawnWithFullChain.
                go.SetActive(true);
                Plugin.Log?.LogInfo($"[F5Demo] 实例化成功: {go.name}");
                Plugin.Log?.LogInfo($"[F5Demo] {ReportSpriteState(go)}");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[F5Demo] 异常: {ex}");
            }
        }

        private static Transform UIManagerFindCanvas()
        {
            try
            {
                // Looks up UIManager by assembly-qualified name through reflection and reads its
                // UICanvas property from the first instance found. If that fails, it falls back to
                // the first Canvas from FindObjectsOfTypeAll whose overrideSorting is off.
                var uiType = Type.GetType("UIManager, Assembly-CSharp");
                if (uiType != null)
                {
                    var inst = UnityEngine.Object.FindObjectOfType(uiType);
                    if (inst != null)
                    {
                        var prop = uiType.GetProperty("UICanvas");
                        if (prop != null)
                        {
                            var c = prop.GetValue(inst) as Canvas;
                            if (c != null) return c.transform;
                        }
                    }
                }
            }
            catch { /* ignore */ }
            foreach (var cv in Resources.FindObjectsOfTypeAll<Canvas>())
                if (cv != null && !cv.overrideSorting) return cv.transform;
            return null;
        }

        // ============================
        //  原生 AnimationClip 采样演出（零状态机）
        // ============================

        /// <summary>用 clip0 采样驱动演出，按时间轴派发动画事件</summary>
        public static void StartNativeClipPlay(GameObject go, string logTag = "原生采样")
        {
            // Runs on Plugin.Instance as a coroutine host. The coroutine destroys go when it
            // finishes its normal path.
            if (go == null) return;
            Plugin.Instance.StartCoroutine(NativeClipCoroutine(go, logTag));
        }

        private static System.Collections.IEnumerator NativeClipCoroutine(GameObject go, string logTag)
        {
            // 禁用所有 FSM（防自演打架）+ 禁用 Animator（采样驱动子物体，控制器 layerCount 可能为 0）
            int fc = 0;
            foreach (var fsm in go.GetComponentsInChildren<PlayMakerFSM>(true)) { fsm.enabled = false; fc++; }
            int ac = 0;
            foreach (var a in go.GetComponentsInChildren<Animator>(true)) { a.enabled = false; ac++; }
            Plugin.Log?.LogInfo($"[{logTag}] 已禁用 FSM x{fc} Animator x{ac}");

            Animator anim = null;
            // Disabled Animators are still returned by GetComponentsInChildren, so the first one
            // holding a controller is found even after the loop above switched it off.
            foreach (var a in go.GetComponentsInChildren<Animator>(true)) { if (a.runtimeAnimatorController != null) { anim = a; break; } }
            if (anim == null) { Plugin.Log?.LogWarning($"[{logTag}] 无 Animator"); yield break; }
            var ctrl = anim.runtimeAnimatorController;
            AnimationClip clip = null;
            string clipInfo = "";
            try
            {
                var clips = ctrl.animationClips;
                Plugin.Log?.LogInfo($"[{logTag}] controller={ctrl.name} clips={(clips != null ? clips.Length.ToString() : "null")}");
                if (clips != null && clips.Length > 0)
                {
                    // Only the controller's first clip is played.
                    clip = clips[0];
                    clipInfo = clip != null ? $"{clip.name} len={clip.length}" : "null";
                }
            }
            catch (Exception ex) { Plugin.Log?.LogError($"[{logTag}] 取 clip 异常: {ex.Message}"); }
            Plugin.Log?.LogInfo($"[{logTag}] clip0 = {clipInfo}");

            // The fixed child "Tool_Socket_Evolve_lvl1" must exist. Without it the coroutine ends
            // early and go is not destroyed.
            var lvl1 = go.transform.Find("Tool_Socket_Evolve_lvl1");
            if (lvl1 == null) { Plugin.Log?.LogWarning($"[{logTag}] 找不到 lvl1"); yield break; }
            var icon = lvl1.Find("Pivot/Icon");
            // The icon renderer is read only for the final log line.
            var iconSr = icon != null ? icon.GetComponent<SpriteRenderer>() : null;

            if (clip == null)
            {
                Plugin.Log?.LogWarning($"[{logTag}] clip 为空，回退手动演出");
                // Runs the scripted sequence to completion inside this coroutine; that sequence
                // destroys go itself.
                yield return ManualPlayCoroutine(go, logTag);
                yield break;
            }

            // 事件按 time 升序排序（防乱序跳帧）
            var events = clip.events;
            if (events != null && events.Length > 0)
            {
                Array.Sort(events, (a, b) => a.time.CompareTo(b.time));
                Plugin.Log?.LogInfo($"[{logTag}] 事件表: {string.Join(", ", Array.ConvertAll(events, e => $"{e.functionName}@{e.time:F2}s"))}");
            }

            // 采样驱动：每帧采样 clip，手动派发跨帧事件到 anim.gameObject（和普通 AnimatorEvent 同派发方式）
            float t = 0f;
            // The 0.1 s minimum keeps a zero-length clip from ending the loop before a single
            // sample.
            float dur = Mathf.Max(0.1f, clip.length);
            int nextEv = 0;
            // Each frame samples the clip at t, then dispatches every event whose time is now at
            // or below t. Example: with events at 0.00 s and 0.50 s and frames of about 0.016 s,
            // the first fires on the first frame and the second on the first frame where t reaches
            // 0.50. Several events can fire in one frame.
            while (t < dur)
            {
                clip.SampleAnimation(anim.gameObject, t); // 驱动子物体 Transform/Image/Emission 到该时刻
                if (events != null)
                {
                    while (nextEv < events.Length && t >= events[nextEv].time)
                    {
                        var fn = events[nextEv].functionName;
                        Plugin.Log?.LogInfo($"[{logTag}] 事件@{t:F2}s: {fn}");
                        // SendMessage calls same-named methods on every component of that object.
                        // DontRequireReceiver keeps a missing handler from raising an error.
                        anim.gameObject.SendMessage(fn, SendMessageOptions.DontRequireReceiver);
                        // 同时补发到 root
                        if (go != null && go != anim.gameObject)
                            go.SendMessage(fn, SendMessageOptions.DontRequireReceiver);
                        nextEv++;
                    }
                }
                // t advances by Time.deltaTime, so playback follows game time, including time
                // scale.
                t += Time.deltaTime;
                yield return null;
            }
            // 收尾采到终帧
            clip.SampleAnimation(anim.gameObject, dur - 0.001f);
            // The last pose was sampled just before dur, so the final keyframe values stay
            // applied.
            var icName = iconSr != null && iconSr.sprite != null ? iconSr.sprite.name : "nullSprite";
            Plugin.Log?.LogInfo($"[{logTag}] 采样完成 dur={dur:F2} 终帧Icon={icName}");

            yield return new WaitForSeconds(1.0f); // 悬停
            // Destroys the whole root after the one-second pause.
            UnityEngine.Object.Destroy(go);
        }

        // ============================
        //  手动演出（探针/回退用：清 FSM 残留 + 手动驱动，验证 sprite 替换可见）
        // ============================

        /// <summary>手动演出：禁用 Animator 和 FSM → 驱动 Icon/Crest 淡入与 sprite 切换 → 粒子爆发 + 白闪 → 淡出 → 销毁</summary>
        public static void StartManualPlay(GameObject go, string logTag = "手动演出")
        {
            // Same entry pattern as StartNativeClipPlay: the coroutine is hosted by
            // Plugin.Instance and destroys go at the end.
            if (go == null) return;
            Plugin.Instance.StartCoroutine(ManualPlayCoroutine(go, logTag));
        }

        private static System.Collections.IEnumerator ManualPlayCoroutine(GameObject go, string logTag)
        {
            // 1. 禁用所有 Animator + PlayMakerFSM（消除 STAY 残留）
            int animCount = 0;
            foreach (var anim in go.GetComponentsInChildren<Animator>(true))
            {
                anim.enabled = false;
                animCount++;
            }
            Plugin.Log?.LogInfo($"[{logTag}] 已禁用 Animator x{animCount}");
            int psmCount = 0;
            foreach (var psm in go.GetComponentsInChildren<PlayMakerFSM>(true))
            {
                psm.enabled = false;
                psmCount++;
            }
            Plugin.Log?.LogInfo($"[{logTag}] 已禁用 PlayMakerFSM x{psmCount}");

            // 2. 找引用
            var lvl1 = go.transform.Find("Tool_Socket_Evolve_lvl1");
            // Without the lvl1 child the coroutine ends at once and go stays alive.
            if (lvl1 == null)
            {
                Plugin.Log?.LogWarning($"[{logTag}] 找不到 Tool_Socket_Evolve_lvl1");
                yield break;
            }

            // Each of these lookups may return null, and the renderers taken from them are
            // null-checked wherever they are used.
            var popup = lvl1.Find("Pivot/Icon");
            var glow = lvl1.Find("Pivot/Icon_Glow");
            var crestPivot = lvl1.Find("Pivot/Crest");
            var crestGlow = lvl1.Find("Pivot/Crest_Glow");
            var whiteFlash = lvl1.Find("white_flash");
            var burst = lvl1.Find("evolve_burst");
            var loop = lvl1.Find("evolve_loop");
            var bgTr = go.transform.Find("BG");

            // 3. 取 sprite（真实图集）
            SpriteRenderer popupSr = GetSr(popup);
            SpriteRenderer glowSr = GetSr(glow);
            SpriteRenderer crestSr = GetSr(crestPivot);
            SpriteRenderer crestGlowSr = GetSr(crestGlow);
            SpriteRenderer flashSr = GetSr(whiteFlash);
            SpriteRenderer bgSr = GetSr(bgTr);

            // Sprites are looked up by name among already loaded objects, and FindLoadedSprite
            // caches each result, misses included.
            var spriteSingle = FindLoadedSprite("UI_tool_slot_extra_sockets_single");   // 大盒子救场图
            var spriteTiny = FindLoadedSprite("UI_tool_slot_extra_sockets_0000_filled_tiny"); // 小盒子
            var spriteGlow = FindLoadedSprite("UI_tool_slot_extra_sockets_0000_filled_glow");
            var spriteIcon = FindLoadedSprite("hornet_prompts_tool_sockets_0001_explorer_socket");

            // A sprite already on the renderer takes precedence over the one found by name; the
            // found sprite is used only when the renderer has none. spriteSingle and spriteTiny
            // both consult crestSr, so if the crest renderer already holds a sprite, both resolve
            // to it.
            spriteSingle = ExtractSr(crestSr, spriteSingle);
            spriteTiny = ExtractSr(crestSr, spriteTiny);
            spriteGlow = ExtractSr(crestGlowSr, spriteGlow);
            spriteIcon = ExtractSr(popupSr, spriteIcon);

            Plugin.Log?.LogInfo($"[{logTag}] sprite: single={(spriteSingle?.name??"null")} tiny={(spriteTiny?.name??"null")} glow={(spriteGlow?.name??"null")} icon={(spriteIcon?.name??"null")} bg={(bgSr?.sprite?.name??"null")}");

            // 4. 关闭粒子发射（burst / loop）
            var particleSys = burst != null ? burst.GetComponent<ParticleSystem>() : null;
            var loopSys = loop != null ? loop.GetComponent<ParticleSystem>() : null;
            // Emission is switched off on both systems, and the loop system is also stopped and
            // cleared at once.
            if (particleSys != null) { var em = particleSys.emission; em.enabled = false; }
            if (loopSys != null) { var em = loopSys.emission; em.enabled = false; loopSys.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }

            // 5. 初始隐藏所有遮挡物
            if (bgSr != null) { bgSr.color = new Color(0f, 0f, 0f, 0f); bgTr.SetAsFirstSibling(); }
            // Everything starts fully transparent. The icon and crest renderers receive their
            // sprites now, so the fades reveal them.
            if (popupSr != null) { popupSr.sprite = spriteIcon; popupSr.color = new Color(1f, 1f, 1f, 0f); }
            if (glowSr != null) glowSr.color = new Color(1f, 1f, 1f, 0f);
            if (crestSr != null) { crestSr.sprite = spriteSingle; crestSr.color = new Color(1f, 1f, 1f, 0f); }
            if (crestGlowSr != null) { crestGlowSr.sprite = spriteGlow; crestGlowSr.color = new Color(1f, 1f, 1f, 0f); }
            if (flashSr != null) flashSr.color = new Color(1f, 1f, 1f, 0f);
            crestPivot.localScale = Vector3.one * 0.4f;

            // 6. 入场：背景压暗 + Icon 淡入
            float t = 0f;
            // This loop runs until t reaches 0.58 s. Background alpha is t / 0.28, clamped, then
            // scaled by 0.85, giving 0.425 at t = 0.14. Icon alpha ramps from t = 0.05 to full at
            // 0.27, and its glow follows at half strength.
            float inDur = 0.28f;
            while (t < inDur + 0.3f)
            {
                t += Time.deltaTime;
                float p = Mathf.Clamp01(t / inDur) * 0.85f;
                if (bgSr != null) bgSr.color = new Color(0f, 0f, 0f, p);
                float pIcon = Mathf.Clamp01((t - 0.05f) / 0.22f);
                if (popupSr != null) popupSr.color = new Color(1f, 1f, 1f, pIcon);
                if (glowSr != null) glowSr.color = new Color(1f, 1f, 1f, pIcon * 0.5f);
                yield return null;
            }

            // 7. Crest 放大淡入
            while (t < 1f)
            {
                t += Time.deltaTime;
                // t carries over from the previous loop, so this phase covers 0.58 s to 1.0 s. p
                // maps that span to 0..1, and pp = 1 − (1 − p)³ eases out. At t = 0.79, p = 0.5
                // and pp = 0.875, so the scale is 0.4 + 0.72 × 0.875 = 1.03.
                float p = Mathf.Clamp01((t - 0.58f) / 0.42f);
                float pp = 1f - Mathf.Pow(1f - p, 3f);
                crestPivot.localScale = Vector3.one * Mathf.Lerp(0.4f, 1.12f, pp);
                if (crestSr != null) crestSr.color = new Color(1f, 1f, 1f, pp);
                if (crestGlowSr != null)
                {
                    crestGlowSr.color = new Color(1f, 1f, 1f, pp);
                    crestGlowSr.transform.localScale = Vector3.one * Mathf.Lerp(2.2f, 2.8f, pp);
                }
                yield return null;
            }

            // 8. 切换小盒子贴图，短暂停顿后切换 glow 贴图
            if (crestSr != null && spriteTiny != null) crestSr.sprite = spriteTiny;
            // The crest shows the tiny sprite for 0.12 s, then switches to the glow sprite when
            // one was found.
            yield return new WaitForSeconds(0.12f);
            if (crestSr != null && spriteGlow != null) crestSr.sprite = spriteGlow;

            // 8.5 粒子爆发 + 白闪
            if (particleSys != null) particleSys.Play();
            if (flashSr != null)
            {
                float tFlash = 0f;
                while (tFlash < 0.22f)
                {
                    tFlash += Time.deltaTime;
                    // The flash envelope lasts 0.22 s: a linear rise over the first 0.07 s, then a
                    // linear fall over the next 0.15 s, scaled by 0.95. Example: at 0.145 s, f = 1
                    // − 0.075 / 0.15 = 0.5, giving alpha 0.475.
                    float f = tFlash < 0.07f ? tFlash / 0.07f : 1f - (tFlash - 0.07f) / 0.15f;
                    flashSr.color = new Color(1f, 1f, 1f, Mathf.Clamp01(f) * 0.95f);
                    yield return null;
                }
                // Forced to zero after the loop, since the last frame can leave a small residual
                // alpha.
                flashSr.color = new Color(1f, 1f, 1f, 0f);
            }

            // 8.7 关闭粒子层
            if (particleSys != null) particleSys.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // 9. 悬停
            yield return new WaitForSeconds(1.2f);

            // 10. 淡出
            float fadeOut = 0f;
            float fadeOutDur = 0.5f;
            // k falls linearly from 1 to 0 over 0.5 s. Each element fades from its full value: the
            // background from 0.85, the glow from 0.5 and the others from 1.
            while (fadeOut < fadeOutDur)
            {
                fadeOut += Time.deltaTime;
                float k = 1f - Mathf.Clamp01(fadeOut / fadeOutDur);
                if (bgSr != null && bgSr != null) bgSr.color = new Color(0f, 0f, 0f, 0.85f * k);
                if (popupSr != null) popupSr.color = new Color(1f, 1f, 1f, k);
                if (glowSr != null) glowSr.color = new Color(1f, 1f, 1f, k * 0.5f);
                if (crestSr != null) crestSr.color = new Color(1f, 1f, 1f, k);
                if (crestGlowSr != null) crestGlowSr.color = new Color(1f, 1f, 1f, k);
                yield return null;
            }

            // 11. 销毁
            UnityEngine.Object.Destroy(go);
            Plugin.Log?.LogInfo($"[{logTag}] 演出完成，已销毁");
        }

        /// <summary>
        /// Returns the SpriteRenderer on a transform, or null when the transform itself is missing.
        /// </summary>
        private static SpriteRenderer GetSr(Transform t) => t != null ? t.GetComponent<SpriteRenderer>() : null;
        private static Sprite ExtractSr(SpriteRenderer sr, Sprite fallback)
        {
            // Returns the renderer's current sprite when it has one, and otherwise the fallback,
            // which may itself be null.
            if (sr != null && sr.sprite != null) return sr.sprite;
            return fallback;
        }

        // ============================
        //  图集直接灌 sprite（不走 bundle Instantiate）
        // ============================

        /// <summary>在内存中搜索已加载的原版 Sprite（按名字）</summary>
        public static Sprite FindLoadedSprite(string name)
        {
            // A lookup scans every loaded Sprite, including ones not placed in a scene, and caches
            // the first exact-name match. The cache dictionary is created on first use.
            Sprite cached;
            // A cached null also counts as a hit. A name that was not found once therefore returns
            // null on every later call without rescanning.
            if (_spriteCache != null && _spriteCache.TryGetValue(name, out cached)) return cached;
            if (_spriteCache == null)
                _spriteCache = new Dictionary<string, Sprite>();
            foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (s != null && s.name == name) { _spriteCache[name] = s; return s; }
            }
            // The miss is stored explicitly, which is what makes the hit check above short-circuit
            // later lookups of this name.
            _spriteCache[name] = null;
            return null;
        }

        // sprite 缓存（避免每次演出重扫 FindObjectsOfTypeAll<Sprite> 穷举堆内存）
        private static Dictionary<string, Sprite> _spriteCache;
    }
}
