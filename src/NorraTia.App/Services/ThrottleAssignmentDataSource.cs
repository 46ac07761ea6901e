/*
 * Immutable view records for a throttle assignment board: current assignments, a suggested virtual
 * address, unassigned activity values and selectable consists, plus an assign request and its
 * result.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.App.Services;

public sealed record ThrottleAssignmentBoardView(
    IReadOnlyList<ThrottleAssignmentView> Assignments,
    int SuggestedVirtualAddress,
    IReadOnlyList<int> UnassignedActivity,
    IReadOnlyList<ConsistOptionView> Consists);

/// <summary>
/// TrainId and LeadDccAddress default to null, so an assignment can be built without them.
/// </summary>
public sealed record ThrottleAssignmentView(
    int VirtualAddress,
    string ConsistId,
    string TrainName,
    string CabDisplayName,
    Guid? TrainId = null,
    int? LeadDccAddress = null);

public sealed record ConsistOptionView(
    string ConsistId,
    string TrainName,
    int VirtualAddress);

public sealed record AssignThrottleRequest(
    int VirtualAddress,
    string ConsistId,
    string TrainName,
    string CabDisplayName);

/// <summary>
/// The virtual address and a reason are returned whether or not the request was accepted.
/// </summary>
public sealed record AssignThrottleResultView(bool Accepted, int VirtualAddress, string Reason);
