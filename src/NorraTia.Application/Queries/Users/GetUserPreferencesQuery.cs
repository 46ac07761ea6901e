using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Users;

/// <summary>
/// Query to retrieve the preferences of the current user.
/// </summary>
public class GetUserPreferencesQuery : IQuery<Domain.ValueObjects.UserPreferences>
{
    /// <summary>
    /// The ID of the user whose preferences to retrieve.
    /// </summary>
    public Guid UserId { get; set; }
}
