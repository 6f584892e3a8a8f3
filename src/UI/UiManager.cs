/*
 * Opens UI panels by logical name. OpenAsync resolves the name through UiThemeCatalog, loads the
 * prefab through UiPrefabLoader, instantiates it under the root, records it in _opened, and waits
 * for UiAtlasLoader before passing it to the callback. Init must run first, because it sets the
 * root, the loader, the atlas loader and the static Instance. _loading makes a second open of the
 * same name wait for the first, which then finds the finished panel in _opened instead of creating
 * another. Close either hides a panel or destroys it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace HotUpdate.UI
{
    /// <summary>
    /// UI 根：按 logical name 异步加载 Prefab，挂到 _root，缓存已打开的面板。
    /// prefabName 为逻辑名（如 "LobbyPanel"），内部映射到 "Assets/Bundles/UI/Prefab/LobbyPanel.prefab"。
    /// </summary>
    public sealed class UiManager : MonoBehaviour
    {
        public static UiManager Instance { get; private set; }
        public UiAtlasLoader Atlases { get; private set; }
        public string Theme { get; private set; } = UiThemeCatalog.Candy;

        /// <summary>
        /// The ordinal comparer makes names case-sensitive, so "lobbypanel" and "LobbyPanel" are
        /// separate entries.
        /// </summary>
        private readonly Dictionary<string, GameObject> _opened = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private readonly HashSet<string> _loading = new HashSet<string>(StringComparer.Ordinal);
        private Transform _root;
        private UiPrefabLoader _loader;

        public void Init(Transform root, UiPrefabLoader loader, string theme = UiThemeCatalog.Candy)
        {
            Instance = this;
            _root = root;
            _loader = loader ?? new UiPrefabLoader();
            Atlases = GetComponent<UiAtlasLoader>();
            if (Atlases == null) Atlases = gameObject.AddComponent<UiAtlasLoader>();
            // Atlases are loaded from the same preferred package that the prefab loader uses.
            Atlases.Init(_loader.PreferredPackage, true);
            Theme = UiThemeCatalog.Normalize(theme);
        }

        /// <summary>异步打开面板：加载 -> Instantiate -> SetSiblingIndex -> 等待图集 -> 返回。
        /// </summary>
        /// <param name="prefabName">逻辑名字（如 "LobbyPanel"），由 UiPrefabLoader 解析为资源地址。</param>
        /// <param name="onOpened">回调里给出面板根 GameObject。</param>
        /// <param name="siblingIndex">索引；-1 维持 prefab 原有层级。</param>
        public IEnumerator OpenAsync(string prefabName, Action<GameObject> onOpened, int siblingIndex = -1)
        {
            if (string.IsNullOrEmpty(prefabName)) { onOpened?.Invoke(null); yield break; }

            while (_loading.Contains(prefabName)) yield return null;
            // Unity's overloaded null check treats a destroyed panel as missing, so that case
            // falls through to a fresh load.
            if (_opened.TryGetValue(prefabName, out GameObject cached) && cached != null)
            {
                // A hidden panel is shown again as it is. On this path siblingIndex is not applied
                // and atlases are not awaited.
                cached.SetActive(true);
                onOpened?.Invoke(cached);
                yield break;
            }

            _loading.Add(prefabName);
            GameObject prefab = null;
            // The finally block clears the loading mark if a load throws, so later opens of this
            // name do not wait on it forever.
            try
            {
                string assetName = UiThemeCatalog.Resolve(prefabName, Theme);
                yield return _loader.LoadAsync(assetName, loaded => prefab = loaded);
                // The logical name is only retried when the themed name differs from it and failed
                // to load.
                if (prefab == null && assetName != prefabName)
                {
                    Debug.LogWarning($"[UI] Missing {assetName}; falling back to {prefabName}. Include both themes in the resource package.");
                    yield return _loader.LoadAsync(prefabName, loaded => prefab = loaded);
                }
            }
            finally { _loading.Remove(prefabName); }
            if (prefab == null)
            {
                Debug.LogError($"[UiManager] prefab not found: {prefabName}");
                onOpened?.Invoke(null);
                yield break;
            }

            // The clone is renamed to the logical name, which removes Unity's "(Clone)" suffix.
            var go = UnityEngine.Object.Instantiate(prefab, _root);
            go.name = prefabName;
            if (siblingIndex >= 0) go.transform.SetSiblingIndex(siblingIndex);
            // The panel is recorded before the atlas wait, so Get returns it and another OpenAsync
            // reuses it before this callback runs.
            _opened[prefabName] = go;

            // Wait for pending atlas loads before handing the panel out.
            yield return Atlases.WaitForPending();

            onOpened?.Invoke(go);
        }

        /// <summary>关闭面板：SetActive(false) 仅隐藏；destroy=true 才彻底 Destroy，
        /// 之后下次 OpenAsync 会重新 Load & Instantiate。</summary>
        public void Close(string prefabName, bool destroy = false)
        {
            // Names that were never opened, or whose panel was already destroyed, are ignored.
            if (!_opened.TryGetValue(prefabName, out GameObject go) || go == null) return;
            if (destroy)
            {
                UnityEngine.Object.Destroy(go);
                // Removing the entry makes the next OpenAsync instantiate again, although the
                // loader may still return its cached prefab.
                _opened.Remove(prefabName);
            }
            else go.SetActive(false);
        }

        /// <summary>取已打开的面板根 GameObject。</summary>
        public GameObject Get(string prefabName)
        {
            // Returns null for names never opened. The result may be a hidden panel or a destroyed
            // object.
            _opened.TryGetValue(prefabName, out GameObject go);
            return go;
        }

        void OnDestroy()
        {
            StopAllCoroutines();
            // Releases the loader's asset handles. Instance is only cleared if it still points at
            // this manager.
            _loader?.Dispose();
            if (Instance == this) Instance = null;
        }
    }
}
