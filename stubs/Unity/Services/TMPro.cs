// Stand-in for the Unity engine's TextMesh Pro UI text: TMP_Text, TextMeshProUGUI, TMP_InputField, TMP_SubMeshUI.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Base of the text components.</summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string _text = "";
        [SerializeField] private bool _richText = true;

        public virtual string text { get => _text; set => _text = value ?? ""; }

        public bool richText { get => _richText; set => _richText = value; }
    }

    /// <summary>Text drawn on a UI canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>A sub-mesh a text object makes for extra fonts or sprites.</summary>
    public class TMP_SubMeshUI : MaskableGraphic
    {
    }

    /// <summary>An editable text field.</summary>
    public class TMP_InputField : Selectable
    {
        [SerializeField] private string _text = "";

        public string text { get => _text; set => _text = value ?? ""; }
    }
}
