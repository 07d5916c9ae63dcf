// Stand-in for Crucible's framework plugin (com.cyribex.crucible): the BepInEx plugin the host loads
// before the products, its readiness flag, the product registry and the session snapshot it keeps.
using System;
using System.Collections.Generic;
using BepInEx;

namespace ZalraRia.Cyribex.Crucible;

[BepInPlugin("com.cyribex.crucible", "Crucible", "0.3.33")]
public sealed class Plugin : BaseUnityPlugin
{
    public static bool IsReady { get; private set; }
    public static ProductServices Services { get; } = new ProductServices();
    public static SessionSnapshot Session => SessionSnapshot.Current();

    // Read by reflection (Almanac's LockResolver): the transport and the server RPC it listens on.
    private readonly Transport transport = new Transport();
    private ConsoleCounter counter;

    private void Awake()
    {
        CyribexLogging.Attach(Config);
        counter = new ConsoleCounter();
        BepInEx.Logging.Logger.Listeners.Add(counter);
        IsReady = true;
    }

    private void Update()
    {
        var net = ZNet.instance;
        transport.presenceRpc = net != null && !net.IsServer() ? net.GetServerRPC() : null;
    }

    private void OnDestroy()
    {
        IsReady = false;
        if (counter != null) BepInEx.Logging.Logger.Listeners.Remove(counter);
        counter = null;
    }

    private sealed class Transport { internal ZRpc presenceRpc; }
}

public enum MultiplayerPolicy { LocalOnly }

/// <summary>What a product tells Crucible about itself when it registers.</summary>
public sealed class ProductMetadata(string id, string name, Version version, Version protocol, Version minimumProtocol,
    MultiplayerPolicy multiplayer, string icon)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public Version Version { get; } = version;
    public Version Protocol { get; } = protocol;
    public Version MinimumProtocol { get; } = minimumProtocol;
    public MultiplayerPolicy Multiplayer { get; } = multiplayer;
    public string Icon { get; } = icon;
}

/// <summary>The registered products; one registration per product id.</summary>
public sealed class ProductServices
{
    private readonly List<ProductRegistration> products = new List<ProductRegistration>();
    public IReadOnlyList<ProductRegistration> Products => products.ToArray();

    public ProductRegistration Register(ProductMetadata metadata)
    {
        if (metadata == null || string.IsNullOrEmpty(metadata.Id)) throw new ArgumentException("A product needs an id.", nameof(metadata));
        if (!Plugin.IsReady) throw new InvalidOperationException("Crucible is not ready.");
        if (products.Exists(product => product.Metadata.Id == metadata.Id))
            throw new InvalidOperationException("Product " + metadata.Id + " is already registered.");
        var registration = new ProductRegistration(metadata, products);
        products.Add(registration);
        return registration;
    }
}

public sealed class ProductRegistration : IDisposable
{
    private List<ProductRegistration> owner;
    internal ProductRegistration(ProductMetadata metadata, List<ProductRegistration> owner) { Metadata = metadata; this.owner = owner; }
    public ProductMetadata Metadata { get; }
    public void Dispose() { owner?.Remove(this); owner = null; }
}
