/*
 * Query object naming a target page, answered with that page's column preferences.
 */
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.UserPreferences;

public record GetColumnPreferencesQuery(string TargetPage) : IQuery<IEnumerable<UserColumnPreferenceDto>>;
