/*
 * A reusable confirm dialog. Bind finds the title and message texts and the Ok, Cancel and Close
 * buttons by child name and wires the buttons. Show fills the texts, stores the callbacks and
 * activates the object. Bind must run before Show, since Show only touches parts that Bind found.
 * When Cancel is hidden, Ok is moved to the horizontal centre; when Cancel is shown, Ok goes back
 * to the layout recorded in Bind. CaptureState and RestoreState let a caller save what the dialog
 * shows, including callbacks and visibility, and put it back later.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HotUpdate.UI
{
    public sealed class ConfirmDialogView : MonoBehaviour
    {
        /// <summary>
        /// A snapshot of the texts, visibility and both callbacks, enough to rebuild the dialog
        /// through Show.
        /// </summary>
        public struct ViewState
        {
            public string Title, Message;
            public bool Visible, ShowCancel;
            public Action OnOk, OnCancel;
        }

        public const string PrefabName = "UI_ConfirmDialog";
        TextMeshProUGUI _title;
        TextMeshProUGUI _message;
        Button _ok;
        Button _cancel;
        Button _close;
        Action _onOk;
        Action _onCancel;
        RectTransform _okRect;
        /// <summary>
        /// Ok's layout as recorded in Bind, which Show restores whenever Cancel is visible.
        /// </summary>
        Vector2 _okAnchorMin, _okAnchorMax, _okPivot, _okPosition;
        ScrollRect _messageScroll;

        public ViewState CaptureState()
        {
            // Missing text parts read as empty strings, and ShowCancel is false when there is no
            // cancel button.
            return new ViewState { Title = _title != null ? _title.text : string.Empty, Message = _message != null ? _message.text : string.Empty,
                Visible = gameObject.activeSelf, ShowCancel = _cancel != null && _cancel.gameObject.activeSelf, OnOk = _onOk, OnCancel = _onCancel };
        }

        public void RestoreState(ViewState state)
        {
            // Show always activates the object, so a snapshot taken while hidden is hidden again
            // right away. The callbacks are restored either way.
            Show(state.Title, state.Message, state.OnOk, state.OnCancel, state.ShowCancel);
            if (!state.Visible) Hide();
        }

        public void Bind()
        {
            _title = FindTmp("Txt_Title");
            _message = FindTmp("Txt_Message");
            _ok = FindBtn("Btn_Ok");
            _cancel = FindBtn("Btn_Cancel");
            _close = FindBtn("Btn_Close");
            if (_ok != null)
            {
                _okRect = _ok.GetComponent<RectTransform>();
                // Recorded from the current layout, so calling Bind again after a centred Show
                // would record the centred layout.
                _okAnchorMin = _okRect.anchorMin;
                _okAnchorMax = _okRect.anchorMax;
                _okPivot = _okRect.pivot;
                _okPosition = _okRect.anchoredPosition;
            }
            _messageScroll = GetComponentInChildren<ScrollRect>(true);
            // Hide runs before the callback, so a callback may show or restore the dialog again.
            // The close button counts as cancel. The lambdas read the fields at click time, so the
            // latest Show's callbacks fire.
            Wire(_ok, () => { Hide(); _onOk?.Invoke(); });
            Wire(_cancel, () => { Hide(); _onCancel?.Invoke(); });
            Wire(_close, () => { Hide(); _onCancel?.Invoke(); });
        }

        public void Show(string title, string message, Action onOk = null, Action onCancel = null, bool showCancel = false)
        {
            if (_title != null) _title.text = title ?? string.Empty;
            if (_message != null) _message.text = message ?? string.Empty;
            _onOk = onOk;
            _onCancel = onCancel;
            if (_cancel != null) _cancel.gameObject.SetActive(showCancel);
            if (_okRect != null)
            {
                // Only the x parts are centred, and y stays as recorded. For example, anchors
                // (0.7,0.1)-(0.9,0.3) at position (-20,15) become (0.5,0.1)-(0.5,0.3) at (0,15).
                _okRect.anchorMin = showCancel ? _okAnchorMin : new Vector2(0.5f, _okAnchorMin.y);
                _okRect.anchorMax = showCancel ? _okAnchorMax : new Vector2(0.5f, _okAnchorMax.y);
                _okRect.pivot = showCancel ? _okPivot : new Vector2(0.5f, _okPivot.y);
                _okRect.anchoredPosition = showCancel ? _okPosition : new Vector2(0, _okPosition.y);
            }
            if (_messageScroll != null && _messageScroll.content != null)
            {
                // Each Show starts the message scrolled back to its origin with no leftover
                // momentum.
                _messageScroll.StopMovement();
                _messageScroll.content.anchoredPosition = Vector2.zero;
            }
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        private static void Wire(Button btn, Action action)
        {
            if (btn == null) return;
            // Clearing first keeps a second Bind from adding duplicates. It also drops any
            // listener added to these buttons elsewhere.
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(() => action?.Invoke());
        }

        private TextMeshProUGUI FindTmp(string name)
        {
            // Includes inactive children and returns the first exact name match, or null.
            foreach (var t in GetComponentsInChildren<TextMeshProUGUI>(true))
                if (t.name == name) return t;
            return null;
        }

        private Button FindBtn(string name)
        {
            foreach (var b in GetComponentsInChildren<Button>(true))
                if (b.name == name) return b;
            return null;
        }
    }
}
