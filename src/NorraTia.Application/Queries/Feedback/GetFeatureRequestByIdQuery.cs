using NorraTia.Application.DTOs.Feedback;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Query to get a specific feature request by ID
/// </summary>
public class GetFeatureRequestByIdQuery : IQuery<GetFeatureRequestByIdResult>
{
    /// <summary>
    /// Feature request ID
    /// </summary>
    public Guid FeatureRequestId { get; set; }

    /// <summary>
    /// User ID (for checking if current user has voted, and for private visibility checks)
    /// </summary>
    public Guid? UserId { get; set; }

    /// <summary>
    /// Include comments
    /// </summary>
    public bool IncludeComments { get; set; } = true;

    /// <summary>
    /// Include top voters
    /// </summary>
    public bool IncludeTopVoters { get; set; } = true;
}

/// <summary>
/// Result of getting feature request by ID
/// </summary>
public class GetFeatureRequestByIdResult
{
    /// <summary>
    /// Was the operation successful
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Error message if not successful
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Feature request detail
    /// </summary>
    public FeatureRequestDetailDto? FeatureRequest { get; set; }
}
