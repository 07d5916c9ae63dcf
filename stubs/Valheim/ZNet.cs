// Stand-in for Valheim's ZNet: the network session of a loaded world (instance, IsServer, GetServerRPC,
// GetWorldUID, LocalPlayerIsAdminOrHost). The game starts in its main menu with no ZNet. Host only (not in the
// game): StandInStartLocal loads a single-player world (this game is the server), StandInConnect joins a dedicated
// server as a client or an admin, StandInDisconnect leaves the world for the main menu. Loading a world swaps the
// main menu (FejdStartup) for the world scene: ZNet, Game, the local Player and the pause Menu.
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private bool m_isServer;
    private bool m_admin;
    private long m_worldUID;
    private ZRpc m_serverRpc;
    private static Transform m_menuParent;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => m_isServer;
    public ZRpc GetServerRPC() => m_serverRpc;
    public long GetWorldUID() => m_worldUID;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_admin;

    public static ZNet StandInStartLocal(long worldUID = 1) => Load(true, false, worldUID);
    public static ZNet StandInConnect(bool admin, long worldUID = 2) => Load(false, admin, worldUID);

    private static ZNet Load(bool server, bool admin, long worldUID)
    {
        StandInDisconnect();
        if (FejdStartup.instance != null)
        {
            m_menuParent = FejdStartup.instance.transform.parent;
            DestroyImmediate(FejdStartup.instance.gameObject);
        }
        var world = new GameObject("World");
        var net = Part<ZNet>(world);
        net.m_isServer = server;
        net.m_admin = admin;
        net.m_worldUID = worldUID;
        net.m_serverRpc = server ? null : new ZRpc();
        ZRoutedRpc.instance = new ZRoutedRpc(server ? worldUID : net.m_serverRpc.GetHashCode() | 1L);
        Part<Game>(world); Part<Player>(world); Part<Menu>(world);
        return net;
    }

    private static T Part<T>(GameObject world) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.SetParent(world.transform, false);
        return go.AddComponent<T>();
    }

    public static void StandInDisconnect()
    {
        if (instance == null) return;
        instance.m_serverRpc?.Close();
        ZRoutedRpc.instance = null;
        DestroyImmediate(instance.transform.parent.gameObject);
        var menu = new GameObject("FejdStartup", typeof(RectTransform));
        menu.transform.SetParent(m_menuParent, false);
        menu.AddComponent<FejdStartup>();
    }
}
