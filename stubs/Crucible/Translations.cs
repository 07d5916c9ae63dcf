// Stand-in for Crucible's translations: a product registers its language files (JSON objects of key -> text),
// and looks keys up in the game's language, falling back to English and then to the key itself.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible;

public static class CyribexLanguages
{
    /// <summary>The game's language names, as its language setting spells them.</summary>
    public static IReadOnlyList<string> Supported { get; } = new[]
    {
        "English", "Swedish", "French", "German", "Spanish", "Italian", "Dutch", "Polish", "Portuguese_Brazilian",
        "Portuguese_European", "Russian", "Ukrainian", "Czech", "Danish", "Finnish", "Norwegian", "Turkish", "Japanese",
        "Korean", "Chinese", "Chinese_Trad"
    };
}

/// <summary>A product's language files: language name -> JSON text.</summary>
public sealed class ProductTranslations(string product, IReadOnlyDictionary<string, string> files)
{
    public string Product { get; } = product;
    public IReadOnlyDictionary<string, string> Files { get; } = files;
}

public sealed class CyribexTranslations : IDisposable
{
    private readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    private string language;

    private CyribexTranslations(BepInPlugin owner) { Owner = owner; language = GameLanguage(); }

    public BepInPlugin Owner { get; }

    public static CyribexTranslations Register(BepInPlugin owner, ProductTranslations translations, ManualLogSource log = null)
    {
        var catalog = new CyribexTranslations(owner);
        foreach (var file in translations.Files)
        {
            try
            {
                if (MiniJson.Parse(file.Value) is not Dictionary<string, object> root) throw new FormatException("A language file is a JSON object.");
                var table = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var pair in root) if (pair.Value is string text) table[pair.Key] = text;
                catalog.tables[file.Key] = table;
            }
            catch (FormatException error) { log?.LogWarning(translations.Product + " " + file.Key + " translations skipped: " + error.Message); }
        }
        return catalog;
    }

    /// <summary>The game's selected language; English when the game has none yet.</summary>
    public static string GameLanguage() => Localization.instance?.GetSelectedLanguage() is { Length: > 0 } name ? name : "English";

    public string Text(string key)
    {
        if (key == null) return null;
        if (tables.TryGetValue(language, out var table) && table.TryGetValue(key, out var text)) return text;
        return tables.TryGetValue("English", out table) && table.TryGetValue(key, out text) ? text : key;
    }

    /// <summary>Follows a change of the game's language.</summary>
    public void Update() => language = GameLanguage();

    public void Dispose() => tables.Clear();
}
