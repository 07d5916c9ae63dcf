// Stand-in for Valheim's in-game Menu (the pause menu): its root, shown/hidden frame counts, the Escape toggle in
// Update, and the quit handler OnQuitYes (records the quit request through Application.Quit).
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public Transform m_root;
    public int m_hiddenFrames;
    public int m_shownFrames;

    private void Awake()
    {
        instance = this;
        if (m_root == null)
        {
            var root = new GameObject("Menu");
            root.transform.SetParent(transform, false);
            root.SetActive(false);
            m_root = root.transform;
        }
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_root.gameObject.activeSelf;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_root.gameObject.activeSelf)
        {
            m_hiddenFrames = 0;
            m_shownFrames += 1;
        }
        else
        {
            m_shownFrames = 0;
            m_hiddenFrames += 1;
        }
        if (ZInput.GetKeyDown(KeyCode.Escape)) m_root.gameObject.SetActive(!m_root.gameObject.activeSelf);
    }

    public void OnQuitYes() { Application.Quit(); }
}
