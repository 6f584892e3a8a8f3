/*
 * Additively loads the HomeCamp scene from the Art package and renders its camera into this
 * object's RawImage, so the live scene shows behind the UI. If the package, scene or camera is
 * unavailable, the image stays hidden and the existing background remains. OnEnable starts Load, a
 * coroutine waits on the handle, and then Loaded and Setup locate the scene root and camera.
 * Resize, called from OnEnable, Setup and every Update, fits the field of view and render texture
 * to the screen. _loading stops a second load from starting, and _destroyed lets a load that
 * finishes late release the scene instead of using it.
 */
using System.Collections;
using YooAsset;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HotUpdate.UI
{
    /// <summary>Renders the home camp scene's camera into the background image behind the 9:16 UI.</summary>
    public sealed class HomeCampPresenter : MonoBehaviour
    {
        const string ScenePath = "Assets/Bundles/Scenes/Town/HomeCamp/HomeCamp.unity";
        /// <summary>
        /// Width-to-height ratio of the portrait layout the framing is tuned for; screens narrower
        /// than this widen the field of view in Resize.
        /// </summary>
        const float ReferenceAspect = 9f / 16f;
        RawImage _image;
        Camera _camera;
        GameObject _sceneRoot;
        RenderTexture _texture;
        SceneHandle _handle;
        /// <summary>
        /// _loading is true from Load until Setup or a failure path clears it; _destroyed is set
        /// only in OnDestroy.
        /// </summary>
        bool _loading, _destroyed;
        GameObject _explorerStage, _explorerButton;

        public bool Ready => _camera != null && _texture != null;
        public bool Loading => _loading;

        void Awake()
        {
            // The image starts hidden and is shown only by Resize, once the camera renders into a
            // texture.
            _image = GetComponent<RawImage>();
            if (_image != null) _image.enabled = false;
        }

        void OnEnable()
        {
            // When the scene is already set up, it is shown again and refitted to the current
            // screen; otherwise a load starts unless one is already running.
            if (_sceneRoot != null)
            {
                _sceneRoot.SetActive(true);
                Resize();
            }
            else if (!_loading)
            {
                Load();
            }
        }

        void OnDisable()
        {
            if (_sceneRoot != null) _sceneRoot.SetActive(false);
            if (_image != null) _image.enabled = false;
        }

        void Load()
        {
            _loading = true;
            if (YooAssets.IsInitialized && YooAssets.TryGetPackage("Art", out var package)
                && package.InitializeStatus == EOperationStatus.Succeed && package.IsLocationValid("HomeCamp"))
            {
                _handle = package.LoadSceneAsync("HomeCamp", LoadSceneMode.Additive,
                    LocalPhysicsMode.None, true);
                (UiManager.Instance != null ? (MonoBehaviour)UiManager.Instance : this).StartCoroutine(WaitForScene(_handle));
                return;
            }
            _loading = false;
            Debug.LogWarning("[HomeCamp] Scene unavailable in Art; retaining the illustrated background.");
        }

        IEnumerator WaitForScene(SceneHandle handle)
        {
            while (YooAssets.IsInitialized && handle.IsValid && !handle.IsDone) yield return null;
            if (YooAssets.IsInitialized && handle.IsValid) Loaded(handle);
        }

        static void ReleaseScene(SceneHandle handle)
        {
            if (!YooAssets.IsInitialized || !handle.IsValid) return;
            // A successfully loaded scene is unloaded through SceneManager; a handle that failed,
            // or whose scene is no longer loaded, is released directly.
            if (handle.Status == EOperationStatus.Succeed)
            {
                var scene = handle.SceneObject;
                if (scene.IsValid() && scene.isLoaded)
                {
                    SceneManager.UnloadSceneAsync(scene);
                    return;
                }
            }
            handle.Release();
        }

        void Loaded(SceneHandle handle)
        {
            // The presenter was destroyed while loading, so the scene is released instead of being
            // attached.
            if (_destroyed)
            {
                ReleaseScene(handle);
                return;
            }
            if (handle.Status != EOperationStatus.Succeed)
            {
                Debug.LogWarning("[HomeCamp] Scene load failed: " + handle.Error);
                handle.Release();
                _handle = null;
                _loading = false;
                return;
            }
            Setup(handle.SceneObject);
        }

        void Setup(Scene scene)
        {
            // Only the root object named HomeCamp is used, and the camera search includes inactive
            // children.
            _loading = false;
            if (scene.IsValid() && scene.isLoaded)
                foreach (var root in scene.GetRootGameObjects())
                    if (root.name == "HomeCamp")
                    {
                        _sceneRoot = root;
                        break;
                    }
            if (_sceneRoot != null) _camera = _sceneRoot.GetComponentInChildren<Camera>(true);
            if (_camera == null || _image == null)
            {
                Debug.LogWarning("[HomeCamp] Scene camera missing; retaining the illustrated background.");
                // The loaded scene is hidden so it does not render on its own while the
                // illustrated background stays.
                if (_sceneRoot != null) _sceneRoot.SetActive(false);
                return;
            }
            // The camera stays off until Resize gives it a target texture, so it never draws
            // straight to the screen.
            _camera.enabled = false;
            // The sibling ExplorerStage and Btn_Explorer objects are hidden once the live scene
            // replaces them; transform.parent must exist here.
            _explorerStage = transform.parent.Find("ExplorerStage")?.gameObject;
            _explorerButton = transform.parent.Find("Btn_Explorer")?.gameObject;
            if (_explorerStage != null) _explorerStage.SetActive(false);
            if (_explorerButton != null) _explorerButton.SetActive(false);
            // The presenter may have been disabled during the load, so the scene follows its
            // current active state.
            _sceneRoot.SetActive(isActiveAndEnabled);
            if (isActiveAndEnabled) Resize();
        }

        void Update()
        {
            if (_camera != null) Resize();
        }

        void Resize()
        {
            if (_camera == null || _image == null || Screen.width <= 0 || Screen.height <= 0) return;
            var aspect = (float)Screen.width / Screen.height;
            // The vertical FOV is 50 degrees at 9:16 or wider. On narrower screens, the tangent of
            // the half-angle is scaled by ReferenceAspect / aspect. For example, 1080x2340 has an
            // aspect of about 0.4615, giving a factor of about 1.219, a half-angle of
            // atan(0.4663*1.219) ≈ 29.6 degrees and a FOV of about 59.2 degrees.
            _camera.fieldOfView = 2f * Mathf.Atan(Mathf.Tan(25f * Mathf.Deg2Rad)
                * Mathf.Max(1f, ReferenceAspect / aspect)) * Mathf.Rad2Deg;
            // Texture width is capped at 720 pixels and height follows the screen aspect, so
            // 1080x1920 gives 720x1280; the texture is recreated only when that size changes.
            var width = Mathf.Min(Screen.width, 720);
            var height = Mathf.Max(1, Mathf.RoundToInt(width / aspect));
            if (_texture == null || _texture.width != width || _texture.height != height)
            {
                // The camera is detached before the old texture is released, so it never targets a
                // destroyed texture.
                _camera.targetTexture = null;
                if (_texture != null)
                {
                    _texture.Release();
                    Destroy(_texture);
                }
                _texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                {
                    name = "HomeCampPreview",
                };
                _texture.Create();
                _camera.targetTexture = _texture;
                _image.texture = _texture;
            }
            _camera.enabled = true;
            _image.enabled = true;
        }

        void OnDestroy()
        {
            // Marks destruction so that a still-running WaitForScene releases the scene in Loaded.
            _destroyed = true;
            if (_image != null) _image.texture = null;
            if (_camera != null) _camera.targetTexture = null;
            if (_texture != null)
            {
                _texture.Release();
                Destroy(_texture);
            }
            // Only a finished handle is released here; one still loading is released later by
            // Loaded.
            if (_handle != null && !_loading && YooAssets.IsInitialized &&
                _handle.IsValid && _handle.IsDone)
            {
                ReleaseScene(_handle);
                _handle = null;
            }
        }
    }
}
