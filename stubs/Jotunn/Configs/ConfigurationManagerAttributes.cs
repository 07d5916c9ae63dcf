// Stand-in for Jotunn's ConfigurationManagerAttributes: the description tag that marks an entry admin-only (its value
// comes from the server; only an admin may change it) and says whether this player may change it now.
namespace Jotunn.Configs;

public class ConfigurationManagerAttributes
{
    public bool IsAdminOnly { get; set; }
    public bool IsUnlocked => !IsAdminOnly || ZNet.instance == null || ZNet.instance.IsServer() || Managers.SynchronizationManager.Instance.PlayerIsAdmin;
}
