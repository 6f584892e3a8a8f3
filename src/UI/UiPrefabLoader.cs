/*
 * Loads UI prefabs through YooAsset and caches them by requested name. LoadAsync tries the
 * preferred package first, then the two packages named here when YooAssets is initialized. In each
 * package it tries the plain name and then the folder path, and keeps the first GameObject found.
 * Handles of successful loads are kept until Dispose releases them, while failed handles are
 * released at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using YooAsset;

namespace HotUpdate.UI
{
    public sealed class UiPrefabLoader : IDisposable
    {
        public const string PrefabFolder = "Assets/Bundles/UI/Prefab";

        private readonly Dictionary<string, GameObject> _cache = new Dictionary<string, GameObject>();
        private readonly List<AssetHandle> _handles = new List<AssetHandle>();
        private readonly ResourcePackage _preferredPackage;
        private readonly string _folder;
        private bool _disposed;

        public ResourcePackage PreferredPackage => _preferredPackage;

        public UiPrefabLoader(ResourcePackage preferredPackage = null, string folder = PrefabFolder)
        {
            _preferredPackage = preferredPackage;
            _folder = folder;
        }

        public IEnumerator LoadAsync(string prefabName, Action<GameObject> onLoaded)
        {
            // After Dispose, or for an empty name, the callback gets null without loading.
            if (_disposed || string.IsNullOrEmpty(prefabName)) { onLoaded?.Invoke(null); yield break; }
            if (_cache.TryGetValue(prefabName, out GameObject cached) && cached != null)
            { onLoaded?.Invoke(cached); yield break; }

            var packages = new List<ResourcePackage>();
            if (_preferredPackage != null) packages.Add(_preferredPackage);
            // Packages already in the list are skipped, so a preferred package that is also a
            // named one is not tried twice.
            if (YooAssets.IsInitialized)
                foreach (string name in new[] { "DefaultPackage", "Art" })
                    if (YooAssets.TryGetPackage(name, out ResourcePackage package) && !packages.Contains(package))
                        packages.Add(package);

            foreach (var package in packages)
            {
                if (package.InitializeStatus != EOperationStatus.Succeed) continue;
                // With the default folder, "LobbyPanel" is tried as is and then as
                // "Assets/Bundles/UI/Prefab/LobbyPanel.prefab".
                foreach (string location in new[] { prefabName, $"{_folder}/{prefabName}.prefab" })
                {
                    if (!package.IsLocationValid(location)) continue;
                    AssetHandle handle = package.LoadAssetAsync<GameObject>(location);
                    _handles.Add(handle);
                    yield return handle;
                    // If Dispose ran during the load, it has already released this handle, so the
                    // coroutine ends without calling back.
                    if (_disposed) yield break;
                    if (handle.Status == EOperationStatus.Succeed)
                    {
                        var prefab = handle.GetAssetObject<GameObject>();
                        if (prefab != null)
                        {
                            // The handle stays in _handles, so the cached prefab stays loaded
                            // until Dispose.
                            _cache[prefabName] = prefab;
                            onLoaded?.Invoke(prefab);
                            yield break;
                        }
                    }
                    _handles.Remove(handle);
                    handle.Release();
                }
            }
            // No package or location produced the prefab.
            onLoaded?.Invoke(null);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Releasing every kept handle lets YooAsset unload the prefabs, and clearing the cache
            // drops the references to them.
            foreach (var handle in _handles) handle.Release();
            _handles.Clear();
            _cache.Clear();
        }
    }
}
