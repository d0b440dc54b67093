// Stand-in for the game's code: the options window with its tabs, the game's UI button, localizer and tweener.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class UIOptionWindow : MonoBehaviour
{
    static readonly string[] TabNames = { "General", "Graphics", "Audio", "Controls", "Gameplay", "Other" };
    public UIButton[] tabButtons;
    public Text[] tabTexts;
    public NGPT.Tweener[] tabTweeners;
    public UIButton[] revertButtons;
    public UIButton applyButton;
    public int tabIndex;

    // Builds the window: a tab button per page, details/content-N pages with a revert button, an apply button.
    void Awake()
    {
        int tabs = TabNames.Length;
        tabButtons = new UIButton[tabs];
        tabTexts = new Text[tabs];
        tabTweeners = new NGPT.Tweener[tabs];
        revertButtons = new UIButton[tabs];
        Transform details = Child(transform, "details").transform;
        for (int i = 0; i < tabs; i++)
        {
            UIButton tab = tabButtons[i] = Child(transform, "tab-button-" + i, typeof(Image), typeof(Button), typeof(UIButton)).GetComponent<UIButton>();
            ((RectTransform)tab.transform).anchoredPosition = new Vector2(160 * i, 0);
            tab.data = i;
            tab.button.onClick.AddListener(() => OnTabButtonClick(tab.data));
            GameObject text = Child(tab.transform, "text", typeof(Text), typeof(Localizer));
            tabTexts[i] = text.GetComponent<Text>();
            text.GetComponent<Localizer>().stringKey = tabTexts[i].text = TabNames[i];
            GameObject content = Child(details, "content-" + i, typeof(NGPT.Tweener));
            tabTweeners[i] = content.GetComponent<NGPT.Tweener>();
            revertButtons[i] = Child(content.transform, "revert-button", typeof(Image), typeof(Button), typeof(UIButton)).GetComponent<UIButton>();
        }
        applyButton = Child(transform, "apply-button", typeof(Image), typeof(Button), typeof(UIButton)).GetComponent<UIButton>();
        applyButton.button.targetGraphic = applyButton.GetComponent<Image>();
    }

    static GameObject Child(Transform parent, string name, params Type[] components)
    {
        GameObject child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent, false);
        foreach (Type component in components) child.AddComponent(component);
        return child;
    }

    public void _Open()
    {
        gameObject.SetActive(true);
        _OnOpen();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen() => OnTabButtonClick(tabIndex);

    // Shows the clicked tab's page and highlights its tab; the other pages are hidden.
    public void OnTabButtonClick(int index)
    {
        tabIndex = index;
        for (int i = 0; i < tabButtons.Length; i++)
        {
            tabTexts[i].color = i == index ? Color.white : new Color(.5f, .5f, .5f);
            tabTweeners[i].gameObject.SetActive(i == index);
        }
    }
}

public partial class UIButton : MonoBehaviour
{
    public int data;
    public Button button;

    void Awake() => button = GetComponent<Button>();
}

// Shows its key's translation on the object's text when it is made, clones included.
public partial class Localizer : MonoBehaviour
{
    public string stringKey;

    void Awake()
    {
        Text text = GetComponent<Text>();
        // In this stub the text is set to the key itself, not to a translation, so each tab reads
        // its name from TabNames; the game's Localizer looks the key up in its translations.
        if (text != null && stringKey != null) text.text = stringKey;
    }
}

namespace NGPT
{
    public partial class Tweener : MonoBehaviour { }
}
