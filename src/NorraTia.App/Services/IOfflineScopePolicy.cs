namespace NorraTia.App.Services;

/// <summary>Per-role offline authority.</summary>
public interface IOfflineScopePolicy
{
    /// <summary>
    /// The role arrives as a plain string, such as "conductor".
    /// </summary>
    OfflineTier GetTier(string role);

    /// <summary>True for roles allowed to operate via briefcase (conductor, trainmaster, mechanic).</summary>
    bool CanOperateOffline(string role);

    /// <summary>True when a role may view embedded offline content at all (excludes absent-kind admin/rider).</summary>
    bool CanViewOffline(string role);
}

/// <summary>How much a role may do without a server connection.</summary>
public enum OfflineTier
{
    /// <summary>
    /// Declared from the most to the least offline authority.
    /// </summary>
    FullOffline,
    EmbeddedWebOffline,
    ReadOnlySnapshot,
    OnlineOnly,
    Full = FullOffline,
    Limited = EmbeddedWebOffline,
    ReviewOnly = ReadOnlySnapshot,
    None = OnlineOnly,
}
