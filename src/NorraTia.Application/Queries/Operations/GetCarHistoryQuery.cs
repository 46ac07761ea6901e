using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query for retrieving switchlist history for a specific car.
/// </summary>
public class GetCarHistoryQuery : IQuery<GetCarHistoryResult>
{
    public Guid CarCardId { get; set; }
    /// <summary>
    /// Caps the number of history entries returned, 50 by default.
    /// </summary>
    public int MaxEntries { get; set; } = 50;
}
