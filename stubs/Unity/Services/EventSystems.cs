// Stand-in for the Unity engine: UnityEngine.EventSystems (pointer data and drag handler interfaces).
namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components (a script with lifecycle messages).</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        /// <summary>True while the component is enabled on an active object.</summary>
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    /// <summary>Routes pointer events to UI objects; only the current instance is kept.</summary>
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
    }

    /// <summary>Data of an event raised by an event system.</summary>
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    /// <summary>One pointer's press, drag and release data.</summary>
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }

        public InputButton button { get; set; }

        public bool eligibleForClick { get; set; }

        /// <summary>The camera of the pressed canvas; null for a screen-space overlay canvas (the only kind here).</summary>
        public Camera pressEventCamera => null;
    }

    /// <summary>Marks a handler of event-system events.</summary>
    public interface IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }
}
