/*
 * Parameterless query asking for the list of rulebook bundle items.
 */
using NorraTia.Application.DTOs.Rules;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Rules;

public sealed record ListRulebookBundlesQuery() : IQuery<IReadOnlyList<RulebookBundleListItem>>;
