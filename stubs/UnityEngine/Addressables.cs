// Stand-in for the engine's addressable-asset system: one catalog (a resource locator) whose keys name bundle
// files of the asset-bundle registry (AssetBundle.cs), each with the keys of the bundles it needs. Loading a
// bundle key loads those bundles first, then the bundle itself; every operation has finished when it is handed
// out. The catalog lists no scenes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Catalog s_catalog = new Catalog();

        public static IEnumerable<IResourceLocator> ResourceLocators => new IResourceLocator[] { s_catalog };

        /// <summary>Stand-in only: the catalog lists the bundle file under this key; the bundles of dependencyKeys load before it.</summary>
        public static void RegisterBundle(string key, string fileName, params string[] dependencyKeys)
        {
            lock (s_catalog) s_catalog.Locations[key] = new BundleLocation { PrimaryKey = key, FileName = fileName, Dependencies = dependencyKeys };
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var location = Find(key);
            if (location == null) return Failed<TObject>($"No location in the catalog for key '{key}'.");
            var bundle = Open(location);
            if (bundle == null) return Failed<TObject>($"Bundle '{location.InternalId}' could not be loaded.");
            return new BundleResource { Bundle = bundle } is TObject resource
                ? new AsyncOperationHandle<TObject>(resource, null)
                : Failed<TObject>($"Key '{key}' is a bundle, not a {typeof(TObject).Name}.");
        }

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            var location = Find(key);
            IList<IResourceLocation> found = location != null && (type == null || type.IsAssignableFrom(location.ResourceType))
                ? new List<IResourceLocation> { location } : new List<IResourceLocation>();
            return new AsyncOperationHandle<IList<IResourceLocation>>(found, null);
        }

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode)
            => Failed<SceneInstance>($"No scene in the catalog for key '{key}'.");

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, bool autoReleaseHandle)
        {
            // The same handle comes back, still showing the load's result, and autoReleaseHandle
            // is ignored. Unity's Addressables hands out a new operation handle for the unload.
            if (handle.Status == AsyncOperationStatus.Succeeded) SceneManager.UnloadSceneAsync(handle.Result.Scene);
            return handle;
        }

        /// <summary>Handles count nothing here: what they loaded stays loaded.</summary>
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { }

        private static BundleLocation Find(object key)
        {
            lock (s_catalog) return key is string k && s_catalog.Locations.TryGetValue(k, out var l) ? l : null;
        }

        /// <summary>The bundle after its dependencies; a bundle already loaded is taken as it is.</summary>
        private static AssetBundle Open(BundleLocation location)
        {
            foreach (var dep in location.Dependencies)
                if (Find(dep) is not BundleLocation d || Open(d) == null) return null;
            return AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(b => string.Equals(b.name, location.FileName, StringComparison.OrdinalIgnoreCase))
                ?? AssetBundle.LoadFromFile(location.InternalId);
        }

        private static AsyncOperationHandle<TObject> Failed<TObject>(string message) => new AsyncOperationHandle<TObject>(default, new Exception(message));

        private sealed class Catalog : IResourceLocator
        {
            internal readonly Dictionary<string, BundleLocation> Locations = new Dictionary<string, BundleLocation>();
            public IEnumerable<object> Keys { get { lock (this) return Locations.Keys.ToArray(); } }
        }

        private sealed class BundleLocation : IResourceLocation
        {
            internal string FileName;
            internal string[] Dependencies;
            /// <summary>
            /// The platform folder is fixed to StandaloneWindows64 whatever platform runs.
            /// Addressables takes the path from the catalog built for the running platform.
            /// </summary>
            public string InternalId => Path.Combine(Application.streamingAssetsPath, "aa", "StandaloneWindows64", FileName);
            public string PrimaryKey { get; set; }
            public Type ResourceType => typeof(IAssetBundleResource);
            public object Data => null;
        }

        private sealed class BundleResource : IAssetBundleResource
        {
            internal AssetBundle Bundle;
            public AssetBundle GetAssetBundle() => Bundle;
        }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>An operation of the catalog, finished when handed out; a default handle is not valid.</summary>
    public struct AsyncOperationHandle<TObject>
    {
        internal AsyncOperationHandle(TObject result, Exception error)
        {
            Result = result;
            OperationException = error;
            Status = error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        }

        public TObject Result { get; }
        public AsyncOperationStatus Status { get; }
        public Exception OperationException { get; }
        /// <summary>
        /// A failed handle counts as valid here and stays valid, since Release does nothing. In
        /// Addressables a handle stops being valid once it is released.
        /// </summary>
        public bool IsValid() => Status != AsyncOperationStatus.None;
        public TObject WaitForCompletion() => Result;
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
        object Data { get; }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public interface IAssetBundleResource
    {
        AssetBundle GetAssetBundle();
    }

    public struct SceneInstance
    {
        public Scene Scene { get; }
    }
}
