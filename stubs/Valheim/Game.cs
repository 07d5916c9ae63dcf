// Stand-in for Valheim's Game: the running world's instance and its pause state (Pause, Unpause, m_pause).
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_pause;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) { instance = null; m_pause = false; } }

    public static void Pause() { m_pause = true; }
    public static void Unpause() { m_pause = false; }
}
