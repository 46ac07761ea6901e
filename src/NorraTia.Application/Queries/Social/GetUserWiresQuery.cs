namespace NorraTia.Application.Queries.Social;

/// <summary>
/// Query to get wires for a specific user (activity feed)
/// </summary>
public class GetUserWiresQuery
{
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    public int Skip { get; set; }
    /// <summary>
    /// Page size when the caller sets none; Skip and Take are passed to the database as given.
    /// </summary>
    public int Take { get; set; } = 20;
}
