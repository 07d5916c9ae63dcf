/*
 * Maps a setting's write facts to an owner label: unknown facts or any unlisted scope give "Owner:
 * Unknown", Local gives each player, and both synchronized scopes give host or server.
 */
using ZalraRia.Almanac.Runtime.Editing;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Almanac.Runtime.UI;

internal static class ConfigOwnerPresentation
{
    internal static string Phrase(NativeWriteFacts facts) => facts switch
    {
        { Known: false } => "Owner: Unknown",
        { DeclaredScope: ConfigScope.Local } => "Owner: Each player",
        { DeclaredScope: ConfigScope.Synchronized or ConfigScope.SynchronizedClient } => "Owner: Host or server",
        _ => "Owner: Unknown"
    };
}
