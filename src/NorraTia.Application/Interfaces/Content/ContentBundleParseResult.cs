/*
 * Pairs a parsed content envelope with its issues. IsValid needs an envelope and no Error-severity
 * issue.
 */
using NorraTia.Domain.Models.Content;

namespace NorraTia.Application.Interfaces.Content;

public sealed record ContentBundleParseResult(
    ContentEnvelope? Envelope,
    IReadOnlyList<ContentParseIssue> Issues)
{
    public bool IsValid => Envelope is not null && !Issues.Any(i => i.Severity == ContentParseSeverity.Error);
}
