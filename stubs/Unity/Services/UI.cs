// Stand-in for the Unity engine: UnityEngine.UI (Graphic, Image, RawImage, Selectable, Button, ScrollRect).
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.U2D;

namespace UnityEngine.UI
{
    /// <summary>Base of the drawn UI elements: a color and a material.</summary>
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private Material _material;

        public virtual Color color { get => _color; set => _color = value; }

        public virtual Material material { get => _material; set => _material = value; }
    }

    /// <summary>A graphic that a mask can clip.</summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>Shows a sprite.</summary>
    public class Image : MaskableGraphic
    {
        [SerializeField] private Sprite _sprite;

        public Sprite sprite { get => _sprite; set => _sprite = value; }

        /// <summary>A sprite of an atlas that is not bound shows nothing until SpriteAtlasManager delivers the atlas.</summary>
        private void Awake()
        {
            var late = _sprite;
            if (late == null || late._lateAtlas == null) return;
            _sprite = null;
            SpriteAtlasManager.Bind(late, bound => { if (this != null && _sprite == null) _sprite = bound; });
        }
    }

    /// <summary>Shows a texture.</summary>
    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture _texture;

        public Texture texture { get => _texture; set => _texture = value; }
    }

    /// <summary>Base of the controls a player can use while interactable.</summary>
    public class Selectable : UIBehaviour
    {
        [SerializeField] private bool _interactable = true;

        public bool interactable { get => _interactable; set => _interactable = value; }

        public virtual bool IsInteractable() => _interactable;
    }

    /// <summary>A clickable button; a click invokes onClick when the button is active and interactable.</summary>
    public class Button : Selectable, IPointerClickHandler
    {
        /// <summary>The click event (runtime listeners only, so a copy starts with none).</summary>
        public class ButtonClickedEvent : UnityEvent
        {
        }

        private readonly ButtonClickedEvent _onClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick => _onClick;

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            _onClick.Invoke();
        }
    }

    /// <summary>A scrolled view over a content rectangle.</summary>
    public class ScrollRect : UIBehaviour
    {
        [SerializeField] private RectTransform _content;
        [SerializeField] private float _verticalNormalizedPosition = 1f;
        [System.NonSerialized] private Vector2 _velocity;

        public RectTransform content { get => _content; set => _content = value; }

        /// <summary>Vertical scroll position, 0 bottom to 1 top.</summary>
        public float verticalNormalizedPosition { get => _verticalNormalizedPosition; set => _verticalNormalizedPosition = value; }

        public void StopMovement() => _velocity = Vector2.zero;
    }
}
