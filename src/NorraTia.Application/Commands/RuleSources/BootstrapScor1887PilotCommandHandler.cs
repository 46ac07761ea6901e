using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Services.Rules;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RuleSources;

/// <summary>
/// Chains the seven-area seed for SCOR 1887:
/// <list type="bullet">
///   <item>Creates / finds the rulebook + document.</item>
///   <item>For each area file (seven in total):
///     <list type="bullet">
///       <item>Reads <c>sections/&lt;area&gt;.json</c> and dispatches each
///         section to <see cref="UpsertSourceSectionCommand"/> so newly
///         shipped extracts materialize as <c>RuleSourceSection</c>
///         rows.</item>
///       <item>Reads <c>rules/&lt;area&gt;.json</c> and dispatches to
///         <c>ISystemRuleSeeder.SeedFromJsonFileAsync</c> so the
///         per-area rule file lands in <c>system_rules</c>.</item>
///     </list></item>
/// </list>
///
/// <para>The handler is intentionally orchestration-only.</para>
/// </summary>
public sealed class BootstrapScor1887PilotCommandHandler :
	ICommandHandler<BootstrapScor1887PilotCommand, Result<BootstrapScor1887Result>>
{
	/// <summary>
	/// Fixed processing order for the seven areas; the result's Areas list and the warnings follow
	/// this order. Adding an area here means shipping both sections/&lt;area&gt;.json and
	/// rules/&lt;area&gt;.json, or the run reports a warning for each missing file.
	/// </summary>
	private static readonly string[] Areas = new[]
	{
		"train-superiority",
		"train-orders",
		"block-territory",
		"speed",
		"whistle",
		"yard",
		"movement-authority",
	};

	/// <summary>
	/// Web defaults plus skipped comments and trailing commas, so hand-edited seed files still
	/// deserialize; case-insensitive names let either camelCase or PascalCase keys bind.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
	{
		PropertyNameCaseInsensitive = true,
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
	};

	private readonly IDispatcher _dispatcher;
	private readonly ISystemRuleSeeder _ruleSeeder;
	private readonly IHostEnvironment _hostEnvironment;
	private readonly ILogger<BootstrapScor1887PilotCommandHandler> _logger;

	public BootstrapScor1887PilotCommandHandler(
		IDispatcher dispatcher,
		ISystemRuleSeeder ruleSeeder,
		IHostEnvironment hostEnvironment,
		ILogger<BootstrapScor1887PilotCommandHandler> logger)
	{
		_dispatcher = dispatcher;
		_ruleSeeder = ruleSeeder;
		_hostEnvironment = hostEnvironment;
		_logger = logger;
	}

	public async Task<Result<BootstrapScor1887Result>> HandleAsync(
		BootstrapScor1887PilotCommand command,
		CancellationToken cancellationToken = default)
	{
		string resolvedSeedRoot;
		try
		{
			// A seed root that can't be found is the only resolution failure turned into a Result
			// failure; it happens before any database work, so nothing is written.
			resolvedSeedRoot = ResolveSeedDirectory(command.SeedDirectoryPath);
		}
		catch (DirectoryNotFoundException ex)
		{
			return Result<BootstrapScor1887Result>.Failure(ex.Message);
		}

		// Phase 1 — minimal rulebook + document.
		var seedResult = await _dispatcher.SendAsync(
			new SeedScor1887DocumentCommand(),
			cancellationToken);

		// Every later phase needs the rulebook and document IDs from this seed, so a failed or
		// empty seed stops the chain here.
		if (!seedResult.IsSuccess || seedResult.Value is null)
		{
			return Result<BootstrapScor1887Result>.Failure(
				$"SCOR 1887 seed failed: {seedResult.Error ?? "(no error)"}");
		}

		var seed = seedResult.Value;

		// Phase 2 — per-area sections + rules.
		var areaResults = new List<ScorAreaResult>(Areas.Length);
		var warnings = new List<string>();

		foreach (var area in Areas)
		{
			// Cancellation is checked between areas, so areas that already finished stay committed
			// when a later one is cancelled.
			cancellationToken.ThrowIfCancellationRequested();

			var areaResult = await ProcessAreaAsync(resolvedSeedRoot, area, seed, cancellationToken);
			areaResults.Add(areaResult);

			// Missing files are warnings, not failures: the area still gets a result entry with
			// zero counts, and the bootstrap still reports success.
			if (!areaResult.SectionsFileExisted)
			{
				warnings.Add(
					$"Area '{area}': sections file not found at " +
					$"{Path.Combine(resolvedSeedRoot, "sections", area + ".json")}");
			}
			if (!areaResult.RulesFileExisted)
			{
				warnings.Add(
					$"Area '{area}': rules file not found at " +
					$"{Path.Combine(resolvedSeedRoot, "rules", area + ".json")}");
			}
		}

		var bootstrapResult = new BootstrapScor1887Result
		{
			SystemRulebookId = seed.SystemRulebookId,
			RuleSourceDocumentId = seed.RuleSourceDocumentId,
			DocumentExisted = seed.DocumentExisted,
			RulebookExisted = seed.RulebookExisted,
			Areas = areaResults,
			TotalSectionsProcessed = areaResults.Sum(a => a.SectionsProcessed),
			TotalSectionsCreated = areaResults.Sum(a => a.SectionsCreated),
			TotalSectionsUpdated = areaResults.Sum(a => a.SectionsUpdated),
			TotalRulesProcessed = areaResults.Sum(a => a.RuleSeederResult?.RulesParsed ?? 0),
			TotalRulesCreated = areaResults.Sum(a => a.RuleSeederResult?.RulesCreated ?? 0),
			TotalRulesUpdated = areaResults.Sum(a => a.RuleSeederResult?.RulesUpdated ?? 0),
			TotalRulesValidationFailed = areaResults.Sum(a => a.RuleSeederResult?.RulesValidationFailed ?? 0),
			TotalRulesHardFailed = areaResults.Sum(a => a.RuleSeederResult?.RulesHardFailed ?? 0),
			Warnings = warnings,
		};

		_logger.LogInformation(
			"SCOR 1887 bootstrap: rulebook={RulebookId}, sections={TotalSections} ({Created} new, {Updated} refreshed), " +
			"rules={TotalRules} ({RulesCreated} new, {RulesUpdated} refreshed, {ValFail} validation-failed, {HardFail} hard-failed), " +
			"warnings={WarningCount}",
			bootstrapResult.SystemRulebookId,
			bootstrapResult.TotalSectionsProcessed,
			bootstrapResult.TotalSectionsCreated,
			bootstrapResult.TotalSectionsUpdated,
			bootstrapResult.TotalRulesProcessed,
			bootstrapResult.TotalRulesCreated,
			bootstrapResult.TotalRulesUpdated,
			bootstrapResult.TotalRulesValidationFailed,
			bootstrapResult.TotalRulesHardFailed,
			warnings.Count);

		return Result<BootstrapScor1887Result>.Success(bootstrapResult);
	}

	private async Task<ScorAreaResult> ProcessAreaAsync(
		string seedRoot,
		string area,
		SeedScor1887Result seed,
		CancellationToken ct)
	{
		var sectionsPath = Path.Combine(seedRoot, "sections", area + ".json");
		var rulesPath = Path.Combine(seedRoot, "rules", area + ".json");

		// Existence is checked up front so the result can report missing files separately from
		// files that exist but fail to read or parse.
		var sectionsExists = File.Exists(sectionsPath);
		var rulesExists = File.Exists(rulesPath);

		var sectionsProcessed = 0;
		var sectionsCreated = 0;
		var sectionsUpdated = 0;

		if (sectionsExists)
		{
			string sectionsJson;
			try
			{
				sectionsJson = await File.ReadAllTextAsync(sectionsPath, ct);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				_logger.LogError(ex,
					"SCOR 1887 bootstrap: failed to read sections file for area {Area} at {Path}",
					area, sectionsPath);
				// A read failure is logged and treated like an empty file, so the section counts
				// for this area stay at zero while its rules file is still seeded.
				sectionsJson = string.Empty;
			}

			if (!string.IsNullOrEmpty(sectionsJson))
			{
				(var p, var c, var u) = await ProcessSectionsAsync(
					sectionsJson, area, seed.RuleSourceDocumentId, ct);
				sectionsProcessed = p;
				sectionsCreated = c;
				sectionsUpdated = u;
			}
		}

		NorraTia.Application.Services.Rules.SystemRuleSeederBatchResult? ruleSeederResult = null;

		// Rules are seeded even when the sections file is missing or unreadable; the two files are
		// independent.
		if (rulesExists)
		{
			// SystemRuleSeeder handles its own file I/O.
			ruleSeederResult = await _ruleSeeder.SeedFromJsonFileAsync(
				rulesPath, seed.SystemRulebookId, ct);
		}

		return new ScorAreaResult
		{
			AreaName = area,
			SectionsFileExisted = sectionsExists,
			RulesFileExisted = rulesExists,
			SectionsProcessed = sectionsProcessed,
			SectionsCreated = sectionsCreated,
			SectionsUpdated = sectionsUpdated,
			RuleSeederResult = ruleSeederResult,
		};
	}

	private async Task<(int processed, int created, int updated)> ProcessSectionsAsync(
		string sectionsJson,
		string area,
		Guid documentId,
		CancellationToken ct)
	{
		JsonElement sectionsElement;
		try
		{
			using var doc = JsonDocument.Parse(sectionsJson, new JsonDocumentOptions
			{
				CommentHandling = JsonCommentHandling.Skip,
				AllowTrailingCommas = true,
			});

			// Two root shapes are accepted: an object with a "sections" array, or a bare array.
			// Anything else skips the whole area.
			if (doc.RootElement.ValueKind == JsonValueKind.Object
				&& doc.RootElement.TryGetProperty("sections", out var inner)
				&& inner.ValueKind == JsonValueKind.Array)
			{
				// Clone copies the element out of the JsonDocument, which is disposed when the try
				// block ends; without it, enumerating after disposal would fail.
				sectionsElement = inner.Clone();
			}
			else if (doc.RootElement.ValueKind == JsonValueKind.Array)
			{
				sectionsElement = doc.RootElement.Clone();
			}
			else
			{
				_logger.LogWarning(
					"SCOR 1887 bootstrap: area {Area} sections JSON has unsupported root shape; skipping",
					area);
				return (0, 0, 0);
			}
		}
		catch (JsonException ex)
		{
			_logger.LogWarning(ex,
				"SCOR 1887 bootstrap: area {Area} sections JSON parse failed; skipping",
				area);
			return (0, 0, 0);
		}

		var sectionsProcessed = 0;
		var sectionsCreated = 0;
		var sectionsUpdated = 0;

		foreach (var sectionElement in sectionsElement.EnumerateArray())
		{
			ct.ThrowIfCancellationRequested();

			SectionSeedDto? section;
			try
			{
				// A single malformed entry is skipped and the rest of the file still loads.
				section = JsonSerializer.Deserialize<SectionSeedDto>(sectionElement, JsonOptions);
			}
			catch (JsonException ex)
			{
				_logger.LogWarning(ex,
					"SCOR 1887 bootstrap: area {Area} skipping unparseable section entry",
					area);
				continue;
			}

			// Entries without a section number are dropped without a log entry, because the upsert
			// is keyed by document and section number.
			if (section is null || string.IsNullOrWhiteSpace(section.SectionNumber))
			{
				continue;
			}

			var command = new UpsertSourceSectionCommand(
				DocumentId: documentId,
				SectionNumber: section.SectionNumber,
				Heading: section.Heading,
				BodyText: section.BodyText,
				SortOrder: section.SortOrder,
				ParentSectionNumber: section.ParentSectionNumber);

			Result<UpsertSourceSectionResult>? upsert;
			try
			{
				upsert = await _dispatcher.SendAsync(command, ct);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				_logger.LogError(ex,
					"SCOR 1887 bootstrap: dispatcher threw upserting section {SectionNumber} for area {Area}",
					section.SectionNumber, area);
				continue;
			}

			if (!upsert.IsSuccess || upsert.Value is null)
			{
				_logger.LogWarning(
					"SCOR 1887 bootstrap: section {SectionNumber} for area {Area} failed: {Error}",
					section.SectionNumber, area, upsert.Error ?? "(unknown)");
				continue;
			}

			// Only successful upserts are counted, so processed always equals created plus
			// updated. For example, 10 entries with 2 failures give processed=8.
			sectionsProcessed++;
			if (upsert.Value.Created) sectionsCreated++;
			else sectionsUpdated++;
		}

		return (sectionsProcessed, sectionsCreated, sectionsUpdated);
	}

	/// <summary>
	/// Resolves the seed directory. An absolute path is returned as is;
	/// otherwise the path is tried against the host's content root and
	/// then against each ancestor, stopping at the repo root.
	/// </summary>
	private string ResolveSeedDirectory(string? requested)
	{
		// A null request has no path to resolve, so it is reported as a missing directory.
		if (requested is null)
		{
			throw new DirectoryNotFoundException(
				"Seed directory path was not provided. Set the path explicitly via the command parameter.");
		}

		if (Path.IsPathRooted(requested))
		{
			return requested;
		}

		var contentRoot = _hostEnvironment.ContentRootPath;

		// Treat the caller's path as relative to content root first;
		// fall through to the upward-walk if that doesn't resolve.
		var contentRootCandidate = Path.Combine(
			contentRoot,
			requested);
		// The content root is checked first. The loop below starts at the content root as well, so
		// it checks that directory once more before it walks upward.
		if (Directory.Exists(contentRootCandidate))
		{
			return contentRootCandidate;
		}

		// Walk up the directory tree until we find the requested path.
		var current = new DirectoryInfo(contentRoot);
		while (current is not null)
		{
			var candidate = Path.Combine(
				current.FullName,
				requested);
			if (Directory.Exists(candidate))
			{
				return candidate;
			}

			// Stop walking up at the first .git/ ancestor (repo root) in
			// case the seed dir doesn't exist anywhere — saves a few
			// pointless directory.Exists calls on the way out and gives
			// a clearer error message.
			if (Directory.Exists(Path.Combine(current.FullName, ".git")))
			{
				break;
			}

			current = current.Parent;
		}

		throw new DirectoryNotFoundException(
			$"Seed directory '{requested}' not found relative to content root '{contentRoot}' " +
			"or any ancestor up to the repo root. Set the path explicitly via the command parameter.");
	}

	/// <summary>
	/// Per-entry shape inside the seed JSON. Local DTO rather than the
	/// shared <c>SourceSection</c> so the seed file can be self-contained
	/// (no coupling to entity names a future rename might change).
	/// </summary>
	private sealed class SectionSeedDto
	{
		/// <summary>
		/// Defaults to empty, so an entry with no sectionNumber key is filtered out by the blank
		/// check instead of arriving as null.
		/// </summary>
		public string SectionNumber { get; init; } = string.Empty;
		public string? Heading { get; init; }
		public string? ParentSectionNumber { get; init; }
		/// <summary>
		/// A missing sortOrder deserializes to 0.
		/// </summary>
		public int SortOrder { get; init; }
		public string? BodyText { get; init; }
	}
}
