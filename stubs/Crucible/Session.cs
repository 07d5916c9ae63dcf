// Stand-in for Crucible's session tracking: role, admin and authority flags, world id, and a generation and
// session id that change whenever the game's connection or world changes (read from the game stand-in's ZNet).
using System;

namespace ZalraRia.Cyribex.Crucible;

public enum SessionRole { SinglePlayer, RemoteClient }

public sealed class SessionSnapshot
{
    private static SessionSnapshot last = new SessionSnapshot(SessionRole.SinglePlayer, false, 0, null, 0, Guid.NewGuid().ToString("N"));

    private SessionSnapshot(SessionRole role, bool connected, long world, ZNet net, long generation, string session)
    {
        Role = role; Connected = connected; WorldId = world; Net = net; Generation = generation; SessionId = session;
    }

    public SessionRole Role { get; }
    public long WorldId { get; }
    public long Generation { get; }
    public string SessionId { get; }
    public bool IsAuthority => Role != SessionRole.RemoteClient;
    public bool AuthorityReady => IsAuthority || Connected;
    public bool IsAdmin => IsAuthority || (Connected && ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost());
    private bool Connected { get; }
    private ZNet Net { get; }

    internal static SessionSnapshot Current()
    {
        var net = ZNet.instance;
        var role = net != null && !net.IsServer() ? SessionRole.RemoteClient : SessionRole.SinglePlayer;
        bool connected = role == SessionRole.RemoteClient && net.GetServerRPC()?.IsConnected() == true;
        long world = net != null ? net.GetWorldUID() : 0;
        var previous = last;
        if (previous.Role != role || previous.Connected != connected || previous.WorldId != world || !ReferenceEquals(previous.Net, net))
            last = new SessionSnapshot(role, connected, world, net, previous.Generation + 1, Guid.NewGuid().ToString("N"));
        return last;
    }
}

/// <summary>Whether this process may show UI and read input: not when the host runs headless (batch mode).</summary>
public static class CyribexHeadless
{
    public static bool AllowsUi => !UnityEngine.Application.isBatchMode;
    public static bool AllowsInput => AllowsUi;
}

public enum ServerCrucible { None, Unknown, Crucible }
public enum ServerProduct { None, Unknown, Crucible }

/// <summary>What the server runs, as far as this client knows. Single player and the host are their own authority.</summary>
public static class CyribexAuthority
{
    private static readonly System.Collections.Generic.Dictionary<string, ServerProduct> products = new System.Collections.Generic.Dictionary<string, ServerProduct>(StringComparer.Ordinal);
    private static string reportedSession;

    public static ServerCrucible Server
    {
        get
        {
            var session = Plugin.Session;
            if (session.IsAuthority) return Plugin.IsReady ? ServerCrucible.Crucible : ServerCrucible.None;
            return reportedSession == session.SessionId ? ServerCrucible.Crucible : ServerCrucible.Unknown;
        }
    }

    public static ServerProduct ServerProductOf(string productId)
    {
        var session = Plugin.Session;
        if (session.IsAuthority) return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(productId) ? ServerProduct.Crucible : ServerProduct.None;
        return reportedSession == session.SessionId && products.TryGetValue(productId, out var product) ? product : ServerProduct.Unknown;
    }

    /// <summary>The server's handshake: it runs Crucible with these products, for the current session.</summary>
    public static void Report(params string[] serverProducts)
    {
        reportedSession = Plugin.Session.SessionId;
        products.Clear();
        foreach (var product in serverProducts) products[product] = ServerProduct.Crucible;
    }
}
