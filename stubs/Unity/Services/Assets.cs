// Stand-in for the Unity engine: Sprite, TextAsset, QualitySettings, U2D.SpriteAtlas and U2D.SpriteAtlasManager.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A named image (a blank placeholder here).</summary>
    public class Sprite : Object
    {
        [NonSerialized] internal string _lateAtlas;

        /// <summary>Stand-in only: a sprite packed in an atlas that is not bound yet (asset value {"$sprite": "Atlas/Sprite"}).</summary>
        public static Sprite LateBound(string atlasName, string spriteName) => new Sprite { name = spriteName, _lateAtlas = atlasName };
    }

    /// <summary>A text file asset.</summary>
    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text ?? ""; }

        public string text { get; }
    }

    /// <summary>The quality levels (the engine's six default ones) and the current level.</summary>
    public static class QualitySettings
    {
        private const int DefaultLevel = 3;
        private static readonly string[] _names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        private static int _level = DefaultLevel;

        static QualitySettings()
        {
            EngineLoop.Resetting += () => _level = DefaultLevel;
        }

        public static string[] names => (string[])_names.Clone();

        public static int GetQualityLevel() => _level;

        /// <summary>Sets the level; an index out of range is ignored.</summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            if (index >= 0 && index < _names.Length) _level = index;
        }
    }
}

namespace UnityEngine.U2D
{
    /// <summary>A set of sprites by name; GetSprite returns a new copy each call, as in the engine.</summary>
    public class SpriteAtlas : Object
    {
        private readonly Sprite[] _sprites;

        /// <summary>Stand-in only: an atlas holding the given sprites (the asset loader makes it from a .spriteatlas file).</summary>
        public SpriteAtlas(string name, Sprite[] sprites)
        {
            this.name = name;
            _sprites = sprites ?? new Sprite[0];
        }

        public int spriteCount => _sprites.Length;

        public Sprite GetSprite(string name)
        {
            var found = Array.Find(_sprites, s => s != null && s.name == name);
            return found == null ? null : Instantiate(found);
        }
    }

    /// <summary>The engine's late-binding atlas requests.</summary>
    public static class SpriteAtlasManager
    {
        private static readonly Dictionary<string, SpriteAtlas> _bound = new Dictionary<string, SpriteAtlas>(StringComparer.Ordinal);

        static SpriteAtlasManager()
        {
            EngineLoop.Resetting += () => { atlasRequested = null; _bound.Clear(); };
        }

        /// <summary>Raised when a sprite needs an atlas that is not loaded: (atlas name, callback taking the atlas).</summary>
        public static event Action<string, Action<SpriteAtlas>> atlasRequested;

        /// <summary>Gives a late-bound sprite's copy from its atlas: at once when bound, else when a listener delivers the atlas.</summary>
        internal static void Bind(Sprite late, Action<Sprite> assign)
        {
            if (_bound.TryGetValue(late._lateAtlas, out var atlas) && atlas != null)
                assign(atlas.GetSprite(late.name));
            else if (atlasRequested == null)
                Debug.LogWarning("SpriteAtlasManager.atlasRequested wasn't listened to while " + late.name + " requested " + late._lateAtlas + ".");
            else
                atlasRequested(late._lateAtlas, delivered =>
                {
                    if (delivered == null) return;
                    _bound[late._lateAtlas] = delivered;
                    assign(delivered.GetSprite(late.name));
                });
        }
    }
}
