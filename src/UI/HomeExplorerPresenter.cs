/*
 * Shows a wandering character in a UI RawImage by rendering a separate stage through its own
 * orthographic camera into a render texture. On enable it boots once: it checks the image's cutout
 * material, finds a sibling button and speech bubble under the parent, loads the character prefab,
 * and builds a stage with actor, light and camera, all on layer 31, the only layer the stage
 * camera and light see. Update moves the actor along a looping path, and LateUpdate keeps the
 * button over the actor's head and the bubble above the button. Speak, hooked to the button, shows
 * a random line for 3.5 seconds. Disabling pauses all of this, and destroying releases the
 * texture, stage and loader.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HotUpdate.UI
{
    public sealed class HomeExplorerPresenter : MonoBehaviour
    {
        /// <summary>
        /// 1 &lt;&lt; Layer is the culling mask, so the stage camera and light affect only objects
        /// on layer 31.
        /// </summary>
        const int Layer = 31;
        static readonly string[] Lines =
        {
            "喷泉今天的水声很好听。",
            "芽芽他们在营地里等你。",
            "想再去弹珠台转转吗？",
            "这条石路是我每天散步的地方。",
            "花开得正好，要不要一起看看？",
            "下一关的路上好像有新朋友。",
            "训练之后，大家都会更有精神。",
            "我在这儿看着营地，你去冒险吧。"
        };
        UiPrefabLoader _loader;
        GameObject _stage;
        Camera _camera;
        RenderTexture _texture;
        RawImage _image;
        /// <summary>
        /// True while Boot runs, so OnEnable doesn't start a second boot.
        /// </summary>
        bool _booting;
        Transform _actor;
        RectTransform _button, _bubble;
        TextMeshProUGUI _line;
        /// <summary>
        /// Measured in unscaled time, so the bubble still times out when the time scale is 0.
        /// </summary>
        float _hideAt;
        /// <summary>
        /// Keeps Speak from being added to the button twice across repeated boots.
        /// </summary>
        bool _hooked;
        int _last = -1;
        /// <summary>
        /// Last wander position, used to derive facing from the step taken.
        /// </summary>
        Vector3 _wander;

        public bool Ready => _actor != null;
        public bool Talking => _bubble != null && _bubble.gameObject.activeSelf;
        public string Line => _line != null ? _line.text : "";

        void OnEnable()
        {
            if (_stage != null) _stage.SetActive(true);
            _image = GetComponent<RawImage>();
            // The image is turned on only once the stage camera exists, that is, after a completed
            // boot.
            if (_image != null) _image.enabled = _camera != null;
            if (_camera != null) _camera.enabled = true;
            else if (!_booting) StartCoroutine(Boot());
        }

        void OnDisable()
        {
            // Deactivation stops the boot coroutine without running its finally, so the boot is
            // stopped and its flag cleared here alike; the next enable boots again.
            StopAllCoroutines();
            _booting = false;
            if (_camera != null) _camera.enabled = false;
            if (_stage != null) _stage.SetActive(false);
            if (_image != null) _image.enabled = false;
            if (_bubble != null) _bubble.gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            // Removed with the same method group that BootCore added.
            if (_button != null) _button.GetComponent<Button>().onClick.RemoveListener(Speak);
            // The texture is detached from the image and camera before it is released and
            // destroyed.
            if (_image != null) _image.texture = null;
            if (_camera != null) _camera.targetTexture = null;
            if (_texture != null) { _texture.Release(); Destroy(_texture); }
            if (_stage != null) Destroy(_stage);
            _loader?.Dispose();
        }

        IEnumerator Boot()
        {
            _booting = true;
            // The finally clears the flag when BootCore ends or exits early. The stopped case is
            // handled in OnDisable.
            try { yield return BootCore(); }
            finally { _booting = false; }
        }

        IEnumerator BootCore()
        {
            // Without the cutout shader the camp background stays visible.
            if (_image == null || _image.material == null || _image.material.shader == null || _image.material.shader.name != "AIGame/HomeExplorerCutout" || !_image.material.shader.isSupported)
            {
                Debug.LogWarning("[HomeExplorer] Preview material unavailable; keeping the camp background visible.");
                yield break;
            }
            Transform panel = transform.parent;
            // Both the button and the bubble are looked up by path under the parent panel.
            _button = panel.Find("Btn_Explorer") as RectTransform;
            _bubble = panel.Find("Panel_ExplorerTalk") as RectTransform;
            _line = panel.Find("Panel_ExplorerTalk/Txt_ExplorerTalk").GetComponent<TextMeshProUGUI>();
            _bubble.gameObject.SetActive(false);

            yield return null;
            GameObject prefab = null;
            // A loader left by an earlier boot that was stopped or failed is released first.
            _loader?.Dispose();
            _loader = new UiPrefabLoader(null, "Assets/Bundles/Characters/Human/CampGuideStudio");
            yield return _loader.LoadAsync("CampGuideStudio_Rigged", g => prefab = g);
            // Stops if nothing loaded, if a stage already exists, or if the presenter was disabled
            // during the load. The loader is then kept until the next boot or OnDestroy disposes
            // it.
            if (prefab == null || _stage != null || !isActiveAndEnabled) yield break;

            _stage = new GameObject("HomeExplorerStage");
            // The actor, light and camera are children of the stage, so their positions below are
            // relative to (40,0,0).
            _stage.transform.position = new Vector3(40f, 0f, 0f);
            _actor = Instantiate(prefab, _stage.transform).transform;
            _actor.localPosition = Vector3.zero;
            // Turned 180° to face the camera, which sits on the stage's -Z side.
            _actor.localRotation = Quaternion.Euler(0f, 180f, 0f);
            SetLayer(_actor);

            var lightGo = new GameObject("Light");
            lightGo.transform.SetParent(_stage.transform, false);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.15f;
            light.cullingMask = 1 << Layer;
            light.transform.rotation = Quaternion.Euler(38, -28, 0);
            SetLayer(lightGo.transform);

            var go = new GameObject("Camera");
            go.transform.SetParent(_stage.transform, false);
            _camera = go.AddComponent<Camera>();
            _camera.clearFlags = CameraClearFlags.SolidColor;
            // Empty areas of the render texture get the material's _Key colour.
            _camera.backgroundColor = _image.material.GetColor("_Key");
            _camera.cullingMask = 1 << Layer;
            _camera.orthographic = true;
            _camera.orthographicSize = 1.45f;
            _camera.nearClipPlane = 0.05f;
            _camera.farClipPlane = 30f;
            _camera.allowHDR = false;
            // A depth of -50 makes it render before cameras with a higher depth.
            _camera.depth = -50f;
            _camera.transform.localPosition = new Vector3(0.15f, 1.7f, -3.6f);
            // Aims at stage-local (0,0.7,0).
            _camera.transform.LookAt(_stage.transform.TransformPoint(0f, 0.7f, 0f));
            // 512×512 with a 16-bit depth buffer.
            _texture = new RenderTexture(512, 512, 16, RenderTextureFormat.ARGB32);
            _texture.Create();
            _camera.targetTexture = _texture;
            _image.texture = _texture;
            _image.enabled = true;
            _bubble.gameObject.SetActive(false);
            if (!_hooked && _button != null)
            {
                _button.GetComponent<Button>().onClick.AddListener(Speak);
                _hooked = true;
            }
        }

        void Update()
        {
            if (_actor == null) return;
            float t = Time.time * 0.45f;
            // With t = 0.45·time, x swings ±1.05 and z swings ±0.28 at half the rate, tracing a
            // loop around the stage centre. For example, at t = π/2 the actor is at about (1.05,
            // 0, 0.198).
            Vector3 target = new Vector3(Mathf.Sin(t) * 1.05f, 0f, Mathf.Sin(t * 0.5f) * 0.28f);
            Vector3 delta = target - _wander; _wander = target; _actor.localPosition = target;
            // Facing follows the step since the last frame, with the same extra 180° as the spawn
            // pose. Tiny steps keep the previous rotation.
            if (delta.sqrMagnitude > 0.000001f) _actor.localRotation = Quaternion.LookRotation(new Vector3(delta.x, 0, delta.z)) * Quaternion.Euler(0f, 180f, 0f);
        }

        void LateUpdate()
        {
            if (_actor == null || _camera == null || _button == null) return;
            RectTransform rt = (RectTransform)transform;
            // Projects a point 0.75 above the actor's pivot into the stage camera's viewport.
            var vp = _camera.WorldToViewportPoint(_actor.position + Vector3.up * 0.75f);
            // While the point is behind the camera (z<0), the button stays where it was.
            if (vp.z < 0f) return;
            // Maps the viewport to an offset from the rect's local origin. For example, vp.x 0.75
            // on a 400-wide rect gives (0.75-0.5)·400 = 100.
            Vector3 worldPoint = rt.TransformPoint(new Vector3((vp.x - 0.5f) * rt.rect.width, (vp.y - 0.5f) * rt.rect.height, 0f));
            _button.position = worldPoint;
            if (_bubble.gameObject.activeSelf)
            {
                // 150 is scaled by the button's world scale, so the gap stays 150 units relative
                // to the button when the canvas scale changes.
                _bubble.position = _button.position + new Vector3(0f, 150f * _button.lossyScale.y, 0f);
                if (Time.unscaledTime >= _hideAt) _bubble.gameObject.SetActive(false);
            }
        }

        public void Speak()
        {
            if (_line == null || _bubble == null) return;
            int next = Random.Range(0, Lines.Length);
            // Instead of re-rolling, a repeat steps to the next line, so the same line never shows
            // twice in a row. With 8 lines, a repeated 7 becomes 0.
            if (Lines.Length > 1 && next == _last) next = (next + 1) % Lines.Length;
            _last = next;
            _line.text = Lines[next];
            _bubble.gameObject.SetActive(true);
            // LateUpdate hides the bubble once this time passes.
            _hideAt = Time.unscaledTime + 3.5f;
        }

        static void SetLayer(Transform root)
        {
            root.gameObject.layer = Layer;
            // Recurses, so every descendant gets the stage layer.
            foreach (Transform child in root) SetLayer(child);
        }
    }
}
