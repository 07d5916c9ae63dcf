// Stand-in for Charter, the sync library embedded in Cyribex products (here in Burrow: namespace
// ZalraRia.Burrow.Embedded.Charter). A Charter's ledger holds clauses: entries the server owns, and local ones each
// player owns. On joining a server a Receiver binds to the server connection; a second later (each way takes half a
// second) the server pushes its values (AuthorToml, PushCount). A player who may amend (host or admin) sends a
// changed server value to the server, which pushes it back; that round trip takes a second too.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ZalraRia.Burrow.Embedded.Charter;

/// <summary>The live Charters of this product, and the frame hook that carries their server messages.</summary>
public sealed class GameHooks : MonoBehaviour
{
    internal static readonly List<Charter> charters = new List<Charter>();
    private static GameHooks instance;
    private readonly List<(float Due, Action Arrive)> inbox = new List<(float, Action)>();

    internal static void Register(Charter charter)
    {
        charters.Add(charter);
        if (instance == null) instance = new GameObject("Charter").AddComponent<GameHooks>();
    }

    internal static void Send(Action arrive) => instance.inbox.Add((Time.unscaledTime + .5f, arrive));

    private void Update()
    {
        foreach (var charter in charters.ToArray()) charter.Watch();
        foreach (var message in inbox.FindAll(m => m.Due <= Time.unscaledTime)) { inbox.Remove(message); message.Arrive(); }
    }
}

public sealed class Clause
{
    internal Clause(ConfigEntryBase entry, bool local) { Entry = entry; Local = local; }
    public ConfigEntryBase Entry { get; }
    public bool Local { get; }
    /// <summary>The value the server last pushed, as TOML text.</summary>
    public string AuthorToml { get; internal set; }
}

public sealed class Ledger
{
    private readonly List<Clause> clauses = new List<Clause>();
    public IEnumerable<Clause> Clauses => clauses;

    public void Add(ConfigEntryBase entry, bool local) => clauses.Add(new Clause(entry, local));
}

/// <summary>This client's end of one server connection: the connection and how many pushes it received.</summary>
public sealed class Receiver
{
    internal Receiver(ZRpc rpc) { Rpc = rpc; }
    public ZRpc Rpc { get; }
    public int PushCount { get; private set; }

    internal void Push(IEnumerable<Clause> clauses)
    {
        foreach (var clause in clauses.Where(c => !c.Local)) clause.AuthorToml = TomlTypeConverter.ConvertToString(clause.Entry.BoxedValue, clause.Entry.SettingType);
        PushCount++;
    }
}

public sealed class Charter : IDisposable
{
    public Charter(string guid)
    {
        Guid = guid;
        GameHooks.Register(this);
    }

    public string Guid { get; }
    public Ledger Ledger { get; } = new Ledger();
    public Receiver Receiver { get; private set; }
    /// <summary>The server runs this Charter: bound once a Receiver joined it.</summary>
    public bool IsBound => Receiver != null;
    /// <summary>This player may change the server's values: the host, or an admin on a server.</summary>
    public bool MayAmend => ZNet.instance == null || ZNet.instance.LocalPlayerIsAdminOrHost();
    private readonly HashSet<ConfigFile> watched = new HashSet<ConfigFile>();

    internal void Watch()
    {
        var net = ZNet.instance;
        var rpc = net != null && !net.IsServer() ? net.GetServerRPC() : null;
        if (rpc == Receiver?.Rpc) return;
        Receiver = rpc == null ? null : new Receiver(rpc);
        var receiver = Receiver;
        if (receiver != null) GameHooks.Send(() => GameHooks.Send(() => Arrive(receiver)));
        foreach (var file in Ledger.Clauses.Select(c => c.Entry.ConfigFile).Where(watched.Add)) file.SettingChanged += Changed;
    }

    private void Changed(object sender, SettingChangedEventArgs args)
    {
        var receiver = Receiver;
        if (receiver == null || !MayAmend || !Ledger.Clauses.Any(c => !c.Local && c.Entry == args.ChangedSetting)) return;
        GameHooks.Send(() => GameHooks.Send(() => Arrive(receiver)));
    }

    private void Arrive(Receiver receiver)
    {
        if (receiver == Receiver && receiver.Rpc.IsConnected()) receiver.Push(Ledger.Clauses);
    }

    public void Dispose()
    {
        GameHooks.charters.Remove(this);
        foreach (var file in watched) file.SettingChanged -= Changed;
    }
}
