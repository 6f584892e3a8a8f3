/*
 * Normalizes any theme name to the single candy theme and warns on unknown ones. Resolve returns
 * the logical name unchanged for every theme.
 */
using UnityEngine;

namespace HotUpdate.UI
{
    public static class UiThemeCatalog
    {
        public const string Candy = "candy";

        public static string Normalize(string theme)
        {
            if (string.IsNullOrWhiteSpace(theme)) return Candy;
            theme = theme.Trim().ToLowerInvariant();
            if (theme == Candy) return Candy;
            Debug.LogWarning($"[UI] Unknown theme '{theme}', using candy.");
            return Candy;
        }

        public static string Resolve(string logicalName, string theme) => logicalName;
    }
}
