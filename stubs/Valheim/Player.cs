// Stand-in for Valheim's Player: only the local player reference that Almanac reads to know a world is loaded.
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private void Awake() { m_localPlayer = this; }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
}
