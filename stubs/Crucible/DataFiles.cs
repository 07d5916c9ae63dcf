// Stand-in for Crucible's data files: a product registers a data file it owns (path, validation, reload);
// editors read it, validate new text, and apply it only while the file still holds what they read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

public sealed class DataFileRegistration(string productId, string name, string path,
    Func<string, IReadOnlyList<string>> validate = null, Action<string> applied = null)
{
    public string ProductId { get; } = productId;
    public string Name { get; } = name;
    public string Path { get; } = path;

    public string Read() => File.Exists(Path) ? File.ReadAllText(Path) : "";

    /// <summary>The product's complaints about the text; empty when it accepts it.</summary>
    public IReadOnlyList<string> Validate(string text) => validate?.Invoke(text) ?? Array.Empty<string>();

    /// <summary>Writes text over original (temporary file, then replace) and lets the product reload it.</summary>
    public bool Apply(string original, string text)
    {
        if (!string.Equals(Read(), original, StringComparison.Ordinal) || Validate(text).Count != 0) return false;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path)));
        string temporary = Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, text);
            if (File.Exists(Path)) File.Replace(temporary, Path, null); else File.Move(temporary, Path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        applied?.Invoke(text);
        return true;
    }
}

public static class CyribexDataFiles
{
    private static readonly List<DataFileRegistration> registered = new List<DataFileRegistration>();
    public static IReadOnlyList<DataFileRegistration> Registered => registered.ToArray();

    public static IDisposable Register(DataFileRegistration registration)
    {
        if (registered.Any(item => item.ProductId == registration.ProductId && item.Name == registration.Name))
            throw new InvalidOperationException("Data file " + registration.Name + " is already registered.");
        registered.Add(registration);
        return new Registered(() => registered.Remove(registration));
    }
}
