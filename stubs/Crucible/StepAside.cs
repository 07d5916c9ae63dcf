// Stand-in for Crucible's step-aside service: a product declares which of its parts (or the whole product)
// stay off while another mod covering them is installed; reports list what stepped aside, on whose account.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;

namespace ZalraRia.Cyribex.Crucible;

public sealed class StepAsideSource(string guid, string name)
{
    public string Guid { get; } = guid;
    public string Name { get; } = name;
}

public sealed class StepAsideReport(string productId, string productName, string moduleId, string moduleName, StepAsideSource source)
{
    public string ProductId { get; } = productId;
    public string ProductName { get; } = productName;
    /// <summary>Empty when the whole product stepped aside.</summary>
    public string ModuleId { get; } = moduleId;
    public string ModuleName { get; } = moduleName;
    public bool WholeProduct => ModuleId.Length == 0;
    public StepAsideSource Source { get; } = source;
}

public sealed class StepAsideDecision(IReadOnlyList<StepAsideReport> reports)
{
    public IReadOnlyList<StepAsideReport> Reports { get; } = reports;
    public bool WholeProduct => Reports.Any(report => report.WholeProduct);
    /// <summary>A short note of what stays off, or "" when nothing does.</summary>
    public string Notice => Reports.Count == 0 ? "" : "(" + string.Join("; ", Reports.Select(report =>
        (report.WholeProduct ? "off" : report.ModuleName + " off") + ": " + report.Source.Name + " is installed")) + ")";
}

public static class CyribexStepAside
{
    private sealed class Declaration { internal string ProductId, ProductName, ModuleId, ModuleName, SourceGuid, SourceName; }
    private static readonly List<Declaration> declared = new List<Declaration>();

    /// <summary>The product (moduleId "" for all of it) steps aside while the plugin sourceGuid is installed.</summary>
    public static IDisposable Declare(string productId, string productName, string moduleId, string moduleName, string sourceGuid, string sourceName)
    {
        var declaration = new Declaration { ProductId = productId, ProductName = productName, ModuleId = moduleId ?? "", ModuleName = moduleName ?? "", SourceGuid = sourceGuid, SourceName = sourceName };
        declared.Add(declaration);
        return new Registered(() => declared.Remove(declaration));
    }

    public static IReadOnlyList<StepAsideReport> Reports()
        => declared.Where(item => Chainloader.PluginInfos.ContainsKey(item.SourceGuid)).Select(item => new StepAsideReport(item.ProductId, item.ProductName,
            item.ModuleId, item.ModuleName, new StepAsideSource(item.SourceGuid, Chainloader.PluginInfos[item.SourceGuid].Metadata?.Name ?? item.SourceName))).ToArray();

    public static StepAsideDecision Decide(string productId) => new StepAsideDecision(Reports().Where(report => report.ProductId == productId).ToArray());
}
