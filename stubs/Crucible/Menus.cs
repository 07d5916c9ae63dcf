// Stand-in for Crucible's menus: the registry of product menu actions (CyribexMenu), the actions of one product
// and their tips, the game menu's "Mod settings" list handler (CyribexMenuSettings), and the return to a caller
// once an opened feature closes (CyribexMenuReturn, CyribexPauseMenu).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

public sealed class MenuChoice
{
    internal MenuChoice(string id, Func<string> caption, Action open, Func<string, string> tip, int order)
    { Id = id; CaptionSource = caption; Open = open; Tip = tip; Order = order; }
    public string Id { get; }
    public string Caption => CaptionSource?.Invoke() ?? Id;
    public int Order { get; }
    internal Func<string> CaptionSource { get; }
    internal Action Open { get; }
    internal Func<string, string> Tip { get; }
}

public sealed class MenuRegistry
{
    private readonly List<MenuChoice> choices = new List<MenuChoice>();

    internal IDisposable Add(MenuChoice choice)
    {
        if (choices.Any(item => item.Id == choice.Id)) throw new InvalidOperationException("Menu action " + choice.Id + " is already registered.");
        choices.Add(choice);
        return new Registered(() => choices.Remove(choice));
    }

    /// <summary>The registered actions, by order then id.</summary>
    public IReadOnlyList<MenuChoice> Choices() => choices.OrderBy(choice => choice.Order).ThenBy(choice => choice.Id, StringComparer.Ordinal).ToArray();

    public bool Open(string id)
    {
        var choice = choices.FirstOrDefault(item => item.Id == id);
        if (choice == null) return false;
        choice.Open();
        return true;
    }

    internal MenuChoice Find(string id) => choices.FirstOrDefault(item => item.Id == id);
}

public static class CyribexMenu
{
    public static MenuRegistry Registry { get; } = new MenuRegistry();

    /// <summary>Registers a menu action; its id is the product's short name or "product.feature".</summary>
    public static IDisposable Register(string id, Func<string> caption, Action open, Func<string, string> tip = null, int order = 0)
        => Registry.Add(new MenuChoice(id ?? throw new ArgumentNullException(nameof(id)), caption, open ?? throw new ArgumentNullException(nameof(open)), tip, order));
}

public static class CyribexMenuProducts
{
    /// <summary>The actions of one product (short name, as in com.cyribex.&lt;product&gt;).</summary>
    public static IEnumerable<MenuChoice> Actions(string product, IEnumerable<MenuChoice> choices)
        => choices.Where(choice => choice.Id == product || choice.Id.StartsWith(product + ".", StringComparison.Ordinal));
}

public static class CyribexMenuTips
{
    public static string ActionText(string id, string language) => CyribexMenu.Registry.Find(id)?.Tip?.Invoke(language) ?? "";
}

/// <summary>The game menu's "Mod settings" list: one handler (Almanac) opens a product's page.</summary>
public static class CyribexMenuSettings
{
    private static (Func<string, bool> CanOpen, Action<string> Open)? handler;

    public static IDisposable Register(Func<string, bool> canOpen, Action<string> open)
    {
        if (handler != null) throw new InvalidOperationException("A Mod settings handler is already registered.");
        var own = (canOpen, open);
        handler = own;
        return new Registered(() => { if (handler.Equals(own)) handler = null; });
    }

    /// <summary>The registered products the handler can open, as the menu lists them.</summary>
    public static IReadOnlyList<ProductMetadata> Products()
        => handler is { } current ? Plugin.Services.Products.Select(product => product.Metadata).Where(product => current.CanOpen(product.Id)).ToArray() : Array.Empty<ProductMetadata>();

    public static bool Open(string productId)
    {
        if (handler is not { } current || !current.CanOpen(productId)) return false;
        current.Open(productId);
        return true;
    }
}

public enum CyribexMenuReturnAction { None, RestoreAbandoned, RestoreCompleted }

/// <summary>Returns to the caller once a feature it opened has closed, or when the feature never opened.</summary>
public sealed class CyribexMenuReturn
{
    private const float OpenWait = 1f;
    private float chosen;
    private bool opened;
    public bool Pending { get; private set; }

    public void Chosen(float now) { chosen = now; opened = false; Pending = true; }
    public void Clear() { Pending = false; opened = false; }

    public CyribexMenuReturnAction Tick(float now, bool anyOpen)
    {
        if (!Pending) return CyribexMenuReturnAction.None;
        if (anyOpen) { opened = true; return CyribexMenuReturnAction.None; }
        if (!opened && now - chosen < OpenWait) return CyribexMenuReturnAction.None;
        Pending = false;
        return opened ? CyribexMenuReturnAction.RestoreCompleted : CyribexMenuReturnAction.RestoreAbandoned;
    }

    /// <summary>Holds back the pause menu's own return while the caller restores itself.</summary>
    public sealed class Suspension : IDisposable
    {
        internal Suspension() { }
        public bool IsCurrent => ReferenceEquals(CyribexPauseMenu.Current, this);
        public float? ResumedAt { get; private set; }
        public void Resume(float now) { if (IsCurrent) ResumedAt = now; }
        public void Dispose() { if (IsCurrent) CyribexPauseMenu.Current = null; }
    }
}

public static class CyribexPauseMenu
{
    internal static CyribexMenuReturn.Suspension Current;
    /// <summary>True while a suspension holds the pause menu's return back.</summary>
    public static bool ReturnSuspended => Current != null && Current.ResumedAt == null;
    public static CyribexMenuReturn.Suspension SuspendReturn() => Current = new CyribexMenuReturn.Suspension();
}
