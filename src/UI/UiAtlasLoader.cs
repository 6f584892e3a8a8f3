/*
 * Loads SpriteAtlas assets from YooAsset packages, both on direct request and when Unity asks for
 * a late-bound atlas. Each atlas is cached by asset path, and each extracted sprite by path plus
 * name. A load tries the preferred package, then Art, then DefaultPackage, and concurrent requests
 * for one path wait on a shared entry. SetSpriteAsync applies a sprite to an Image only if no
 * newer request for that Image has started. OnDestroy sets a flag that the coroutines check after
 * each wait, then releases handles and cached sprites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using YooAsset;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;

namespace HotUpdate.UI
{
    /// <summary>Loads UI sprite atlases through YooAsset and caches the atlases and their sprites.</summary>
    public sealed class UiAtlasLoader : MonoBehaviour
    {
        ResourcePackage _preferredPackage;
        bool _allowEditorFallback = true;
        bool _disposed;

        public void Init(ResourcePackage preferredPackage = null, bool allowEditorFallback = true)
        {
            // The preferred package is tried first only for loads that begin after this call.
            _preferredPackage = preferredPackage;
            _allowEditorFallback = allowEditorFallback;
        }

        void Awake()
        {
            // Unity raises atlasRequested for atlases that are not loaded with their sprites; the
            // handler is removed in OnDestroy.
            SpriteAtlasManager.atlasRequested += RequestAtlas;
        }

        sealed class Entry
        {
            public SpriteAtlas Atlas;
            public AssetHandle Handle;
            /// <summary>
            /// True while a load for this path is in progress; callers waiting on the same path
            /// poll it.
            /// </summary>
            public bool Loading = true;
        }

        readonly Dictionary<string, Entry> _atlases = new Dictionary<string, Entry>(StringComparer.Ordinal);
        readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the newest request token per Image; tokens are compared by reference to drop
        /// results of superseded requests.
        /// </summary>
        readonly Dictionary<Image, object> _imageRequests = new Dictionary<Image, object>();

        void RequestAtlas(string atlasName, Action<SpriteAtlas> callback)
        {
            // Only names with the UI_ prefix, an Atlas suffix and no path separators are handled,
            // so the built path stays directly under AtlasRoot; other requests are ignored.
            if (string.IsNullOrEmpty(atlasName) || !atlasName.StartsWith(UiAtlasPaths.AtlasNamePrefix, StringComparison.Ordinal)
                || !atlasName.EndsWith("Atlas", StringComparison.Ordinal)
                || atlasName.IndexOfAny(new[] { '/', '\\' }) >= 0) return;
            StartCoroutine(LoadAtPathAsync(UiAtlasPaths.AtlasRoot + "/" + atlasName + ".spriteatlas", callback));
        }

        public IEnumerator LoadAtlasAsync(string relativeFolder, Action<SpriteAtlas> onLoaded)
        {
            return LoadAtPathAsync(UiAtlasPaths.GetAtlasPath(relativeFolder), onLoaded);
        }

        IEnumerator LoadAtPathAsync(string path, Action<SpriteAtlas> onLoaded)
        {
            if (_disposed)
            {
                onLoaded?.Invoke(null);
                yield break;
            }
            // A path that is already loading or loaded is shared: the caller waits for the first
            // loader, then receives its atlas.
            if (_atlases.TryGetValue(path, out var cached))
            {
                while (cached.Loading && !_disposed) yield return null;
                if (!_disposed) onLoaded?.Invoke(cached.Atlas);
                yield break;
            }
            var entry = new Entry { Loading = true };
            // The entry is registered before any wait so that concurrent callers find it.
            _atlases.Add(path, entry);
            var packages = new List<ResourcePackage>();
            if (_preferredPackage != null) packages.Add(_preferredPackage);
            if (YooAssets.IsInitialized)
                foreach (var packageName in new[] { "Art", "DefaultPackage" })
                    if (YooAssets.TryGetPackage(packageName, out var package) && !packages.Contains(package))
                        packages.Add(package);
            try
            {
                foreach (var package in packages)
                {
                    // A package is skipped if it is not initialized or does not know the path; a
                    // failed or empty load releases its handle and the next package is tried.
                    if (package.InitializeStatus != EOperationStatus.Succeed || !package.IsLocationValid(path))
                        continue;
                    entry.Handle = package.LoadAssetAsync<SpriteAtlas>(path);
                    yield return entry.Handle;
                    if (_disposed) yield break;
                    if (entry.Handle.Status == EOperationStatus.Succeed)
                    {
                        entry.Atlas = entry.Handle.GetAssetObject<SpriteAtlas>();
                        if (entry.Atlas != null) break;
                    }
                    entry.Handle.Release();
                    entry.Handle = null;
                }
            }
            finally
            {
                // The finally block also runs when the coroutine is stopped early. A failed entry
                // is removed unless disposed, so a later request retries instead of reusing the
                // failure.
                entry.Loading = false;
                if (entry.Atlas == null && !_disposed)
                {
                    entry.Handle?.Release();
                    entry.Handle = null;
                    _atlases.Remove(path);
                }
            }
            if (_disposed) yield break;
            if (entry.Atlas == null)
                Debug.LogWarning("[UIAtlas] Atlas unavailable: " + path);
            // onLoaded receives null when no package supplied the atlas.
            onLoaded?.Invoke(entry.Atlas);
        }

        public IEnumerator WaitForPending()
        {
            while (!_disposed)
            {
                var pending = false;
                // Loading counts as pending while any entry is loading; the wait also ends on
                // dispose.
                foreach (var entry in _atlases.Values) pending |= entry.Loading;
                if (!pending) yield break;
                yield return null;
            }
        }

        public IEnumerator LoadSpriteAsync(string relativeFolder, string spriteName, Action<Sprite> onLoaded)
        {
            if (string.IsNullOrEmpty(spriteName) || _disposed)
            {
                onLoaded?.Invoke(null);
                yield break;
            }
            // The cache key joins atlas path and sprite name, for example
            // "Assets/Bundles/UI/Atlas/UI_CommonAtlas.spriteatlas|icon".
            var key = UiAtlasPaths.GetAtlasPath(relativeFolder) + "|" + spriteName;
            if (_sprites.TryGetValue(key, out var sprite) && sprite != null) { onLoaded?.Invoke(sprite); yield break; }
            SpriteAtlas atlas = null;
            yield return LoadAtlasAsync(relativeFolder, loaded => atlas = loaded);
            if (_disposed) yield break;
            // The cache is checked again because another request may have filled it during the
            // atlas wait.
            if (atlas != null && (!_sprites.TryGetValue(key, out sprite) || sprite == null))
            {
                sprite = atlas.GetSprite(spriteName);
                if (sprite != null) _sprites[key] = sprite;
            }
            if (sprite == null)
                Debug.LogWarning("[UIAtlas] Sprite unavailable: " + relativeFolder + "/" + spriteName);
            onLoaded?.Invoke(sprite);
        }

        public IEnumerator SetSpriteAsync(Image image, string relativeFolder, string spriteName,
            Action<Sprite> onLoaded = null)
        {
            if (image == null || _disposed) yield break;
            // A fresh object serves as a unique token; a later call on the same Image replaces it,
            // so this call then returns without assigning.
            var request = new object();
            _imageRequests[image] = request;
            Sprite sprite = null;
            yield return LoadSpriteAsync(relativeFolder, spriteName, loaded => sprite = loaded);
            if (_disposed || !_imageRequests.TryGetValue(image, out var current) || current != request) yield break;
            _imageRequests.Remove(image);
            // Unity's null check catches an Image that was destroyed during the wait.
            if (image == null) yield break;
            image.sprite = sprite;
            onLoaded?.Invoke(sprite);
        }

        void OnDestroy()
        {
            _disposed = true;
            SpriteAtlasManager.atlasRequested -= RequestAtlas;
            // Coroutines are stopped before the dictionaries are cleared; their finally blocks see
            // _disposed and leave the entries alone.
            StopAllCoroutines();
            foreach (var sprite in _sprites.Values)
                if (sprite != null) Destroy(sprite);
            _sprites.Clear();
            foreach (var entry in _atlases.Values) entry.Handle?.Release();
            _atlases.Clear();
            _imageRequests.Clear();
        }
    }
}
