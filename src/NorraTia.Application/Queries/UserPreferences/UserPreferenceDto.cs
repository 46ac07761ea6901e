/*
 * Immutable preference record whose selected organization may be null.
 */
namespace NorraTia.Application.Queries.UserPreferences;

public record UserPreferenceDto
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid? SelectedOrganizationId { get; init; }
}
