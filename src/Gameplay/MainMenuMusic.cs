/*
 * Plays or pauses one AudioSource based on four conditions: the component is active, the menu is
 * showing, the app is not paused, and the music preference is on. These are checked again whenever
 * any of them changes. Nothing happens until Start has run. The first time, the clip starts with
 * Play. After that it is only paused and unpaused, so the track resumes where it stopped.
 */
using UnityEngine;

namespace HotUpdate.Gameplay
{
    /// <summary>Long-lived menu music source that follows menu state, app pause and audio preferences.</summary>
    public sealed class MainMenuMusic : MonoBehaviour
    {
        public const string PrefabName = "MainMenuMusic";
        public const string PrefabFolder = "Assets/Bundles/Sound/Prefab";
        [SerializeField] private AudioSource _source;
        /// <summary>
        /// _began marks that Play was called once. _paused records whether this script paused the
        /// source.
        /// </summary>
        private bool _appPaused, _started, _began, _paused, _inMenu = true;

        public AudioSource Source => _source;

        private void OnEnable()
        {
            PrototypeClientPrefs.AudioPreferencesChanged += ApplyPlayback;
            ApplyPlayback();
        }

        private void Start()
        {
            _started = true;
            ApplyPlayback();
        }

        public void SetInMenu(bool inMenu)
        {
            _inMenu = inMenu;
            ApplyPlayback();
        }

        private void ApplyPlayback()
        {
            // Calls made before Start, such as the one from OnEnable, are ignored. Start then
            // applies the current state.
            if (!_started || _source == null) return;
            bool shouldPlay = isActiveAndEnabled && _inMenu && !_appPaused && PrototypeClientPrefs.Music;
            if (shouldPlay)
            {
                if (!_began) { _source.Play(); _began = true; }
                else if (_paused) _source.UnPause();
                _paused = false;
                return;
            }
            // There is nothing to pause if playback never started or is already paused.
            if (!_began || _paused) return;
            _source.Pause();
            _paused = true;
        }

        private void OnApplicationPause(bool paused)
        {
            _appPaused = paused;
            ApplyPlayback();
        }

        private void OnDisable()
        {
            PrototypeClientPrefs.AudioPreferencesChanged -= ApplyPlayback;
            // Pauses directly because the preference subscription is gone. Re-enabling calls
            // ApplyPlayback, which unpauses if the conditions hold.
            if (_source != null && _began && !_paused) { _source.Pause(); _paused = true; }
        }
    }
}
