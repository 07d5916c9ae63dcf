/*
 * Thread-bound controllers over shared Cyribex services: LoggingTools reads and changes console
 * log filtering and verbosity, ConversionTools lists, previews and applies registered conversions,
 * and DataFileTools reads, validates and writes registered data files. Each controller remembers
 * the managed thread that constructed it, and its Check refuses calls from any other thread. The
 * conversion and data-file controllers hand out plan and document objects tagged with their owner,
 * and later calls re-check that owner and that the registration is still present by reference, so
 * the expected order is list, then preview or read, then apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Almanac.Runtime.Utilities;

public sealed class LoggingTools
{
    /// <summary>
    /// Captured at construction and compared by Check, so the instance must be created on the
    /// thread that will use it.
    /// </summary>
    readonly int thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
    public LogVerbosity Level => CyribexLogging.Policy.Level;
    public IReadOnlyDictionary<string, LogVerbosity> ProductOverrides => CyribexLogging.Policy.Overrides;
    public bool Enabled => CyribexLogging.ConsoleFilter.Enabled;

    public IReadOnlyList<LoggingSource> Sources()
    {
        Check();
        var rules = CyribexLogging.ConsoleFilter.Rules;
        var counts = CyribexLogging.SourceCounters
            .ToDictionary(row => row.Source, row => row, StringComparer.Ordinal);
        // Names come from BepInEx log sources, sources with counters, sources with console rules,
        // and the wildcard; blanks are dropped, duplicates merged ordinally, the wildcard sorted
        // first, the rest ordered case-insensitively, and at most 2,048 kept.
        var names = Logger.Sources.Select(source => source.SourceName)
            .Concat(counts.Keys).Concat(rules.Keys).Append("*")
            .Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal)
            .OrderBy(name => name == "*" ? 0 : 1).ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Take(2_048);
        return names.Select(name =>
        {
            // A source with no counter row leaves observed null, so its written and hidden counts
            // report 0.
            counts.TryGetValue(name, out var observed);
            return new LoggingSource(name, CyribexLogging.ConsoleFilter.LevelFor(name),
                rules.ContainsKey(name), observed?.Written ?? 0, observed?.Hidden ?? 0);
        }).ToArray();
    }

    public void SetLevel(LogVerbosity value)
    {
        Check();
        CyribexLogging.SetLevel(value);
    }

    public void SetProduct(string product, LogVerbosity? value)
    {
        Check();
        // With a level, the override is first tried on a throwaway LogPolicy, so anything
        // SetOverride throws for the name surfaces before the shared setting changes; clearing has
        // nothing to try, so the name is checked directly: blank, over 128 characters, or
        // containing '=', ';', ',', CR, LF or NUL is rejected.
        var probe = new LogPolicy();
        if (value is { } level)
            probe.SetOverride(product, level);
        else if (string.IsNullOrWhiteSpace(product) || product.Length > 128 ||
            product.IndexOfAny(['=', ';', ',', '\r', '\n', '\0']) >= 0)
            throw new ArgumentException("Invalid product name.", nameof(product));
        CyribexLogging.SetProductLevel(product, value);
    }

    public void SetEnabled(bool value)
    {
        Check();
        CyribexLogging.SetConsoleEnabled(value);
    }

    public void SetDisk(bool value)
    {
        Check();
        CyribexLogging.SetFilterDisk(value);
    }

    public void SetSource(string source, ConsoleFilterLevel? value)
    {
        Check();
        // The live rules are round-tripped through their text into a separate ConsoleFilter,
        // edited there, and written back whole, so the shared filter changes only through
        // SetConsoleRules.
        var rules = new ConsoleFilter();
        rules.Load(CyribexLogging.ConsoleFilter.Format());
        if (value is { } level) rules.Set(source, level);
        else rules.Remove(source);
        CyribexLogging.SetConsoleRules(rules.Format());
    }

    public void SetRules(string text)
    {
        Check();
        CyribexLogging.SetConsoleRules(text);
    }

    void Check()
    {
        if (System.Threading.Thread.CurrentThread.ManagedThreadId != thread)
            throw new InvalidOperationException("Logging controls must run on their owning thread.");
    }
}

public sealed class ConversionOption
{
    internal ConversionOption(ConversionRegistration registration, bool available, string notice)
    {
        Registration = registration;
        Available = available;
        StepAsideNotice = notice;
        // Whether the source plugin is loaded is read once from the chainloader here, so an option
        // reflects the moment it was listed.
        SourceInstalled = Chainloader.PluginInfos.ContainsKey(registration.SourceId);
    }

    public ConversionRegistration Registration { get; }
    public bool SourceInstalled { get; }
    public bool Available { get; }
    public string StepAsideNotice { get; }
}

public sealed class ConversionPlan
{
    internal ConversionPlan(ConversionTools owner, ConversionRegistration registration, object preview)
    {
        Owner = owner;
        Registration = registration;
        Preview = preview;
    }

    internal ConversionTools Owner { get; }
    public ConversionRegistration Registration { get; }
    public object Preview { get; }
}

public sealed class ConversionTools
{
    readonly int thread = System.Threading.Thread.CurrentThread.ManagedThreadId;

    public IReadOnlyList<ConversionOption> List()
    {
        Check();
        // Only the first 1,024 registrations are listed; a throwing Available check marks the
        // option unavailable and a throwing step-aside decision leaves the notice empty, so one
        // faulty registration cannot abort the listing.
        return CyribexConversion.Registered.Take(1_024).Select(registration =>
        {
            bool ready;
            try { ready = registration.Available(); }
            catch { ready = false; }
            string notice = "";
            try { notice = CyribexStepAside.Decide(registration.ProductId).Notice; } catch { }
            return new ConversionOption(registration, ready, notice);
        }).ToArray();
    }

    public ConversionPlan Preview(ConversionRegistration registration)
    {
        Check();
        // The registration must still be the same registered instance and report available before
        // its preview is built.
        Current(registration);
        if (!registration.Available()) throw new InvalidOperationException(
            "The registered conversion source is unavailable.");
        return new ConversionPlan(this, registration, registration.Preview());
    }

    public object Apply(ConversionPlan plan, IReadOnlyDictionary<string, string> choices)
    {
        Check();
        // A plan made by another ConversionTools instance is refused, and registration and
        // availability are checked again because they may have changed since the preview.
        if (plan is null || !ReferenceEquals(plan.Owner, this)) throw new ArgumentException(
            "Preview belongs to another conversion controller.", nameof(plan));
        Current(plan.Registration);
        if (!plan.Registration.Available()) throw new InvalidOperationException(
            "The registered conversion source is unavailable.");
        return plan.Registration.Apply(plan.Preview, choices ?? throw new ArgumentNullException(nameof(choices)), true);
    }

    static void Current(ConversionRegistration registration)
    {
        if (registration is null || !CyribexConversion.Registered.Any(
            current => ReferenceEquals(current, registration))) throw new InvalidOperationException(
            "The conversion is no longer registered.");
    }

    void Check()
    {
        if (System.Threading.Thread.CurrentThread.ManagedThreadId != thread) throw new InvalidOperationException(
            "Conversions must run on their owning thread.");
    }
}

public sealed class DataFileDocument
{
    internal DataFileDocument(DataFileTools owner, DataFileRegistration registration, string text)
    {
        Owner = owner;
        Registration = registration;
        Original = text;
    }

    internal DataFileTools Owner { get; }
    public DataFileRegistration Registration { get; }
    public string Original { get; }
}

public sealed class DataFileTools
{
    readonly int thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
    /// <summary>
    /// The limit counts UTF-8 bytes, not characters: 600,000 copies of 'é' are 600,000 chars but
    /// 1,200,000 bytes, so they exceed 1,048,576.
    /// </summary>
    const int MaxBytes = 1_048_576;

    public IReadOnlyList<DataFileRegistration> List()
    {
        Check();
        return CyribexDataFiles.Registered.Take(1_024).ToArray();
    }

    public DataFileDocument Read(DataFileRegistration registration)
    {
        Check();
        Current(registration);
        string text = registration.Read();
        Bounded(text);
        return new DataFileDocument(this, registration, text);
    }

    public IReadOnlyList<string> Validate(DataFileDocument document, string text)
    {
        Check();
        Document(document);
        Bounded(text);
        // A product returning null is treated as an error rather than as no problems.
        return document.Registration.Validate(text) ?? throw new InvalidOperationException(
            "The product returned no validation result.");
    }

    public bool Apply(DataFileDocument document, string text)
    {
        Check();
        Document(document);
        // Any validation message makes Apply return false without writing.
        if (Validate(document, text).Count != 0) return false;
        // The file is read again and compared ordinally with the text captured at Read; if it
        // changed meanwhile the edit is refused, otherwise the product receives both the original
        // and the new text.
        if (!string.Equals(document.Registration.Read(), document.Original, StringComparison.Ordinal))
            throw new InvalidOperationException("The data file changed while it was being edited; reload it first.");
        return document.Registration.Apply(document.Original, text);
    }

    void Document(DataFileDocument document)
    {
        if (document is null || !ReferenceEquals(document.Owner, this)) throw new ArgumentException(
            "Document belongs to another data-file controller.", nameof(document));
        Current(document.Registration);
    }

    static void Current(DataFileRegistration registration)
    {
        if (registration is null || !CyribexDataFiles.Registered.Any(
            current => ReferenceEquals(current, registration))) throw new InvalidOperationException(
            "The data file is no longer registered.");
    }

    static void Bounded(string text)
    {
        // Null text fails the same check as oversized text.
        if (text is null || Encoding.UTF8.GetByteCount(text) > MaxBytes) throw new ArgumentException(
            "Registered text is limited to 1 MiB.", nameof(text));
    }

    void Check()
    {
        if (System.Threading.Thread.CurrentThread.ManagedThreadId != thread) throw new InvalidOperationException(
            "Data-file tools must run on their owning thread.");
    }
}
