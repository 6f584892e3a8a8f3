using UnityEngine;
using UnityEngine.UI;

namespace HotUpdate.Gameplay
{
	/// <summary>
	/// Every menu sound name the UI plays. The order here doubles as the order
	/// of the clip list on the UiSfx prefab, so append rather than insert.
	/// </summary>
	public enum UiSound
	{
		Click = 0,
		Confirm = 1,
		Back = 2,
		Open = 3,
		Close = 4,
		Tab = 5,
		Claim = 6,
		Deny = 7,
		Toggle = 8,
		Notify = 9,
		Navigate = 10,
		Reward = 11,
		Victory = 12,
	}

	/// <summary>
	/// Plays menu sounds through a single OneShot on the prefab's audio source.
	/// </summary>
	public sealed class UiSfx : MonoBehaviour
	{
		public const string PrefabName = "UiSfx";
		public const string PrefabFolder = "Assets/Bundles/Sound/Prefab";

		/// <summary>
		/// Seconds within which repeating the same sound is ignored.
		/// </summary>
		private const float RepeatGuard = .06f;

		[SerializeField] private AudioSource _source;
		[SerializeField] private AudioClip[] _clips;

		private static UiSfx _instance;
		private UiSound _last;
		private float _lastAt = -1;

		public AudioSource Source => _source;

		public AudioClip Clip(UiSound sound)
		{
			// Returns null for a missing clip list or an index past its end; Play then stays
			// silent.
			return _clips == null || (int)sound >= _clips.Length ? null : _clips[(int)sound];
		}

		private void OnEnable()
		{
			// The most recently enabled instance is the one Play uses.
			_instance = this;
		}

		private void OnDisable()
		{
			// Disabling an older instance leaves a newer one in place.
			if (ReferenceEquals(_instance, this)) _instance = null;
		}

		public static void Play(UiSound sound)
		{
			var self = _instance;
			if (self == null || self._source == null || !PrototypeClientPrefs.Sfx) return;

			var clip = self.Clip(sound);
			if (clip == null) return;

			// Same sound twice inside the guard window is treated as one action;
			// a different sound plays at once.
			var now = Time.unscaledTime;
			if (sound == self._last && now - self._lastAt < RepeatGuard) return;
			self._last = sound;
			self._lastAt = now;

			// PlayOneShot lets different sounds overlap instead of cutting each other off.
			self._source.PlayOneShot(clip);
		}

		/// <summary>
		/// Picks the sound for a button from its name.
		/// </summary>
		public static UiSound ForButton(string name)
		{
			// Exact names are checked first and order matters. "Back" maps to Close, and a name
			// like "ToggleTab" maps to Tab. A null name throws at Contains.
			if (name == "Back" || name == "Home" || name == "Close") return UiSound.Close;
			if (name == "CancelPreview" || name == "RemovePet" || name == "Abandon") return UiSound.Back;
			if (name.Contains("Tab") || name == "MailPrev" || name == "MailNext") return UiSound.Tab;
			if (name.StartsWith("Toggle") || name == "CycleQuality") return UiSound.Toggle;
			return UiSound.Click;
		}
	}
}
