/*
 * Keeps music, sound-effect, quality and vibration settings in PlayerPrefs under one key prefix,
 * saving on every set. The music, sound and quality setters then call Apply, which sets the
 * listener volume, raises AudioPreferencesChanged and then picks a Unity quality level.
 */
using System;
using UnityEngine;

namespace HotUpdate.Gameplay
{
    // 本地显示与音量设置；振动接口保留但当前无 Unity 跨平台能力
    public static class PrototypeClientPrefs
    {
        const string Prefix = "AIGame.Settings.";
        public static event Action AudioPreferencesChanged;
        public static bool Music
        {
            get { return PlayerPrefs.GetInt(Prefix + "music", 1) == 1; }
            set { PlayerPrefs.SetInt(Prefix + "music", value ? 1 : 0); PlayerPrefs.Save(); Apply(); }
        }
        public static bool Sfx
        {
            get { return PlayerPrefs.GetInt(Prefix + "sfx", 1) == 1; }
            set { PlayerPrefs.SetInt(Prefix + "sfx", value ? 1 : 0); PlayerPrefs.Save(); Apply(); }
        }
        public static int Quality
        {
            // Stored values outside 0..2 are clamped on read as well as on write, and a missing
            // key reads as 1, the middle setting.
            get { return Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "quality", 1), 0, 2); }
            set { PlayerPrefs.SetInt(Prefix + "quality", Mathf.Clamp(value, 0, 2)); PlayerPrefs.Save(); Apply(); }
        }
        public static bool Vibrate
        {
            get { return PlayerPrefs.GetInt(Prefix + "vibrate", 1) == 1; }
            set { PlayerPrefs.SetInt(Prefix + "vibrate", value ? 1 : 0); PlayerPrefs.Save(); }
        }
        public static string QualityLabel
        {
            get { return Quality == 0 ? "流畅" : Quality == 2 ? "精细" : "标准"; }
        }
        public static bool VibrateSupported { get { return false; } }
        public static void Apply()
        {
            // Audio is all-or-nothing: the listener plays at full volume if either toggle is on
            // and is muted only when both are off.
            AudioListener.volume = Music || Sfx ? 1f : 0f;
            if (AudioPreferencesChanged != null) AudioPreferencesChanged();
            string[] names = QualitySettings.names;
            if (names == null || names.Length == 0) return;
            // Maps setting 0 to the first Unity level, 2 to the last and 1 to the middle index:
            // with six levels, setting 1 picks level 3.
            QualitySettings.SetQualityLevel(Mathf.Clamp(Quality == 0 ? 0 : Quality == 2 ? names.Length - 1 : names.Length / 2, 0, names.Length - 1), true);
        }
        public static void Pulse()
        {
            if (!Vibrate) return;
            if (VibrateSupported) { }
        }
    }
}
