using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Operations;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query to get complete train consist with car details
/// </summary>
public class GetTrainConsistQuery : IQuery<GetTrainConsistResult>
{
    /// <summary>
    /// Train ID to get consist for
    /// </summary>
    public Guid TrainId { get; set; }

    /// <summary>
    /// Railroad layout ID (required, for consistency and cache scope)
    /// </summary>
    public Guid LayoutId { get; set; }
}

/// <summary>
/// Result of GetTrainConsistQuery with full consist details
/// </summary>
public class GetTrainConsistResult
{
    /// <summary>
    /// Whether the query succeeded
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if Success is false
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Train name
    /// </summary>
    public string TrainName { get; set; } = string.Empty;

    /// <summary>
    /// Total physical length in feet
    /// </summary>
    public decimal TotalLengthFeet { get; set; }

    /// <summary>
    /// Total weight in pounds
    /// </summary>
    public int TotalWeightLbs { get; set; }

    /// <summary>
    /// Total tonnage in short tons
    /// </summary>
    public decimal TotalTonnage { get; set; }

    /// <summary>
    /// Total car count
    /// </summary>
    public int TotalCars { get; set; }

    /// <summary>
    /// Ordered list of consist entries with car and equipment details
    /// </summary>
    public List<ConsistEntryDto> Cars { get; set; } = new();
}
