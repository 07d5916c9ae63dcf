// Stand-in for Valheim's UIGamePad: the gamepad button hint object attached to a menu control.
using UnityEngine;

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}
