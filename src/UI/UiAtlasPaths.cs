/*
 * Maps folders under the UI texture root to atlas names and asset paths under the atlas root,
 * giving one atlas per folder.
 */
using System;

namespace HotUpdate.UI
{
    public static class UiAtlasPaths
    {
        public const string TextureRoot = "Assets/Bundles/UI/Texture";
        public const string AtlasRoot = "Assets/Bundles/UI/Atlas";
        public const string AtlasNamePrefix = "UI_";

        public static bool IsTexturePath(string path)
        {
            return path != null && path.Replace('\\', '/').StartsWith(TextureRoot + "/", StringComparison.Ordinal);
        }

        public static string GetAtlasName(string relativeFolder)
        {
            if (relativeFolder == null) throw new ArgumentNullException(nameof(relativeFolder));
            relativeFolder = relativeFolder.Replace('\\', '/').Trim('/');
            if (relativeFolder.Length == 0) return AtlasNamePrefix + "__RootAtlas";
            foreach (var segment in relativeFolder.Split('/'))
                if (segment.Length == 0 || segment == "." || segment == "..")
                    throw new ArgumentException("Invalid UI texture folder: " + relativeFolder);
            // Underscores become "_u" and slashes "_s", so distinct folders get distinct names:
            // "Common/Icon_Big" gives "UI_Common_sIcon_uBigAtlas".
            return AtlasNamePrefix + relativeFolder.Replace("_", "_u").Replace("/", "_s") + "Atlas";
        }

        public static string GetAtlasPath(string relativeFolder)
        {
            return AtlasRoot + "/" + GetAtlasName(relativeFolder) + ".spriteatlas";
        }

        public static string GetAtlasPathForTexture(string texturePath)
        {
            texturePath = texturePath?.Replace('\\', '/');
            if (!IsTexturePath(texturePath)) throw new ArgumentException("Not a UI texture: " + texturePath);
            var file = texturePath.LastIndexOf('/');
            // The folder is the text between the root and the last slash:
            // ".../Texture/Common/a.png" gives "Common", and a file directly in the root gives the
            // root atlas.
            return GetAtlasPath(file == TextureRoot.Length ? "" :
                texturePath.Substring(TextureRoot.Length + 1, file - TextureRoot.Length - 1));
        }
    }
}
