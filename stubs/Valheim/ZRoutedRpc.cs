// Stand-in for Valheim's ZRoutedRpc: routed calls between peers of a loaded world; Almanac reads the server's peer id.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly long m_serverPeerID;

    internal ZRoutedRpc(long serverPeerID) { m_serverPeerID = serverPeerID; }

    public long GetServerPeerID() => m_serverPeerID;
}
