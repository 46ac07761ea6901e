/*
 * Moves system rulebooks between organizations as a versioned JSON envelope. The exporter fetches
 * the rulebook's non-retired rules from the bundle exporter and stores each whole rule as a
 * payload beside its number, chapter and name. The importer first builds a preview: parse, version
 * check, per-rule validation, duplicate rule numbers, a name conflict within the current
 * organization and a rule count mismatch. Import proceeds only when parsing succeeds and there are
 * no validation errors and no conflict; a count mismatch is only a warning and does not block it.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Rules;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Rules.Parsing;
using NorraTia.Application.Services.Rules;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.RulebookEngine.Sharing;

/// <summary>
/// Outcome of an import: the new rulebook and its rule count, or the preview that stopped it.
/// </summary>
public sealed record RulebookImportResult(bool Succeeded, Guid? SystemRulebookId, int RulesImported, RulebookImportPreview Preview);

/// <summary>
/// Wraps a system rulebook's current rules (the bundle rule shape as each payload) in a version-1
/// envelope.
/// </summary>
public sealed class RulebookExporter : IRulebookExporter
{
    /// <summary>
    /// The importer rejects any other version number, so changing this value makes existing exports
    /// unreadable by this importer.
    /// </summary>
    public const int FormatVersion = 1;
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Qualified to tell the bundle exporter apart from this class's own interface of the same
    /// name.
    /// </summary>
    private readonly Interfaces.IRulebookExporter _bundleExporter;
    private readonly ICurrentUserService _currentUser;

    public RulebookExporter(IApplicationDbContext context, Interfaces.IRulebookExporter bundleExporter, ICurrentUserService currentUser)
    {
        _context = context;
        _bundleExporter = bundleExporter;
        _currentUser = currentUser;
    }

    public async Task<RulebookExportEnvelope> ExportSystemRulebookAsync(Guid systemRulebookId, CancellationToken ct)
    {
        var rulebook = await _context.SystemRulebooks.AsNoTracking().FirstOrDefaultAsync(r => r.Id == systemRulebookId, ct)
            ?? throw new InvalidOperationException($"System rulebook {systemRulebookId} not found");
        var bundle = await _bundleExporter.ExportAsync(systemRulebookId, includeRetired: false, ct);
        var rules = bundle.Rules.Select(r => new RolloutRule
        {
            RuleNumber = r.RuleNumber,
            ChapterNumber = r.RuleNumber.Split('.')[0],
            Name = r.Name ?? r.RuleNumber,
            Payload = JsonSerializer.SerializeToElement(r),
        }).ToList();
        return new RulebookExportEnvelope
        {
            FormatVersion = FormatVersion,
            ExportedAt = DateTimeOffset.UtcNow,
            ExportedBy = _currentUser.Email ?? _currentUser.UserId.ToString(),
            SourceOfTruth = rulebook.Citation,
            Chapter = rulebook.Name,
            RuleCount = rules.Count,
            Rules = rules,
        };
    }

    public string Serialize(RulebookExportEnvelope envelope) =>
        JsonSerializer.Serialize(envelope, new JsonSerializerOptions { WriteIndented = true });
}

/// <summary>
/// Reads an envelope back: the preview checks the version, each rule payload, and whether the
/// organization already holds a rulebook of that chapter; the import creates a new rulebook of
/// the chapter with the envelope's rules, and only from a clean preview.
/// </summary>
public sealed class RulebookImporter : IRulebookImporter
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly ExpressionParser _parser;

    public RulebookImporter(IApplicationDbContext context, ICurrentUserService currentUser, ExpressionParser parser)
    {
        _context = context;
        _currentUser = currentUser;
        _parser = parser;
    }

    public async Task<RulebookImportPreview> PreviewAsync(string json, CancellationToken ct)
    {
        RulebookExportEnvelope? envelope;
        try
        {
            // Malformed JSON becomes a failed preview instead of an exception; the literal JSON
            // null yields a null envelope, reported as "Empty document."
            envelope = JsonSerializer.Deserialize<RulebookExportEnvelope>(json);
        }
        catch (JsonException ex)
        {
            return new RulebookImportPreview { ParseSucceeded = false, ParseError = ex.Message };
        }
        if (envelope is null)
            return new RulebookImportPreview { ParseSucceeded = false, ParseError = "Empty document." };
        if (envelope.FormatVersion != RulebookExporter.FormatVersion)
            return new RulebookImportPreview { ParseSucceeded = false, ParseError = $"Unsupported format version {envelope.FormatVersion}." };

        var errors = new List<RuleImportError>();
        foreach (var rule in envelope.Rules)
        {
            string? error;
            try
            {
                // A payload that deserializes to null is validated as a new empty RuleDto rather
                // than skipped; errors are collected so every bad rule is reported, not only the
                // first.
                error = SystemRuleSeeder.Validate(rule.Payload.Deserialize<RuleDto>() ?? new RuleDto(), _parser);
            }
            catch (JsonException ex)
            {
                error = ex.Message;
            }
            if (error != null) errors.Add(new RuleImportError { RuleNumber = rule.RuleNumber, Error = error });
        }
        // Each repeated number is reported once: three rules numbered "6.1" give one error for
        // "6.1".
        var duplicates = envelope.Rules.GroupBy(r => r.RuleNumber).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        errors.AddRange(duplicates.Select(d => new RuleImportError { RuleNumber = d, Error = "Rule number appears more than once." }));
        var organizationId = _currentUser.OrganizationId;
        // The conflict check compares the exact chapter name within the current organization only.
        var exists = await _context.SystemRulebooks.AnyAsync(r => r.OrganizationId == organizationId && r.Name == envelope.Chapter, ct);

        return new RulebookImportPreview
        {
            ParseSucceeded = true,
            Envelope = envelope,
            ValidationErrors = errors,
            ConflictMessage = exists ? $"A rulebook named '{envelope.Chapter}' already exists." : null,
            Warnings = envelope.RuleCount != envelope.Rules.Count
                ? new[] { $"RuleCount says {envelope.RuleCount} but the envelope holds {envelope.Rules.Count} rules." }
                : Array.Empty<string>(),
        };
    }

    public async Task<RulebookImportResult> ImportAsync(string json, CancellationToken ct)
    {
        var preview = await PreviewAsync(json, ct);
        // Warnings are not checked here, so a RuleCount mismatch alone does not stop the import.
        if (!preview.ParseSucceeded || preview.ValidationErrors.Count > 0 || preview.ConflictMessage != null)
            return new RulebookImportResult(false, null, 0, preview);

        var envelope = preview.Envelope!;
        var organizationId = _currentUser.OrganizationId;
        // The export time supplies the date twice, as year-month-day text and as a DateOnly from
        // its UTC time; the era is always Modern.
        var rulebook = SystemRulebook.Create(organizationId, envelope.Chapter, envelope.ExportedAt.ToString("yyyy-MM-dd"),
            envelope.SourceOfTruth, RailroadEra.Modern, "Imported", DateOnly.FromDateTime(envelope.ExportedAt.UtcDateTime));
        _context.SystemRulebooks.Add(rulebook);
        foreach (var rule in envelope.Rules)
            _context.SystemRules.Add(SystemRuleSeeder.ToEntity(organizationId, rulebook.Id, rule.Payload.Deserialize<RuleDto>()!));
        await _context.SaveChangesAsync(ct);
        // The count is the number of rules actually in the envelope, not its RuleCount field.
        return new RulebookImportResult(true, rulebook.Id, envelope.Rules.Count, preview);
    }
}
