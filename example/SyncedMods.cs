// The host's world: a mod whose settings belong to the sync systems Almanac knows (ServerSync, ConditionalConfigSync,
// Jotunn, Crucible cheats), as such a mod registers them. With "Claim Twice" set in its file, it also hands one
// setting to a second system. Burrow (the Charter stand-in's product) is loaded beside it.
using BepInEx;
using ZalraRia.Cyribex.Crucible;

namespace Example;

[BepInPlugin("example.synced", "Synced Mod", "1.0.0")]
public sealed class SyncedMod : BaseUnityPlugin
{
    private void Awake()
    {
        var serverSync = new ServerSync.ConfigSync() { IsLocked = true };
        var maxPlayers = Config.Bind("ServerSync", "Max Players", 10, "Synced; locked to admins.");
        serverSync.AddConfigEntry(maxPlayers);
        serverSync.AddConfigEntry(Config.Bind("ServerSync", "Music Volume", 0.5f, "Registered, but each player's."), false);

        var conditional = new ConditionalConfigSync.ConditionalConfigSync();
        conditional.AddConfigEntry(Config.Bind("Conditional", "Drop Rate", 1f, "The server decides who owns it."));
        conditional.AddConfigEntry(Config.Bind("Conditional", "Boss Seed", 7, "Hidden from clients."), true, true);

        Config.Bind("Jotunn", "Spawn Rate", 3, new BepInEx.Configuration.ConfigDescription("Admin-only through Jotunn.", null,
            new Jotunn.Configs.ConfigurationManagerAttributes { IsAdminOnly = true }));

        CyribexConfig.Bind(Config, "Cheats", "Fly", false, "A cheat.", ConfigScope.LockedCheat);
        CyribexConfig.Bind(Config, "Mischief", "Players May Use", false, "Whether players may use cheats.", ConfigScope.Server);

        if (Config.Bind("Debug", "Claim Twice", false, "Also hand Max Players to ConditionalConfigSync.").Value)
            conditional.AddConfigEntry(maxPlayers);
    }
}
