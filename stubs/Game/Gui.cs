// Stand-in for the game's GUI types (Localization, TextInput, the windows' visibility checks): only what Cartografo calls.
// Host controls: Localization.SetLanguage/AddWord, TextInput.OnEnter, the Visible/focus flags of the other windows.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();

    private string m_language = "English";
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;
    // Jotunn adds the mods' words again when the game sets up a language.
    public void SetLanguage(string language) { m_language = language; Jotunn.Managers.LocalizationManager.Instance.Apply(); }
    public void AddWord(string key, string value) => m_words[key] = value;

    // Each $key with a registered word becomes that word; unknown keys stay as written.
    public string Localize(string text) =>
        text == null ? null : Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

// The host adds it to a new GameObject: as a root it gets a Canvas filling the screen, the panel a little above the centre.
[RequireComponent(typeof(RectTransform))]
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TMP_Text m_topic;
    public GuiInputField m_inputField;
    private TextReceiver m_queuedSign;
    private int m_charLimit;

    private void Awake()
    {
        instance = this;
        if (transform.parent == null) gameObject.AddComponent<Canvas>();
        RectTransform panel = Child("Panel", transform, new Vector2(520f, 170f), new Vector2(0f, 150f));
        panel.gameObject.AddComponent<Image>().color = new Color(0.2f, 0.15f, 0.1f, 0.95f);
        m_panel = panel.gameObject;
        m_topic = Child("Topic", panel, new Vector2(480f, 30f), new Vector2(0f, 50f)).gameObject.AddComponent<TextMeshProUGUI>();
        RectTransform field = Child("Input", panel, new Vector2(480f, 40f), Vector2.zero);
        field.gameObject.AddComponent<Image>();
        m_inputField = field.gameObject.AddComponent<GuiInputField>();
        m_inputField.textComponent = Child("Text", field, new Vector2(460f, 36f), Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
        m_inputField.textComponent.font = new TMP_FontAsset { name = "Averia Serif" };
        m_panel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private static RectTransform Child(string name, Transform parent, Vector2 size, Vector2 position)
    {
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    public static bool IsVisible() => instance != null && instance.m_panel.activeInHierarchy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_charLimit = charLimit;
        m_topic.text = Localization.instance.Localize(topic);
        m_inputField.text = sign.GetText();
        m_panel.SetActive(true);
    }

    // Submits the field's text (cut to the limit) to the receiver and closes.
    public void OnEnter()
    {
        string text = m_inputField.text ?? "";
        if (m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        TextReceiver sign = m_queuedSign;
        Hide();
        sign?.SetText(text);
    }

    public void Hide()
    {
        m_queuedSign = null;
        m_panel.SetActive(false);
    }
}

public class GuiInputField : TMP_InputField
{
    // Off while typing, so arrow keys move the caret instead of the selection.
    public void ToggleEventSystemNavigation(bool enabled) =>
        navigation = new Navigation { mode = enabled ? Navigation.Mode.Automatic : Navigation.Mode.None };
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

// Windows that, when open, keep the plug-in from counting what the player sees.
public class Hud
{
    public static bool PieceSelectionVisible;
    public static bool IsPieceSelectionVisible() => PieceSelectionVisible;
}

public class Chat
{
    public static Chat instance;
    public bool m_hasFocus;
    public bool HasFocus() => m_hasFocus;
}

public class Menu
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public class InventoryGui
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public class StoreGui
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

// The game's console: what commands print stays in m_output (and goes to the process output).
public class Console
{
    public static Console instance = new Console();
    public static bool Visible;
    public readonly List<string> m_output = new List<string>();
    public static bool IsVisible() => Visible;

    public void Print(string text)
    {
        m_output.Add(text);
        System.Console.WriteLine(text);
    }
}
