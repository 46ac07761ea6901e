/*
 * Reads one system rulebook with its source sections and rules, and maps them into a bundle DTO;
 * it returns null when no rulebook has the given id. All three queries skip global query filters
 * and change tracking, so rows those filters would hide are exported too. Sections come only from
 * the rulebook's primary source document. Each rule's section id becomes that section's number
 * through a lookup built from those sections.
 */
using System.Text.Json;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Rules;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Services.Rules;

/// <summary>
/// Builds a <see cref="RulebookBundleDto"/> from the database. Read-only.
/// One query for the rulebook row, one for its sections, one for its rules.
/// </summary>
public sealed class RulebookExporter : IRulebookExporter
{
    private readonly IApplicationDbContext _ctx;

    public RulebookExporter(IApplicationDbContext ctx) => _ctx = ctx;

    public async Task<RulebookBundleDto?> ExportAsync(
        Guid systemRulebookId, bool includeRetired, CancellationToken ct)
    {
        var rulebook = await _ctx.SystemRulebooks
            .IgnoreQueryFilters()
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == systemRulebookId, ct);

        if (rulebook is null)
            return null;

        // With no primary source document the section list is empty, which also leaves every
        // rule's PrimarySourceSectionNumber null.
        var sections = rulebook.PrimarySourceDocumentId is { } documentId
            ? await _ctx.RuleSourceSections
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(s => s.RuleSourceDocumentId == documentId)
                .OrderBy(s => s.SortOrder)
                .ToListAsync(ct)
            : new List<RuleSourceSection>();

        var query = _ctx.SystemRules
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(r => r.SystemRulebookId == systemRulebookId);

        // Leaving out retired rules keeps only rows with no EffectiveTo, so a rule with any
        // EffectiveTo value, past or future, is dropped.
        if (!includeRetired)
            query = query.Where(r => r.EffectiveTo == null);

        var rules = await query
            .OrderBy(r => r.RuleNumber)
            .ToListAsync(ct);

        // A rule whose section id is not among these sections maps to a null section number.
        // ToDictionary throws if two sections share an Id.
        var sectionNumberById = sections.ToDictionary(s => s.Id, s => s.SectionNumber);

        return new RulebookBundleDto
        {
            Rulebook = new RulebookMetadataDto
            {
                Citation = rulebook.Citation,
                Country = rulebook.Jurisdiction,
                Flavor = null,
                Publisher = rulebook.Publisher,
                AspectParadigm = rulebook.AspectParadigm.ToString(),
                License = rulebook.License,
                PayloadMode = "full",
            },
            Sections = sections.Select(s => new SectionDto
            {
                SectionNumber = s.SectionNumber,
                Heading = s.Heading,
                BodyText = s.FullText,
                SortOrder = s.SortOrder,
                ParentSectionNumber = null,
            }).ToArray(),
            Rules = rules.Select(r => new RuleDto
            {
                RuleNumber = r.RuleNumber,
                Name = r.Name,
                Description = r.Description,
                TriggerType = r.TriggerType,
                ActionType = r.ActionType,
                PrimarySourceSectionNumber = r.PrimarySourceSectionId is { } sid
                    && sectionNumberById.TryGetValue(sid, out var num) ? num : null,
                ConditionExpressionText = r.ConditionExpressionText,
                ActionParams = ParseActionParams(r.ActionParamsJson),
                EffectiveFrom = r.EffectiveFrom,
                EffectiveTo = r.EffectiveTo,
                Priority = r.Priority,
                AppliesTo = RuleAppliesToDto.FromStorageJson(r.AppliesToJson),
                CaseyMetadataJson = r.CaseyMetadataJson,
            }).ToArray(),
        };
    }

    /// <summary>
    /// Null or whitespace gives null, and malformed JSON such as {bad also gives null instead of
    /// failing the whole export, while {"speed":40} yields an object element.
    /// </summary>
    private static JsonElement? ParseActionParams(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone copies the root out of the document, which is disposed when this block ends;
            // returning the root itself would make later reads fail.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
