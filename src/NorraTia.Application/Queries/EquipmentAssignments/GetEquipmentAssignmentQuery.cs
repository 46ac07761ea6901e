using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.EquipmentAssignments;

/// <summary>
/// Query to retrieve a equipment assignment by ID
/// </summary>
public class GetEquipmentAssignmentQuery : IQuery<GetEquipmentAssignmentResult>
{
    /// <summary>
    /// Equipment assignment ID
    /// </summary>
    public Guid AssignmentId { get; set; }
}

/// <summary>
/// Result for equipment assignment retrieval
/// </summary>
public class GetEquipmentAssignmentResult
{
    /// <summary>
    /// Indicates whether the assignment was retrieved successfully
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// The retrieved assignment
    /// </summary>
    public LayoutEquipmentAssignmentDto? Assignment { get; set; }

    /// <summary>
    /// Error message if retrieval failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}
