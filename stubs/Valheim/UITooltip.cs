// Stand-in for Valheim's UITooltip: the tooltip title (m_topic) and text (m_text) a control carries.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
}
