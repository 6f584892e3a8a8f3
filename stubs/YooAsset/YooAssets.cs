// Stand-in for the YooAsset asset package system: packages by name over a folder of plain JSON asset files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace YooAsset
{
    /// <summary>State of a package initialization or a load.</summary>
    public enum EOperationStatus { None, Processing, Succeed, Failed }

    /// <summary>The asset system's entry: packages by name.</summary>
    public static class YooAssets
    {
        private static readonly Dictionary<string, ResourcePackage> _packages = new Dictionary<string, ResourcePackage>(StringComparer.Ordinal);

        public static bool IsInitialized { get; private set; }

        public static void Initialize() => IsInitialized = true;

        /// <summary>Stand-in only: forgets every package and turns the system off.</summary>
        public static void Destroy()
        {
            IsInitialized = false;
            _packages.Clear();
        }

        /// <summary>Makes the named package (or returns the one already made).</summary>
        public static ResourcePackage CreatePackage(string packageName)
        {
            if (!_packages.TryGetValue(packageName, out var package))
                _packages.Add(packageName, package = new ResourcePackage(packageName));
            return package;
        }

        public static bool TryGetPackage(string packageName, out ResourcePackage package)
        {
            package = null;
            return IsInitialized && packageName != null && _packages.TryGetValue(packageName, out package);
        }
    }

    /// <summary>
    /// A package of assets. Locations are full asset paths ("Assets/Bundles/UI/Prefab/UI_MainHUD.prefab")
    /// or addresses (the file name without extension, unique in the package).
    /// </summary>
    public sealed class ResourcePackage
    {
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _addresses = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, UnityEngine.Object> _loaded = new Dictionary<string, UnityEngine.Object>(StringComparer.Ordinal);
        private readonly string _name;

        internal ResourcePackage(string packageName) { _name = packageName; }

        public EOperationStatus InitializeStatus { get; private set; } = EOperationStatus.None;

        /// <summary>
        /// Stand-in only: opens the package over an <c>Assets</c> folder (null: env var STANDIN_ASSETS, else the
        /// nearest ancestor of the current or program folder that holds Assets/Bundles). Fails when it is missing.
        /// </summary>
        public EOperationStatus InitializeFromFolder(string assetsFolder = null)
        {
            _files.Clear();
            _addresses.Clear();
            _loaded.Clear();
            var folder = assetsFolder ?? DefaultAssetsFolder();
            if (folder == null || !Directory.Exists(folder))
                return InitializeStatus = EOperationStatus.Failed;
            folder = Path.GetFullPath(folder);
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                if (file.EndsWith(".meta", StringComparison.Ordinal)) continue;
                var location = "Assets/" + Path.GetRelativePath(folder, file).Replace('\\', '/');
                _files[location] = file;
                var address = Path.GetFileNameWithoutExtension(file);
                if (!_addresses.TryAdd(address, location))
                    Debug.LogWarning("[YooAsset] Address " + address + " is not unique: " + location);
            }
            return InitializeStatus = EOperationStatus.Succeed;
        }

        private static string DefaultAssetsFolder()
        {
            var setting = Environment.GetEnvironmentVariable("STANDIN_ASSETS");
            if (!string.IsNullOrEmpty(setting)) return setting;
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    if (Directory.Exists(Path.Combine(dir.FullName, "Assets", "Bundles")))
                        return Path.Combine(dir.FullName, "Assets");
            return null;
        }

        /// <summary>The full asset path of a location, or null when the package has no such asset.</summary>
        private string Resolve(string location)
        {
            if (string.IsNullOrEmpty(location) || InitializeStatus != EOperationStatus.Succeed) return null;
            if (_files.ContainsKey(location)) return location;
            return _addresses.TryGetValue(location, out var path) ? path : null;
        }

        public bool IsLocationValid(string location) => Resolve(location) != null;

        /// <summary>Loads an asset; the handle finishes on a later frame and fails when the asset is missing or not a T.</summary>
        public AssetHandle LoadAssetAsync<T>(string location) where T : UnityEngine.Object
        {
            UnityEngine.Object asset = null;
            string error = null;
            try
            {
                asset = LoadNow(location);
                if (!(asset is T)) error = location + " is a " + asset.GetType().Name + ", not a " + typeof(T).Name;
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            return new AssetHandle(error == null ? asset : null, error);
        }

        /// <summary>Engine scenes are not written in the stand-in, so a scene load always fails.</summary>
        public SceneHandle LoadSceneAsync(string location, LoadSceneMode sceneMode, LocalPhysicsMode physicsMode, bool suspendLoad)
        {
            return new SceneHandle("scene not found: " + location);
        }

        /// <summary>Loads (or takes from the cache) the asset at a location; throws with the reason on failure.</summary>
        internal UnityEngine.Object LoadNow(string location)
        {
            var path = Resolve(location) ?? throw new FileNotFoundException("Location not found in package " + _name + ": " + location);
            if (_loaded.TryGetValue(path, out var cached) && cached != null) return cached;
            try
            {
                return _loaded[path] = AssetReader.Read(this, path, _files[path]);
            }
            catch (Exception e)
            {
                throw new InvalidDataException("Bad asset " + path + ": " + (e is System.Reflection.TargetInvocationException ? e.InnerException : e).Message, e);
            }
        }
    }

    /// <summary>A yieldable asset load; done from the frame after it was made.</summary>
    public sealed class AssetHandle : IEnumerator
    {
        private readonly UnityEngine.Object _asset;
        private readonly string _error;
        private readonly int _doneFrame = Time.frameCount + 1;
        private bool _released;

        internal AssetHandle(UnityEngine.Object asset, string error)
        {
            _asset = asset;
            _error = error;
        }

        public bool IsDone => Time.frameCount >= _doneFrame;

        public EOperationStatus Status => !IsDone ? EOperationStatus.Processing : _error == null ? EOperationStatus.Succeed : EOperationStatus.Failed;

        public string Error => IsDone ? _error : null;

        public T GetAssetObject<T>() where T : UnityEngine.Object => !_released && Status == EOperationStatus.Succeed ? _asset as T : null;

        /// <summary>Drops the handle; a coroutine waiting on it goes on.</summary>
        public void Release() => _released = true;

        object IEnumerator.Current => null;

        bool IEnumerator.MoveNext() => !_released && !IsDone;

        void IEnumerator.Reset() { }
    }

    /// <summary>A scene load; in the stand-in it is done at once and failed.</summary>
    public sealed class SceneHandle
    {
        private bool _released;

        internal SceneHandle(string error) { Error = error; }

        public bool IsValid => !_released;

        public bool IsDone => true;

        public EOperationStatus Status => EOperationStatus.Failed;

        public string Error { get; }

        public Scene SceneObject => default;

        public void Release() => _released = true;
    }
}
