// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems) and TextMeshPro (TMPro):
// graphics that keep their colour, sprite, text and font, input fields that can be focused, and
// the event system's selection. Nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
    }

    /// <summary>The outline drawn around a graphic, effectDistance pixels thick.</summary>
    public class Outline : MonoBehaviour
    {
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class InputField : MonoBehaviour
    {
        public bool isFocused { get; private set; }
        public void ActivateInputField() => isFocused = true;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace TMPro
{
    public class TMP_InputField : MonoBehaviour
    {
        public bool isFocused { get; private set; }
        public void ActivateInputField() => isFocused = true;
    }
}
