using ZalraRia.Almanac.Attributes;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Almanac.Runtime.UI;

internal static class SettingsVisibility
{
    // On a product page Simple rows always show and other tiers need Advanced
    // or a search match; Server rows show only off the product page with
    // Advanced on. Tiered products hide Advanced rows until Advanced is on or
    // a search matches.
    internal static bool Shows(SettingTier tier, bool tiered, EntryAttributes attributes, bool productPage, bool advanced, bool searchMatch, bool allEntriesAdvanced = false)
    {
        // The attribute-level decision comes first. If it hides the row, no tier, Advanced setting
        // or search match can bring it back.
        if (Presentation.Decide(attributes, advanced, searchMatch, false) != Visibility.Shown) return false;
        // When every entry counts as advanced, nothing shows without
        // Advanced on or a search match.
        if (allEntriesAdvanced && !advanced && !searchMatch) return false;
        // Server is tested before the search rule below, so a search match never reveals a Server
        // row.
        if (tier == SettingTier.Server) return !productPage && advanced;
        if (tiered && tier == SettingTier.Advanced && !advanced && !searchMatch) return false;
        return (!productPage || tier == SettingTier.Simple) || advanced || searchMatch;
    }
}
