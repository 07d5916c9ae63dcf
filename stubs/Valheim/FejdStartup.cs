// Stand-in for Valheim's FejdStartup, the main menu scene (with its EventSystem): the main menu object with its button list
// (m_menuList, m_menuButtons, the Settings button's persistent "OnButtonSettings" listener), the "modded" notice,
// UpdateKeyboard called from Update (Escape backs out of Settings; arrows follow the buttons' explicit navigation;
// Return clicks the selected button),
// and the Exit handler OnAbort (records the quit request through Application.Quit).
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Builds the main menu in code on Awake: MainMenu holds MenuList, whose Settings and Exit buttons
/// are chained by explicit up and down navigation, plus a Modded text, beside a hidden Settings
/// panel. UpdateKeyboard, run each frame, lets Escape close Settings, lets an arrow select the
/// first button when nothing under the list is selected or else follow navigation, and lets Return
/// click the selected button.
/// </summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_mainMenu;
    public GameObject m_menuList;
    public Button[] m_menuButtons;
    public GameObject m_moddedText;
    private GameObject m_settingsPanel;

    private void Awake()
    {
        instance = this;
        if (ZInput.instance == null) ZInput.Initialize();
        if (EventSystem.current == null) new GameObject("EventSystem", typeof(EventSystem)); // the menu scene has one
        m_mainMenu = Child("MainMenu", transform);
        m_menuList = Child("MenuList", m_mainMenu.transform);
        m_menuButtons = new[] { MenuButton("Settings", OnButtonSettings), MenuButton("Exit", OnAbort) };
        for (int i = 0; i < m_menuButtons.Length; i++)
            m_menuButtons[i].navigation = new Navigation { mode = Navigation.Mode.Explicit,
                selectOnUp = i > 0 ? m_menuButtons[i - 1] : null, selectOnDown = i + 1 < m_menuButtons.Length ? m_menuButtons[i + 1] : null };
        m_moddedText = Child("ModdedText", m_mainMenu.transform);
        Child("Text", m_moddedText.transform).AddComponent<TextMeshProUGUI>().text = "Modded";
        m_settingsPanel = Child("Settings", transform);
        m_settingsPanel.SetActive(false);
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    private static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    private Button MenuButton(string caption, UnityEngine.Events.UnityAction handler)
    {
        var go = Child(caption, m_menuList.transform);
        var button = go.AddComponent<Button>();
        button.onClick.AddPersistentListener(handler);
        var text = Child("Text", go.transform);
        text.AddComponent<TextMeshProUGUI>().text = caption;
        text.AddComponent<Localize>();
        go.AddComponent<UIGamePad>().m_hint = Child("Hint", go.transform);
        return button;
    }

    private void Update() { UpdateKeyboard(); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateKeyboard()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape) && m_settingsPanel.activeSelf)
        {
            m_settingsPanel.SetActive(false);
            m_mainMenu.SetActive(true);
            return;
        }
        if (!m_mainMenu.activeInHierarchy || EventSystem.current == null) return;
        var selected = EventSystem.current.currentSelectedGameObject;
        var current = selected != null && selected.transform.IsChildOf(m_menuList.transform) ? selected.GetComponent<Selectable>() : null;
        bool down = ZInput.GetKeyDown(KeyCode.DownArrow), up = ZInput.GetKeyDown(KeyCode.UpArrow);
        if (current == null && (down || up) && m_menuButtons.Length > 0) EventSystem.current.SetSelectedGameObject(m_menuButtons[0].gameObject);
        else if (current != null && (down || up))
        {
            var next = down ? current.navigation.selectOnDown : current.navigation.selectOnUp;
            if (next != null) EventSystem.current.SetSelectedGameObject(next.gameObject);
        }
        else if (current is Button button && ZInput.GetKeyDown(KeyCode.Return)) button.onClick.Invoke();
    }

    public void OnButtonSettings()
    {
        m_mainMenu.SetActive(false);
        m_settingsPanel.SetActive(true);
    }

    public void OnAbort() { Application.Quit(); }
}
