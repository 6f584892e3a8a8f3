// The start: the console that stands for the engine's screen and touch input (screen, click, type, drag).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HotUpdate.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    /// <summary>What a player sees and touches: the open page or HUD, the dialog, their texts and buttons.</summary>
    public static class Console
    {
        /// <summary>Runs one console line; returns the text to print, or null for quit.</summary>
        public static string Run(string line)
        {
            var parts = (line ?? "").Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            switch (parts.FirstOrDefault())
            {
                case null: return "";
                case "quit": return null;
                case "screen": return Screen();
                case "click" when parts.Length == 2:
                    return Click(parts[1]) ? "clicked " + parts[1] : "no active, interactable button " + parts[1];
                case "type" when parts.Length >= 2:
                    return Type(parts[1], parts.Length == 3 ? parts[2] : "") ? "typed into " + parts[1] : "no active input field " + parts[1];
                case "drag" when parts.Length == 3:
                    return Drag(parts[1], parts[2]) ? "dragged " + parts[1] + " to " + parts[2] : "no drag from " + parts[1] + " to " + parts[2];
                default: return "commands: screen | click NAME | type NAME TEXT | drag FROM TO | quit";
            }
        }

        /// <summary>The open page: the topmost active panel under the UI root that is not the dialog (a page, or the HUD).</summary>
        public static GameObject Page() => Panel(false);

        /// <summary>The dialog when it is shown, else null.</summary>
        public static GameObject Dialog() => Panel(true);

        private static GameObject Panel(bool dialog)
        {
            var root = UiManager.Instance != null ? UiManager.Instance.transform : null;
            for (int i = (root != null ? root.childCount : 0) - 1; i >= 0; i--)
            {
                var panel = root.GetChild(i).gameObject;
                if (panel.activeSelf && (panel.GetComponent<ConfirmDialogView>() != null) == dialog) return panel;
            }
            return null;
        }

        /// <summary>The page and the dialog: each active Txt_ text as "Txt_X: text", each active Btn_ button as "[Btn_X]".</summary>
        public static string Screen()
        {
            var text = new StringBuilder();
            foreach (var panel in new[] { Page(), Dialog() })
            {
                if (panel == null) continue;
                text.Append("== ").Append(panel.name).Append(" ==\n");
                Describe(panel.transform, text);
            }
            return text.Length == 0 ? "(no page shown)" : text.ToString().TrimEnd('\n');
        }

        private static void Describe(Transform node, StringBuilder text)
        {
            if (!node.gameObject.activeSelf) return;
            var name = node.name;
            var label = name.StartsWith("Txt_", StringComparison.Ordinal) ? node.GetComponent<TextMeshProUGUI>() : null;
            if (label != null && label.enabled) text.Append(name).Append(": ").Append((label.text ?? "").Replace("\n", "\\n")).Append('\n');
            var button = name.StartsWith("Btn_", StringComparison.Ordinal) ? node.GetComponent<Button>() : null;
            if (button != null && button.enabled) text.Append('[').Append(name).Append(']').Append(button.interactable ? "\n" : " (disabled)\n");
            for (int i = 0; i < node.childCount; i++) Describe(node.GetChild(i), text);
        }

        /// <summary>Invokes onClick of the active, interactable button of that name (dialog, page, UI, then anywhere).</summary>
        public static bool Click(string name)
        {
            var button = Find(name).Select(t => t.GetComponent<Button>()).FirstOrDefault(b => b != null && b.enabled && b.interactable);
            button?.onClick.Invoke();
            return button != null;
        }

        /// <summary>Sets the text of the active input field of that name.</summary>
        public static bool Type(string name, string value)
        {
            var field = Find(name).Select(t => t.GetComponent<TMP_InputField>()).FirstOrDefault(f => f != null && f.enabled);
            if (field != null) field.text = value;
            return field != null;
        }

        /// <summary>Drags from the drag handler on FROM to the screen centre of TO (begin at FROM's centre, one move, end).</summary>
        public static bool Drag(string from, string to)
        {
            var source = Find(from).FirstOrDefault(t => t.GetComponents<MonoBehaviour>().Any(c => c is IBeginDragHandler && c.enabled));
            var target = Find(to).OfType<RectTransform>().FirstOrDefault();
            if (!(source is RectTransform start) || target == null) return false;
            var handlers = source.GetComponents<MonoBehaviour>().Where(c => c.enabled).ToArray();
            var data = new PointerEventData { button = PointerEventData.InputButton.Left, position = Centre(start) };
            foreach (var h in handlers.OfType<IBeginDragHandler>()) h.OnBeginDrag(data);
            data.position = Centre(target);
            foreach (var h in handlers.OfType<IDragHandler>()) h.OnDrag(data);
            foreach (var h in handlers.OfType<IEndDragHandler>()) h.OnEndDrag(data);
            return true;
        }

        private static Vector2 Centre(RectTransform rect)
        {
            var r = rect.rect;
            var centre = rect.TransformPoint(new Vector3(r.x + r.width / 2f, r.y + r.height / 2f, 0f));
            return new Vector2(centre.x, centre.y);
        }

        /// <summary>Active objects of that name: in the dialog, the page, the rest of the UI, then the whole scene.</summary>
        private static IEnumerable<Transform> Find(string name)
        {
            var scopes = new[] { Dialog(), Page(), UiManager.Instance != null ? UiManager.Instance.gameObject : null };
            foreach (var scope in scopes.Where(s => s != null))
                foreach (var t in scope.GetComponentsInChildren<Transform>(false))
                    if (t.name == name) yield return t;
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (t.name == name) yield return t;
        }
    }
}
