/*
 * Forwards EventSystem drag callbacks to assigned delegates. A drag starts only for the left
 * button and only when CanBegin returns true. After that, Move and End receive events until the
 * drag ends, and disabling the handle drops the drag so later callbacks are ignored.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace HotUpdate.Gameplay
{
    /// <summary>Pointer-aware drag target for world formation pads.</summary>
    public sealed class FormationDragHandle : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public Func<bool> CanBegin;
        public Action<PointerEventData> Begin, Move, End;
        private bool _dragging;

        public void OnBeginDrag(PointerEventData data)
        {
            // An unassigned CanBegin yields null, which is not true, so no drag can start without
            // it.
            if (data.button != PointerEventData.InputButton.Left || CanBegin?.Invoke() != true) return;
            _dragging = true;
            // Stops the pointer release after a drag from also counting as a click.
            data.eligibleForClick = false;
            Begin?.Invoke(data);
        }

        public void OnDrag(PointerEventData data)
        {
            if (_dragging) Move?.Invoke(data);
        }

        public void OnEndDrag(PointerEventData data)
        {
            if (!_dragging) return;
            _dragging = false;
            End?.Invoke(data);
        }

        /// <summary>Clears drag state when the handle is disabled.</summary>
        private void OnDisable()
        {
            _dragging = false;
        }
    }
}
