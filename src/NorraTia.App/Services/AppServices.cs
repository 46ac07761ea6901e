/*
 * Immutable records describe an operations session's participants, activity entries, train and
 * layout state, and organizations, and PlatformInfo reports the running operating system.
 * PlatformInfo does not cache; each property calls OperatingSystem when read.
 */
using NorraTia.App.TrackEditor.Services;
using NorraTia.Domain.Entities;
using NorraTia.RailCommand.Abstractions;

namespace NorraTia.App.Services;

public sealed record OpsParticipant(Guid Id, string DisplayName, string ParticipantType, string AuthorityLevel);

public sealed record OpsSessionActivity(string Kind, string Message, DateTimeOffset TimestampUtc);

/// <summary>
/// BlockId is nullable, so a train can be in no block.
/// </summary>
public sealed record OpsTrainState(
    Guid TrainId,
    string Name,
    int Speed,
    string Direction,
    Guid? BlockId);

public sealed record OpsLayoutState(
    IReadOnlyDictionary<Guid, string> TurnoutPositions,
    IReadOnlyDictionary<Guid, bool> BlockOccupancy,
    IReadOnlyDictionary<Guid, string> SignalAspects,
    IReadOnlyList<OpsTrainState> Trains)
{
    /// <summary>
    /// One shared instance exposes its empty dictionaries and array only through read-only
    /// interfaces.
    /// </summary>
    public static OpsLayoutState Empty { get; } = new(
        new Dictionary<Guid, string>(),
        new Dictionary<Guid, bool>(),
        new Dictionary<Guid, string>(),
        Array.Empty<OpsTrainState>());
}

public sealed record OrganizationInfo(
    Guid Id,
    string Name,
    string RoleLabel,
    string PlanLabel,
    bool IsHome);

public sealed class PlatformInfo : IPlatformInfo
{
    public bool IsMacOS => OperatingSystem.IsMacOS();
    public bool IsWindows => OperatingSystem.IsWindows();
    public bool IsLinux => OperatingSystem.IsLinux();
    public bool IsMobile => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();
    /// <summary>
    /// Any OS other than Android or iOS counts as desktop, even one none of the three flags above
    /// reports.
    /// </summary>
    public bool IsDesktop => !IsMobile;
}
