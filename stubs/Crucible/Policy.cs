// Stand-in for Crucible's edit policy: the options a host blocks (CyribexBlockedOptions), the edit decision
// for a product option in this session, and cheat settings with their "players may use" switch (CyribexMischief).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible;

public enum EditBlockReason { None, Blocked, HostOwned, AdminOnly, NotCrucible }

public readonly struct EditDecision(bool allowed, EditBlockReason reason)
{
    public bool Allowed { get; } = allowed;
    public EditBlockReason Reason { get; } = reason;
}

public static class CyribexBlockedOptions
{
    private static readonly HashSet<string> blocked = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The host blocks (or frees) one product option, named "Section.Key".</summary>
    public static void Block(string productId, string option, bool value = true)
    {
        if (value) blocked.Add(productId + "|" + option); else blocked.Remove(productId + "|" + option);
    }

    /// <summary>May this session edit the option? Host-owned scopes need the authority or an admin (a cheat is each
    /// player's, gated by CyribexMischief); adminOnly needs an admin.</summary>
    public static EditDecision QueryEdit(string productId, string option, ConfigScope scope, bool adminOnly)
    {
        if (blocked.Contains(productId + "|" + option)) return new EditDecision(false, EditBlockReason.Blocked);
        var session = Plugin.Session;
        if (scope != ConfigScope.Local && scope != ConfigScope.LockedCheat && !session.IsAuthority && !session.IsAdmin) return new EditDecision(false, EditBlockReason.HostOwned);
        if (adminOnly && !session.IsAdmin) return new EditDecision(false, EditBlockReason.AdminOnly);
        return new EditDecision(true, EditBlockReason.None);
    }

    public static string Reason(EditBlockReason reason) => reason switch
    {
        EditBlockReason.None => "",
        EditBlockReason.Blocked => "The server blocks this option.",
        EditBlockReason.HostOwned => "The host sets this option.",
        EditBlockReason.AdminOnly => "Only an admin may change this option.",
        _ => "This option is not managed by Crucible."
    };
}

public enum MischiefCategory { General }

/// <summary>Cheat settings: entries bound with the LockedCheat scope, usable by players only where the product's
/// "Mischief"/"Players May Use" switch allows it.</summary>
public static class CyribexMischief
{
    private static readonly ConditionalWeakTable<ConfigEntryBase, object> categories = new ConditionalWeakTable<ConfigEntryBase, object>();

    public static void SetCategory(ConfigEntryBase entry, MischiefCategory category) { categories.Remove(entry); categories.Add(entry, category); }

    public static bool IsCheat(ConfigEntryBase entry, ref MischiefCategory category)
    {
        if (!CyribexConfig.TryGetMetadata(entry, out var metadata) || metadata.Scope != ConfigScope.LockedCheat) return false;
        category = categories.TryGetValue(entry, out var stored) ? (MischiefCategory)stored : MischiefCategory.General;
        return true;
    }

    public static bool AllowsCheat(ConfigEntryBase entry, string productId, MischiefCategory category)
        => Plugin.Session.IsAdmin || PlayersMay(entry);

    public static bool PlayersMay(ConfigEntryBase entry) => Switch(entry)?.Value ?? false;

    public static bool SetPlayersMay(ConfigEntryBase entry, bool value)
    {
        var target = Switch(entry);
        return target != null && CyribexConfig.Amend(target, value).Applied;
    }

    private static ConfigEntry<bool> Switch(ConfigEntryBase entry)
        => entry.ConfigFile.TryGetEntry(new ConfigDefinition("Mischief", "Players May Use"), out ConfigEntry<bool> value) ? value : null;
}
