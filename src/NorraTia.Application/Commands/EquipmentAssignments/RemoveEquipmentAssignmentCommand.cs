using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.EquipmentAssignments;

/// <summary>
/// Removes an equipment assignment from a layout
/// </summary>
public class RemoveEquipmentAssignmentCommand : ICommand<RemoveEquipmentAssignmentResult>
{
    /// <summary>
    /// The assignment must belong to the current tenant and must not already be deleted.
    /// </summary>
    public Guid AssignmentId { get; set; }
}

public class RemoveEquipmentAssignmentResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
