// Stand-in for the Unity engine: UnityEngine.EventSystems (pointer data and drag handler interfaces).
namespace UnityEngine.EventSystems
{
    /// <summary>One pointer's press, drag and release data.</summary>
    public class PointerEventData
    {
        public enum InputButton { Left = 0 }

        public Vector2 position { get; set; }

        public InputButton button { get; set; }

        public bool eligibleForClick { get; set; }

        /// <summary>The camera of the pressed canvas; null for a screen-space overlay canvas (the only kind here).</summary>
        public Camera pressEventCamera => null;
    }

    public interface IBeginDragHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }
}
