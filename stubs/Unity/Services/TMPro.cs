// Stand-in for the Unity engine's TextMesh Pro UI text: TextMeshProUGUI, TMP_InputField, TMP_SubMeshUI.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Text drawn on a UI canvas.</summary>
    public class TextMeshProUGUI : Graphic
    {
        [SerializeField] private string _text = "";

        public string text { get => _text; set => _text = value ?? ""; }

        public bool richText { get; set; } = true;
    }

    /// <summary>A sub-mesh a text object makes for extra fonts or sprites.</summary>
    public class TMP_SubMeshUI : Graphic
    {
    }

    /// <summary>An editable text field.</summary>
    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
