// Stand-in for the Unity engine: UnityEngine.UI (Graphic, Image, RawImage, Button, ScrollRect).
using UnityEngine.Events;
using UnityEngine.U2D;

namespace UnityEngine.UI
{
    /// <summary>Base of the drawn UI elements: a color and a material.</summary>
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;

        public Material material { get; set; }
    }

    /// <summary>Shows a sprite.</summary>
    public class Image : Graphic
    {
        public Sprite sprite { get; set; }

        /// <summary>A sprite of an atlas that is not bound shows nothing until SpriteAtlasManager delivers the atlas.</summary>
        private void Awake()
        {
            var late = sprite;
            if (late == null || late._lateAtlas == null) return;
            sprite = null;
            SpriteAtlasManager.Bind(late, bound => { if (this != null && sprite == null) sprite = bound; });
        }
    }

    /// <summary>Shows a texture.</summary>
    public class RawImage : Graphic
    {
        public RenderTexture texture { get; set; }
    }

    /// <summary>A clickable button: onClick (runtime listeners only, so a copy starts with none) and interactable.</summary>
    public class Button : MonoBehaviour
    {
        public bool interactable { get; set; } = true;

        public UnityEvent onClick { get; } = new UnityEvent();
    }

    /// <summary>A scrolled view over a content rectangle.</summary>
    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content { get; set; }

        /// <summary>Vertical scroll position, 0 bottom to 1 top.</summary>
        public float verticalNormalizedPosition { get; set; } = 1f;

        /// <summary>Nothing scrolls by itself here, so there is no motion to stop.</summary>
        public void StopMovement() { }
    }
}
