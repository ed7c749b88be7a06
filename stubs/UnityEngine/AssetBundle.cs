// Stand-in for the engine's asset bundles: the game stand-in registers the bundle files it ships (by file
// name, under StreamingAssets), LoadFromFile loads one, and a loaded bundle hands out its assets by path.
// Also TextMeshPro's text classes, which the code reads as plain text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly Dictionary<string, Func<AssetBundle>> s_files = new Dictionary<string, Func<AssetBundle>>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        private readonly Dictionary<string, Object> m_assets;

        /// <summary>Stand-in only: a bundle holding these assets under their asset paths.</summary>
        public AssetBundle(string name, IDictionary<string, Object> assets, bool streamedScenes = false)
        {
            this.name = name;
            m_assets = new Dictionary<string, Object>(assets, StringComparer.OrdinalIgnoreCase);
            isStreamedSceneAssetBundle = streamedScenes;
            foreach (var go in m_assets.Values.OfType<GameObject>()) go.MakeAsset();
        }

        /// <summary>Stand-in only: the bundle file of this name can be loaded; the bundle is built on its first load.</summary>
        public static void RegisterFile(string fileName, Func<AssetBundle> build) { lock (s_files) s_files[fileName] = build; }

        public bool isStreamedSceneAssetBundle { get; }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() { lock (s_loaded) return s_loaded.Where(b => b != null).ToArray(); }

        public static AssetBundle LoadFromFile(string path)
        {
            Func<AssetBundle> build;
            lock (s_files) s_files.TryGetValue(Path.GetFileName(path), out build);
            if (build == null) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
            lock (s_loaded)
            {
                if (s_loaded.Any(b => b != null && string.Equals(b.name, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)))
                {
                    Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
            }
            var bundle = build();
            bundle.name = Path.GetFileName(path);
            lock (s_loaded) s_loaded.Add(bundle);
            return bundle;
        }

        private Object Find(string assetName)
        {
            if (m_assets.TryGetValue(assetName, out var o)) return o;
            return m_assets.FirstOrDefault(kv => string.Equals(Path.GetFileNameWithoutExtension(kv.Key), assetName, StringComparison.OrdinalIgnoreCase)).Value;
        }

        private void CheckNotScenes()
        {
            if (isStreamedSceneAssetBundle) throw new InvalidOperationException("This method cannot be used on a streamed scene AssetBundle.");
        }

        public T LoadAsset<T>(string name) where T : Object { CheckNotScenes(); return Find(name) as T; }
        public Object LoadAsset(string name) { CheckNotScenes(); return Find(name); }
        public Object[] LoadAllAssets() { CheckNotScenes(); return m_assets.Values.ToArray(); }
        public T[] LoadAllAssets<T>() where T : Object { CheckNotScenes(); return m_assets.Values.OfType<T>().ToArray(); }
        public bool Contains(string name) => Find(name) != null;

        public void Unload(bool unloadAllLoadedObjects)
        {
            lock (s_loaded) s_loaded.Remove(this);
            Unregister();
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
    }
    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
}
