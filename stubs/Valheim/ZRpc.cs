// Stand-in for Valheim's ZRpc: one connection to a peer; Almanac asks whether it is still connected.
public class ZRpc
{
    private bool m_connected = true;

    public bool IsConnected() => m_connected;
    internal void Close() { m_connected = false; }
}
