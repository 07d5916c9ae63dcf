// Stand-in for Burrow (com.cyribex.burrow), a Cyribex product, only as the home of the Charter it embeds: the plugin
// binds its settings, hands them to its Charter (a server-owned world setting and a player's own one) and keeps
// that Charter where the product exposes it (Synced.Sync).
using BepInEx;
using ZalraRia.Burrow.Embedded.Charter;

namespace ZalraRia.Burrow;

[BepInPlugin("com.cyribex.burrow", "Burrow", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    private static SyncProxy Synced;

    private void Awake()
    {
        var charter = new Charter(Info.Metadata.GUID);
        charter.Ledger.Add(Config.Bind("World", "Max Depth", 12, "How deep a burrow may go; the server's."), false);
        charter.Ledger.Add(Config.Bind("Client", "Dig Sound", true, "Plays a sound while digging; each player's."), true);
        Synced = new SyncProxy { Sync = charter };
    }

    private void OnDestroy() => Synced?.Sync.Dispose();

    private sealed class SyncProxy { internal Charter Sync; }
}
