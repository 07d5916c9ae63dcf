// Stand-in for Crucible's setting tiers: a registry a product fills with the tier of each of its settings
// (Simple on its everyday page, Advanced, Server, FileOnly) and the companion products shown on its page.
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible;

public enum SettingTier { Simple, Advanced, Server, FileOnly }

public sealed class ProductTiers
{
    private readonly Dictionary<string, SettingTier> tiers = new Dictionary<string, SettingTier>(StringComparer.Ordinal);
    internal readonly HashSet<string> Companions = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>True once the product declared any tier or companion.</summary>
    public bool Declared { get; private set; }
    public SettingTier Default { get; set; } = SettingTier.Simple;

    public ProductTiers Set(string section, string key, SettingTier tier) { tiers[section + "\n" + key] = tier; Declared = true; return this; }
    public ProductTiers Companion(string productId) { Companions.Add(productId); Declared = true; return this; }
    public SettingTier Tier(string section, string key) => tiers.TryGetValue(section + "\n" + key, out var tier) ? tier : Default;
}

public static class SettingTiers
{
    private static readonly Dictionary<string, ProductTiers> products = new Dictionary<string, ProductTiers>(StringComparer.Ordinal);

    public static ProductTiers For(string productId)
    {
        if (!products.TryGetValue(productId, out var tiers)) products[productId] = tiers = new ProductTiers();
        return tiers;
    }

    public static SettingTier Tier(string productId, string section, string key) => For(productId).Tier(section, key);
}

public static class SettingTierRules
{
    /// <summary>Is other a companion shown on product's page?</summary>
    public static bool Companion(string product, string other)
        => product != other && SettingTiers.For(product).Companions.Contains(other);

    /// <summary>Fold host-owned settings into a read-only group for a remote player who is not an admin.</summary>
    public static bool CollapseHostOwned(SessionRole role, bool isAdmin, ConfigScope? scope)
        => role == SessionRole.RemoteClient && !isAdmin && scope is { } value && value != ConfigScope.Local;
}
