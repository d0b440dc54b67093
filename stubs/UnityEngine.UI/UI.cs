// Stand-in for Unity UI (uGUI): the components in memory, no rendering or input.
using UnityEngine.Events;

namespace UnityEngine.UI;

public abstract class Graphic : MonoBehaviour
{
    public Color color = Color.white;
    public bool raycastTarget = true;
    public RectTransform rectTransform => transform as RectTransform;
}

public class Image : Graphic
{
    public enum Type { Simple, Sliced, Tiled, Filled }
    public Sprite sprite;
    public Type type;
}

public class Text : Graphic
{
    public string text = "";
    public Font font;
    public int fontSize = 14;
    public TextAnchor alignment;
}

public class Selectable : MonoBehaviour { public Graphic targetGraphic; }

public class Button : Selectable
{
    public class ButtonClickedEvent : UnityEvent { }
    public ButtonClickedEvent onClick = new ButtonClickedEvent();
}

public class InputField : Selectable
{
    public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber }
    public class SubmitEvent : UnityEvent<string> { }
    public Text textComponent;
    public ContentType contentType;
    public int characterLimit;
    public SubmitEvent onEndEdit = new SubmitEvent();
    // Shows the text in textComponent, cut to characterLimit when there is one, without events.
    public void SetTextWithoutNotify(string input)
    {
        if (textComponent != null) textComponent.text = characterLimit > 0 && input.Length > characterLimit ? input.Substring(0, characterLimit) : input;
    }
}
