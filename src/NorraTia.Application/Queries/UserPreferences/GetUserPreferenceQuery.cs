using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.UserPreferences;

/// <summary>
/// Query to get user preferences
/// </summary>
public record GetUserPreferenceQuery(
    Guid UserId
) : IQuery<UserPreferenceDto>;
