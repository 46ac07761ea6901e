/*
 * Holds the outcome of an eCFR rule-source import: a success flag with optional error text,
 * document identifiers, section and citation tallies split into created, updated and deleted, and
 * a dry-run flag.
 */
using NorraTia.Application.DTOs.RuleSources;

namespace NorraTia.Application.Commands.RuleSources;

/// <summary>
/// Result of the ImportEcfrRuleSource command.
/// </summary>
public sealed class ImportEcfrRuleSourceResult
{
	public bool Success { get; set; }
	public string? ErrorMessage { get; set; }
	/// <summary>
	/// Nullable, so a result can be returned without any document identifier.
	/// </summary>
	public Guid? DocumentId { get; set; }
	public string DocumentKey { get; set; } = string.Empty;
	public string? PublicId { get; set; }
	public int SectionsParsed { get; set; }
	public int SectionsCreated { get; set; }
	public int SectionsUpdated { get; set; }
	public int SectionsDeleted { get; set; }
	public int CitationsCreated { get; set; }
	public int CitationsUpdated { get; set; }
	public int CitationsDeleted { get; set; }
	public Guid? RetrievalId { get; set; }
	public bool DryRun { get; set; }
	/// <summary>
	/// Nullable as well, so a result may carry counts without a document snapshot.
	/// </summary>
	public RuleSourceDocumentDto? Document { get; set; }
}
