/*
 * Reads JSON import artifacts from a directory into a per-board preview, keeps a reviewer's
 * decisions in a session file beside them, and turns the accepted items into an apply plan against
 * a chosen switchboard panel. LoadAsync parses the join file and each board's optional candidate
 * file. BuildApplyPreviewAsync combines that preview with the saved session and the panel's live
 * cells and hardware connections. ApplyAsync rebuilds the apply preview, validates the one board
 * mapped to the requested panel, and writes its cells and hardware bindings in a single
 * transaction only when confirmation is set. Planning runs on a copied cell list, so each item
 * sees the ones placed before it and replacements, supersedes and conflicts are settled before
 * anything is written. Panel, cell, connection and binding lookups are all scoped to the current
 * tenant.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.SpatialGraph;

/// <summary>
/// Keeps no mutable state between calls: each public method rereads the artifact files and the
/// database, so every result reflects the artifacts, the session file and the panel as they are at
/// call time.
/// </summary>
public sealed class TrainControllerImportPreviewService : ITrainControllerImportPreviewService
{
    /// <summary>
    /// One fixed file name means one review session per artifact directory; load and save both
    /// place it directly under the resolved absolute root.
    /// </summary>
    private const string ReviewSessionFileName = "import-review-session.json";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching when
    /// reading. The same options serialize the session file and the draft cell config JSON, so both
    /// are written indented.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Turns a rail command's start and end cells into per-cell placements, checked against the
    /// simulated cell list passed with each call.
    /// </summary>
    private readonly CellPlacementService _cellPlacementService;
    /// <summary>
    /// Maps element type codes and ids to catalog entries; lookups that miss throw
    /// KeyNotFoundException, which this class turns into a plan warning or an empty code.
    /// </summary>
    private readonly IElementTypeCatalog _elementTypeCatalog;
    /// <summary>
    /// Database context for panels, cells, connections and bindings; the apply writes go through
    /// its transaction helper.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Supplies the current tenant id; a null tenant makes panel loading and apply throw instead of
    /// running unscoped queries.
    /// </summary>
    private readonly ITenantService _tenantService;

    /// <summary>
    /// Only stores the dependencies; no file or database work happens until a method is called.
    /// </summary>
    public TrainControllerImportPreviewService(CellPlacementService cellPlacementService,
                                               IElementTypeCatalog elementTypeCatalog,
                                               IApplicationDbContext context,
                                               ITenantService tenantService)
    {
        _cellPlacementService = cellPlacementService;
        _elementTypeCatalog = elementTypeCatalog;
        _context = context;
        _tenantService = tenantService;
    }

    /// <summary>
    /// Builds the read-only preview: the join file lists the boards, and each board may name a
    /// separate candidate file holding rail commands, blocks, text boxes and warnings.
    /// </summary>
    public async Task<TrainControllerImportPreviewDto> LoadAsync(string artifactDirectory, CancellationToken cancellationToken = default)
    {
        // An empty or whitespace directory fails at once instead of resolving to the process
        // working directory.
        if (string.IsNullOrWhiteSpace(artifactDirectory))
        {
            throw new ArgumentException("Artifact directory is required.", nameof(artifactDirectory));
        }

        // GetFullPath resolves a relative path against the process working directory; this
        // absolute form is returned as ArtifactDirectory and is the root for every child-path
        // check.
        var artifactRoot = Path.GetFullPath(artifactDirectory);
        if (!Directory.Exists(artifactRoot))
        {
            throw new DirectoryNotFoundException($"TrainController artifact directory does not exist: {artifactRoot}");
        }

        // The join file is the only artifact that must exist; missing per-board candidate files
        // just leave that board's candidate lists empty.
        var joinPath = Path.Combine(artifactRoot, "turnout-detail-join.json");
        if (!File.Exists(joinPath))
        {
            throw new FileNotFoundException("TrainController turnout join artifact was not found.", joinPath);
        }

        // The document is disposed when the method ends, which works because EnumerateArray clones
        // each board element and the summary is read before disposal.
        using var joinDocument = await LoadJsonAsync(joinPath, cancellationToken);
        // The join file's "summary" is read with GetProperty below, so a join file without it
        // throws KeyNotFoundException even though most other fields are optional.
        var joinRoot = joinDocument.RootElement;
        var boards = new List<TrainControllerImportPreviewBoardDto>();
        // Boards keep the order of the join file's "boards" array, and ApplyAsync picks the first
        // matching board in that order; a missing array gives a preview with no boards.
        foreach (var board in EnumerateArray(joinRoot, "boards"))
        {
            // A relative candidate path is resolved against the process working directory, not the
            // artifact root, and is dropped unless it lands inside the root.
            var cellCandidateRoot = await TryLoadRootAsync(GetString(board, "cellCandidatesPath"), artifactRoot, cancellationToken);
            // Candidate files are loaded one board at a time, so a large import does as many
            // sequential file reads as it has boards.
            boards.Add(BuildBoardPreview(board, cellCandidateRoot));
        }

        // GeneratedAtUtc records when this preview was built, not when the artifacts were
        // produced.
        return new TrainControllerImportPreviewDto
        {
            ArtifactDirectory = artifactRoot,
            SourceDetailsPath = GetString(joinRoot, "sourceDetailsPath"),
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            Summary = BuildSummary(joinRoot.GetProperty("summary")),
            Boards = boards,
            Artifacts = new TrainControllerImportPreviewArtifactsDto
            {
                TurnoutDetailJoinPath = joinPath,
                BoardOverlayPaths = boards
                    .Select(static board => board.OverlayPath)
                    .Where(static path => !string.IsNullOrWhiteSpace(path))
                    .Cast<string>()
                    .ToList()
            }
        };
    }

    /// <summary>
    /// Returns the saved review session, or a new empty one when no file exists yet; nothing is
    /// written in either case.
    /// </summary>
    public async Task<TrainControllerImportReviewSessionDto> LoadReviewSessionAsync(string artifactDirectory, CancellationToken cancellationToken = default)
    {
        // Throws for an empty or missing directory, the same checks LoadAsync makes.
        var artifactRoot = ResolveExistingArtifactRoot(artifactDirectory);
        var sessionPath = Path.Combine(artifactRoot, ReviewSessionFileName);
        // A missing session file is the normal first-visit case, not an error.
        if (!File.Exists(sessionPath))
        {
            // One timestamp is used for both fields, so a session that has never been saved shows
            // equal created and updated times.
            var now = DateTimeOffset.UtcNow;
            // The fresh session has no decisions, so every item keeps the default seeded in
            // BuildEffectiveDecisionMap.
            return new TrainControllerImportReviewSessionDto
            {
                ArtifactDirectory = artifactRoot,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            };
        }

        // A file holding invalid JSON makes the deserializer throw JsonException, which is passed
        // on to the caller.
        await using var stream = File.OpenRead(sessionPath);
        var session = await JsonSerializer.DeserializeAsync<TrainControllerImportReviewSessionDto>(stream, SerializerOptions, cancellationToken);
        // A file holding JSON null yields an empty session; the directory and summary are always
        // recomputed from the resolved root rather than trusted from the file.
        return (session ?? new TrainControllerImportReviewSessionDto())
            .WithArtifactDirectory(artifactRoot)
            .WithSummary();
    }

    /// <summary>
    /// Normalizes the session to the resolved root, stamps it and recomputes its summary, then
    /// replaces the session file.
    /// </summary>
    public async Task<TrainControllerImportReviewSessionDto> SaveReviewSessionAsync(string artifactDirectory, TrainControllerImportReviewSessionDto session, CancellationToken cancellationToken = default)
    {
        // The directory must already exist; saving never creates the artifact directory.
        var artifactRoot = ResolveExistingArtifactRoot(artifactDirectory);
        var sessionPath = Path.Combine(artifactRoot, ReviewSessionFileName);
        // One clock reading is passed to WithTimestamps so the stored update time and the returned
        // value match.
        var updatedAt = DateTimeOffset.UtcNow;
        // The normalized session, not the argument, is what gets written and returned, so callers
        // should use the returned value.
        var normalizedSession = session
            .WithArtifactDirectory(artifactRoot)
            .WithTimestamps(updatedAt)
            .WithSummary();

        // Writes to a uniquely named temp file and then moves it over the session file, so a
        // failed or cancelled write never leaves a truncated session behind.
        var tempPath = $"{sessionPath}.{Guid.NewGuid():N}.tmp";
        // The braces close the stream before File.Move below, so the temp file is flushed and
        // released before it is moved.
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, normalizedSession, SerializerOptions, cancellationToken);
        }

        // overwrite: true replaces an existing session file; without it a second save would throw
        // IOException.
        File.Move(tempPath, sessionPath, overwrite: true);
        // The returned session matches the bytes just written, including the recomputed summary.
        return normalizedSession;
    }

    /// <summary>
    /// Builds the per-board apply plan: which cells would be created, which existing cells
    /// replaced, which hardware bindings written, plus conflicts and warnings, all without touching
    /// the database.
    /// </summary>
    public async Task<TrainControllerImportApplyPreviewDto> BuildApplyPreviewAsync(
        string artifactDirectory,
        Guid? targetPanelId = null,
        string? targetSwitchboardName = null,
        CancellationToken cancellationToken = default)
    {
        var artifactRoot = ResolveExistingArtifactRoot(artifactDirectory);
        // LoadAsync is given the resolved absolute root, so the paths in the preview match the
        // session's ArtifactDirectory.
        var preview = await LoadAsync(artifactRoot, cancellationToken);
        // The saved session only contributes its decisions; decision keys missing from this
        // preview are dropped later.
        var reviewSession = await LoadReviewSessionAsync(artifactRoot, cancellationToken);
        // With no panel id this returns null: every board then plans against an empty panel and
        // every hardware binding gets the "no-target-panel" status.
        var targetPanel = await LoadTargetPanelAsync(targetPanelId, cancellationToken);
        // Built once for all boards, so a decision recorded under a key shared by several boards
        // applies to each of them.
        var decisionMap = BuildEffectiveDecisionMap(preview, reviewSession.Decisions);
        // Filled in the order of preview.Boards, which ApplyAsync relies on when it takes the
        // first matching board.
        var boards = new List<TrainControllerImportApplyPreviewBoardDto>();

        // Every board is planned, including boards not mapped to the target panel; those plan
        // against an empty cell list.
        foreach (var board in preview.Boards)
        {
            // The panel is attached only to boards that ShouldUseTargetPanelForBoard accepts, so
            // an unmatched switchboard name leaves every board without a target.
            var boardTargetPanel = ShouldUseTargetPanelForBoard(board, preview.Boards.Count, targetPanel, targetSwitchboardName)
                ? targetPanel
                : null;
            // Boards planned without a panel still list their cells and warnings but cannot be
            // applied, because ApplyAsync matches on TargetPanel.PanelId.
            boards.Add(BuildApplyPreviewBoard(board, decisionMap, boardTargetPanel));
        }

        // Review and apply summaries are computed from the finished map and board list, so they
        // always match the plans returned.
        return new TrainControllerImportApplyPreviewDto
        {
            ArtifactDirectory = artifactRoot,
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            TargetPanel = targetPanel?.WithoutCells(),
            ReviewSummary = TrainControllerImportReviewDecisionSummaryDto.FromDecisionMap(decisionMap),
            Boards = boards,
            Summary = TrainControllerImportApplyPreviewSummaryDto.FromBoards(boards)
        };
    }

    /// <summary>
    /// Persists one board's plan to the target panel. Without confirm it only reports why it would
    /// or would not apply, and nothing is written.
    /// </summary>
    public async Task<TrainControllerImportApplyResultDto> ApplyAsync(
        TrainControllerImportApplyRequest request,
        CancellationToken cancellationToken = default)
    {
        // Checked before any file is read so a bad request fails with ArgumentException naming the
        // request.
        if (string.IsNullOrWhiteSpace(request.ArtifactDirectory))
        {
            throw new ArgumentException("Artifact directory is required.", nameof(request));
        }

        // An empty id is refused here because BuildApplyPreviewAsync would otherwise try to load a
        // panel with that id and throw KeyNotFoundException.
        if (request.TargetPanelId == Guid.Empty)
        {
            throw new ArgumentException("Target panel ID is required.", nameof(request));
        }

        // The plan is rebuilt from the current artifacts, session and panel instead of taking a
        // plan from the caller, so a stale client preview cannot be applied.
        var preview = await BuildApplyPreviewAsync(
            request.ArtifactDirectory,
            request.TargetPanelId,
            request.TargetSwitchboardName,
            cancellationToken);
        // A board is applied only if the preview mapped it to the requested panel; with no
        // switchboard name, the first such board wins.
        var targetBoard = preview.Boards.FirstOrDefault(board =>
            board.TargetPanel?.PanelId == request.TargetPanelId
            && (string.IsNullOrWhiteSpace(request.TargetSwitchboardName) || string.Equals(board.SwitchboardName, request.TargetSwitchboardName, StringComparison.OrdinalIgnoreCase)));

        // Reached when the panel did not map to any board, for example several boards with none
        // named like the panel and no switchboard name given.
        if (targetBoard is null)
        {
            // NotApplied results carry the full preview so the caller can see why nothing mapped.
            return TrainControllerImportApplyResultDto.NotApplied(
                preview,
                $"No apply-preview board was mapped to target panel {request.TargetPanelId}.");
        }

        // Apply is all-or-nothing per board: any conflict, unresolved replacement or empty plan
        // stops it before the transaction.
        var validationErrors = ValidateApplyBoard(targetBoard);
        if (validationErrors.Count > 0)
        {
            return TrainControllerImportApplyResultDto.NotApplied(preview, validationErrors);
        }

        // Validation runs before the confirm check so a dry run with confirm=false still reports
        // conflicts and unresolved replacements.
        if (!request.Confirm)
        {
            return TrainControllerImportApplyResultDto.NotApplied(preview, "Set confirm=true to persist this apply plan.");
        }

        // Resolved only after validation and confirm, so dry runs work the same way whether or not
        // a tenant is set.
        var tenantId = _tenantService.CurrentTenantId
            ?? throw new InvalidOperationException("A tenant context is required to apply TrainController import cells.");
        // These four lists collect ids across the whole loop and become the result once the
        // transaction completes.
        var createdCellIds = new List<Guid>();
        var deletedCellIds = new List<Guid>();
        var createdHardwareBindingIds = new List<Guid>();
        var deletedHardwareBindingIds = new List<Guid>();
        // Superseded plan cells are skipped because a later plan cell at the same geometry
        // position replaces them; persisting both would trip the duplicate-position check below.
        var cellsToApply = targetBoard.Cells.Where(cell => !cell.IsSuperseded).ToList();
        // TargetPanel cannot be null here because the board was matched on TargetPanel.PanelId, so
        // the Guid.Empty fallback is never reached.
        var targetLayoutId = targetBoard.TargetPanel?.LayoutId ?? Guid.Empty;

        // Every cell, deletion and binding for the board is written inside one transaction, so any
        // thrown InvalidOperationException rolls back the whole apply and no partial board is left
        // behind.
        await _context.ExecuteInTransactionAsync(async ct =>
        {
            // Cells are processed in plan order: accepted rail commands, then possible ones, then
            // draft cells, as BuildApplyPreviewBoard added them.
            foreach (var cellPlan in cellsToApply)
            {
                // The command holds the position, band, type and optional name, address, span and
                // config worked out during planning.
                var command = cellPlan.CreateCommand;
                // Distinct keeps the count check below correct when a cell inherited the same
                // target cell id from a superseded plan cell and also found it itself.
                var replacementIds = cellPlan.Replacements
                    .Where(replacement => replacement.IsTargetCell)
                    .Select(replacement => replacement.CellId)
                    .Distinct()
                    .ToList();

                // Only replacements of cells that already exist on the target panel touch the
                // database; replacements of earlier plan cells are handled by skipping superseded
                // cells.
                if (replacementIds.Count > 0)
                {
                    // The same filters as LoadTargetPanelAsync apply, so a cell deleted or moved
                    // to another panel since planning is not found.
                    var replacementCells = await _context.SwitchboardCells
                        .Where(cell => replacementIds.Contains(cell.Id)
                            && cell.PanelId == request.TargetPanelId
                            && cell.OrganizationId == tenantId
                            && cell.DeletedAt == null)
                        .ToListAsync(ct);

                    // The query filters by panel, tenant and not-deleted, so a count mismatch
                    // means a replacement cell was deleted or moved since the preview was built;
                    // the apply stops instead of creating a cell over stale state.
                    if (replacementCells.Count != replacementIds.Count)
                    {
                        // Throwing inside the delegate rolls back every earlier cell and binding
                        // change made during this apply.
                        throw new InvalidOperationException("One or more replacement target cells no longer exist.");
                    }

                    // Soft delete: rows stay in the table with DeletedAt set, so the cell-id and
                    // binding queries that skip deleted rows no longer see them.
                    foreach (var replacementCell in replacementCells)
                    {
                        replacementCell.DeletedAt = DateTime.UtcNow;
                        replacementCell.UpdatedAt = DateTime.UtcNow;
                        deletedCellIds.Add(replacementCell.Id);
                    }

                    // Bindings may point at either the cell id or its graph node id, so both are
                    // collected to soft-delete every binding attached to a replaced cell.
                    var replacementTargetIds = replacementCells
                        .SelectMany(cell => new Guid?[] { cell.Id, cell.GraphNodeId })
                        .Where(id => id.HasValue)
                        .Select(id => id!.Value)
                        .Distinct()
                        .ToList();

                    // Limited to the target layout and tenant, so bindings with the same target id
                    // in other layouts are untouched.
                    var replacementBindings = await _context.HardwareBindings
                        .Where(binding => binding.LayoutId == targetLayoutId
                            && binding.OrganizationId == tenantId
                            && binding.DeletedAt == null
                            && replacementTargetIds.Contains(binding.TargetElementId))
                        .ToListAsync(ct);

                    // Each binding is marked once even when it matched through both the cell id
                    // and the graph node id, because the list comes from a single query.
                    foreach (var binding in replacementBindings)
                    {
                        binding.DeletedAt = DateTime.UtcNow;
                        binding.UpdatedAt = DateTime.UtcNow;
                        deletedHardwareBindingIds.Add(binding.Id);
                    }
                }

                // Checked after replacements are marked deleted but before SaveChanges, so the
                // replaced ids are excluded explicitly; the DeletedAt filter alone would still see
                // them as live in the database.
                var duplicatePosition = await _context.SwitchboardCells.AnyAsync(cell =>
                    cell.PanelId == request.TargetPanelId
                    && cell.OrganizationId == tenantId
                    && cell.Band == command.Band
                    && cell.Col == command.Col
                    && cell.Row == command.Row
                    && !replacementIds.Contains(cell.Id)
                    && cell.DeletedAt == null,
                    ct);

                // Cells added earlier in this loop are not saved yet, so this query sees only
                // database rows; clashes between plan cells are caught during planning by
                // MarkConflicts.
                if (duplicatePosition)
                {
                    // The message gives column and row first, then the band, for example "(4,7)
                    // ... on band Turnout".
                    throw new InvalidOperationException(
                        $"Cell position ({command.Col},{command.Row}) is already occupied on band {command.Band}.");
                }

                // Position, band, element type and orientation come from the plan's create
                // command; the optional properties are set below only when planned.
                var cell = SwitchboardCell.Create(
                    request.TargetPanelId,
                    tenantId,
                    command.Col,
                    command.Row,
                    command.Band,
                    command.Elevation,
                    command.ElementTypeId,
                    command.Orientation,
                    null);

                // Name and address are set only when present, so rail cells stay unnamed and
                // without an address.
                if (command.Name is not null) cell.SetName(command.Name);
                if (command.DccAddress.HasValue) cell.SetDccAddress(command.DccAddress);
                // Span height is always passed as 1 here even when the draft cell planned a larger
                // SpanHeight, since the create command carries only a width.
                if (command.SpanWidth > 1) cell.SetSpan(command.SpanWidth, 1);
                // Every command built by CreateCommandPlan has IsBlockSegment false, so in this
                // class this setter is not reached.
                if (command.IsBlockSegment) cell.SetIsBlockSegment(true);
                if (command.ConfigJson is not null) cell.SetConfig(command.ConfigJson);

                // Adding only tracks the entity; the rows are written by the single
                // SaveChangesAsync at the end of the delegate.
                _context.SwitchboardCells.Add(cell);
                // The id is read straight after Create and before any save, so it is the value the
                // entity carries at that point.
                createdCellIds.Add(cell.Id);

                // Set only for draft cells on turnout, signal or detection bands that carried a
                // protocol address; rail command plans never have one.
                var hardwareBinding = cellPlan.HardwareBinding;
                // A binding is written only when a connection was resolved during planning and the
                // address is non-negative; unresolved or ambiguous bindings leave the cell created
                // without hardware.
                if (hardwareBinding?.ResolvedConnectionId is { } resolvedConnectionId
                    && hardwareBinding.ProtocolAddress >= 0)
                {
                    // Any live binding already using the same connection, address and target type
                    // on this layout is soft-deleted so the imported cell takes over that address
                    // instead of sharing it.
                    var existingAddressBindings = await _context.HardwareBindings
                        .Where(binding => binding.LayoutId == targetLayoutId
                            && binding.OrganizationId == tenantId
                            && binding.ConnectionId == resolvedConnectionId
                            && binding.ProtocolAddress == hardwareBinding.ProtocolAddress
                            && binding.TargetType == hardwareBinding.TargetType
                            && binding.DeletedAt == null)
                        .ToListAsync(ct);

                    // These displaced bindings are reported in DeletedHardwareBindingIds next to
                    // those removed with replaced cells.
                    foreach (var existingBinding in existingAddressBindings)
                    {
                        existingBinding.DeletedAt = DateTime.UtcNow;
                        existingBinding.UpdatedAt = DateTime.UtcNow;
                        deletedHardwareBindingIds.Add(existingBinding.Id);
                    }

                    // Bindings target the graph node when the new cell has one, matching how
                    // replacement bindings were looked up by node id or cell id above.
                    var targetId = cell.GraphNodeId ?? cell.Id;
                    // The binding uses the layout of the target panel, so it lives beside the
                    // other bindings queried above.
                    var binding = HardwareBinding.Create(
                        targetLayoutId,
                        tenantId,
                        resolvedConnectionId,
                        hardwareBinding.ProtocolAddress,
                        hardwareBinding.TargetType,
                        targetId);
                    // The description was built during planning from the draft cell's name, target
                    // type, connection and address.
                    binding.SetDescription(hardwareBinding.Description);

                    // Tracked with the cells and written by the same SaveChangesAsync call.
                    _context.HardwareBindings.Add(binding);
                    createdHardwareBindingIds.Add(binding.Id);
                }
            }

            // One save at the end writes every tracked change together; if it throws, the
            // transaction helper receives the exception and the result below is never built.
            await _context.SaveChangesAsync(ct);
        }, cancellationToken);

        // The id lists are filled inside the transaction delegate; they are only returned here
        // after it completes without throwing.
        return new TrainControllerImportApplyResultDto
        {
            Applied = true,
            CreatedCellCount = createdCellIds.Count,
            DeletedCellCount = deletedCellIds.Count,
            CreatedHardwareBindingCount = createdHardwareBindingIds.Count,
            DeletedHardwareBindingCount = deletedHardwareBindingIds.Count,
            CreatedCellIds = createdCellIds,
            DeletedCellIds = deletedCellIds,
            CreatedHardwareBindingIds = createdHardwareBindingIds,
            DeletedHardwareBindingIds = deletedHardwareBindingIds,
            Preview = preview
        };
    }

    /// <summary>
    /// Returns every reason the board cannot be applied; an empty list means the plan can be
    /// persisted.
    /// </summary>
    private static List<string> ValidateApplyBoard(TrainControllerImportApplyPreviewBoardDto targetBoard)
    {
        // Several errors can be returned at once so a dry run reports every blocking reason
        // together.
        var errors = new List<string>();
        // All cells are checked here, superseded ones too, so a conflict on a cell that a later
        // cell replaced still blocks the apply.
        if (targetBoard.Cells.Any(cell => cell.HasConflict))
        {
            errors.Add("The apply plan has conflicts. Resolve or reject conflicting cells before applying.");
        }

        // Superseded cells are left out of the remaining checks because ApplyAsync skips them.
        var cellsToApply = targetBoard.Cells.Where(cell => !cell.IsSuperseded).ToList();
        // A cell flagged as replacing existing geometry but with no recorded replacement would
        // create an overlapping cell, so the plan is refused.
        if (cellsToApply.Any(cell => cell.ReplacesExisting && cell.Replacements.Count == 0))
        {
            errors.Add("The apply plan contains unresolved replacements.");
        }

        // An empty plan follows when every item is rejected or pending, or every accepted item
        // lacked a known element type.
        if (cellsToApply.Count == 0)
        {
            errors.Add("The apply plan has no cells to persist for the selected board.");
        }

        // An empty list is the only case in which ApplyAsync goes on to the confirm check.
        return errors;
    }

    private TrainControllerImportApplyPreviewBoardDto BuildApplyPreviewBoard(
        TrainControllerImportPreviewBoardDto board,
        IReadOnlyDictionary<string, string> decisions,
        TrainControllerImportApplyTargetPanelDto? targetPanel)
    {
        // The planned-cell list starts as a copy of the panel's existing cells and is mutated as
        // plan cells are added, so later commands see earlier placements; the clone keeps the
        // panel DTO unchanged.
        var plannedCells = targetPanel?.ExistingCells.Select(CloneCell).ToList() ?? [];
        // Lets later steps tell real panel cells from plan cells, since both live in the same
        // simulated list; it stays empty without a target panel.
        var targetCellIds = targetPanel?.ExistingCells.Select(cell => cell.CellId).ToHashSet() ?? [];
        // ExistingCellCount reflects the panel before any plan cell is added, so it stays the same
        // however many cells the plan creates.
        var boardPlan = new TrainControllerImportApplyPreviewBoardDto
        {
            SwitchboardName = board.SwitchboardName,
            TargetPanel = targetPanel?.WithoutCells(),
            ExistingCellCount = targetPanel?.ExistingCells.Count ?? 0
        };

        // Order matters: accepted rail commands are placed first, then possible ones, then draft
        // cells, so draft turnouts and signals are checked against the rail geometry already
        // planned.
        AddRailCommandPlans(boardPlan, plannedCells, targetCellIds, board.AcceptedRailCommands, decisions, "accepted-rail-command");
        // Possible rail commands default to pending, so they take part only after a reviewer
        // accepts them.
        AddRailCommandPlans(boardPlan, plannedCells, targetCellIds, board.PossibleRailCommands, decisions, "possible-rail-command");
        // Draft cells come last and are the only plans that can carry a hardware binding.
        AddDraftCellPlans(boardPlan, plannedCells, targetCellIds, board.DraftCells, decisions, targetPanel);

        // The board's warnings collect unknown element types, empty rail commands, conflicts and
        // unresolved bindings in the order they were found.
        return boardPlan;
    }

    /// <summary>
    /// Loads the panel with its live cells and its layout's hardware connections for the current
    /// tenant, or returns null when no panel id is given.
    /// </summary>
    private async Task<TrainControllerImportApplyTargetPanelDto?> LoadTargetPanelAsync(Guid? targetPanelId, CancellationToken cancellationToken)
    {
        // No panel id is a valid preview request; a tenant is then not needed at all.
        if (targetPanelId is null)
        {
            return null;
        }

        // Checked only when a panel is requested, so tenant-less callers can still preview without
        // one.
        var tenantId = _tenantService.CurrentTenantId
            ?? throw new InvalidOperationException("A tenant context is required to load a target switchboard panel.");
        // A panel that is deleted or belongs to another tenant is reported as not found, in the
        // same way as an unknown id.
        var panel = await _context.SwitchboardPanels
            .Where(p => p.Id == targetPanelId.Value && p.OrganizationId == tenantId && p.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new KeyNotFoundException($"Switchboard panel {targetPanelId.Value} was not found for the current tenant.");

        // Ordering by row, column, then band decides which cell FirstOrDefault picks first in the
        // simulation when several share a position.
        var cells = await _context.SwitchboardCells
            .Where(cell => cell.PanelId == panel.Id && cell.OrganizationId == tenantId && cell.DeletedAt == null)
            .OrderBy(cell => cell.Row)
            .ThenBy(cell => cell.Col)
            .ThenBy(cell => cell.Band)
            .Select(cell => new SwitchboardCellDto
            {
                CellId = cell.Id,
                Col = cell.Col,
                Row = cell.Row,
                Band = cell.Band,
                Elevation = cell.Elevation,
                ZIndex = cell.ZIndex,
                ElementTypeId = cell.ElementTypeId,
                Orientation = cell.Orientation,
                SpanWidth = cell.SpanWidth,
                SpanHeight = cell.SpanHeight,
                IsBlockSegment = cell.IsBlockSegment,
                Name = cell.Name,
                DccAddress = cell.DccAddress,
                TrackClass = cell.TrackClass,
                GraphNodeId = cell.GraphNodeId,
                GraphEdgeId = cell.GraphEdgeId,
                ConfigJson = cell.ConfigJson
            })
            .ToListAsync(cancellationToken);

        // Codes are filled in memory because the catalog is not part of the database query; an
        // unknown id leaves an empty code.
        foreach (var cell in cells)
        {
            // The code appears in conflict messages and replacement records, so cells with unknown
            // types show an empty type there.
            cell.ElementTypeCode = ResolveElementTypeCode(cell.ElementTypeId);
        }

        // Connections come from the panel's layout, not the panel itself, so every panel on that
        // layout sees the same list.
        var hardwareConnections = await _context.LayoutHardwareConnections
            .Where(connection => connection.LayoutId == panel.LayoutId
                && connection.OrganizationId == tenantId
                && connection.DeletedAt == null)
            .OrderBy(connection => connection.SortOrder)
            .ThenBy(connection => connection.DisplayName)
            .Select(connection => new TrainControllerImportApplyHardwareConnectionDto
            {
                ConnectionId = connection.Id,
                DisplayName = connection.DisplayName,
                DriverType = connection.DriverType ?? string.Empty,
                ConnectionString = connection.ConnectionString ?? string.Empty,
                SortOrder = connection.SortOrder,
                CanTurnoutControl = connection.CanTurnoutControl,
                CanSignalControl = connection.CanSignalControl,
                CanDetection = connection.CanDetection,
                IsPrimary = connection.IsPrimary,
                IsEnabled = connection.IsEnabled
            })
            .ToListAsync(cancellationToken);

        // The cells are attached once here and cloned by BuildApplyPreviewBoard, so each board
        // plans against its own copy.
        return new TrainControllerImportApplyTargetPanelDto
        {
            PanelId = panel.Id,
            LayoutId = panel.LayoutId,
            Name = panel.Name,
            Index = panel.Index,
            GridWidth = panel.GridWidth,
            GridHeight = panel.GridHeight,
            CellSize = panel.CellSize,
            MinCol = panel.MinCol,
            MinRow = panel.MinRow,
            ExistingCellCount = cells.Count,
            ExistingCells = cells,
            HardwareConnections = hardwareConnections
        };
    }

    /// <summary>
    /// Decides whether a board maps to the chosen panel: an explicit switchboard name must match;
    /// otherwise a single-board import always maps, and with several boards the board name must
    /// equal the panel name, ignoring case.
    /// </summary>
    private static bool ShouldUseTargetPanelForBoard(
        TrainControllerImportPreviewBoardDto board,
        int boardCount,
        TrainControllerImportApplyTargetPanelDto? targetPanel,
        string? targetSwitchboardName)
    {
        // Without a panel no board maps, which leaves every board plan without a target.
        if (targetPanel is null)
        {
            return false;
        }

        // An explicit name wins over the single-board rule, so a single board with another name
        // does not map.
        if (!string.IsNullOrWhiteSpace(targetSwitchboardName))
        {
            return string.Equals(board.SwitchboardName, targetSwitchboardName, StringComparison.OrdinalIgnoreCase);
        }

        // With one board the panel maps whatever the board and panel are called.
        if (boardCount == 1)
        {
            return true;
        }

        // Example: boards "Main" and "Yard" with a panel named "main" map only Main, and a panel
        // named "Hill" maps neither.
        return string.Equals(board.SwitchboardName, targetPanel.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Converts a stored element type id to its catalog code, returning an empty string for ids the
    /// catalog does not know instead of failing the panel load.
    /// </summary>
    private string ResolveElementTypeCode(int elementTypeId)
    {
        try
        {
            // Only KeyNotFoundException is caught, so any other exception from the catalog reaches
            // the caller.
            return _elementTypeCatalog.GetById(elementTypeId).Code;
        }
        catch (KeyNotFoundException)
        {
            // The empty code keeps the cell in the simulation, where it still blocks positions and
            // can be replaced.
            return string.Empty;
        }
    }

    /// <summary>
    /// Copies every field by hand, so a property added to SwitchboardCellDto must be added here too
    /// or simulated cells will carry its default value.
    /// </summary>
    private static SwitchboardCellDto CloneCell(SwitchboardCellDto cell)
    {
        return new SwitchboardCellDto
        {
            CellId = cell.CellId,
            Col = cell.Col,
            Row = cell.Row,
            Band = cell.Band,
            Elevation = cell.Elevation,
            ZIndex = cell.ZIndex,
            ElementTypeId = cell.ElementTypeId,
            ElementTypeCode = cell.ElementTypeCode,
            Orientation = cell.Orientation,
            SpanWidth = cell.SpanWidth,
            SpanHeight = cell.SpanHeight,
            IsBlockSegment = cell.IsBlockSegment,
            Name = cell.Name,
            DccAddress = cell.DccAddress,
            TrackClass = cell.TrackClass,
            GraphNodeId = cell.GraphNodeId,
            GraphEdgeId = cell.GraphEdgeId,
            ConfigJson = cell.ConfigJson,
            IsLocked = cell.IsLocked
        };
    }

    /// <summary>
    /// Plans one group of rail commands: accepted ones are expanded into cell placements, each
    /// checked for replacement and conflict and then added to the simulation.
    /// </summary>
    private void AddRailCommandPlans(
        TrainControllerImportApplyPreviewBoardDto boardPlan,
        List<SwitchboardCellDto> plannedCells,
        IReadOnlySet<Guid> targetCellIds,
        IEnumerable<TrainControllerImportPreviewRailCommandDto> commands,
        IReadOnlyDictionary<string, string> decisions,
        string sourceKind)
    {
        // Commands are planned in artifact order, so a later command sees the track laid by
        // earlier ones and can replace it.
        foreach (var command in commands)
        {
            // Any source kind other than the accepted one reads the possible-rail key, so the two
            // call sites must pass exactly these strings.
            var key = sourceKind == "accepted-rail-command" ? GetAcceptedRailKey(command) : GetPossibleRailKey(command);
            // Rejected and pending commands are skipped without a warning, because only an
            // accepted decision lets a command into the plan.
            if (!IsAccepted(decisions, key))
            {
                continue;
            }

            // Placement is planned against the simulated cell list, so a rail command crossing
            // earlier planned track yields replacing placements rather than conflicts.
            var placements = _cellPlacementService.PlanDragToDraw(
                command.StartCol,
                command.StartRow,
                command.EndCol,
                command.EndRow,
                plannedCells);

            // A command whose cells already hold matching track gives no placements, and a warning
            // rather than an empty plan entry is recorded.
            if (placements.Count == 0)
            {
                boardPlan.Warnings.Add($"Rail command {command.Id} produced no cell changes at {FormatCellPath(command.StartCol, command.StartRow, command.EndCol, command.EndRow)}.");
                continue;
            }

            // Placements whose element type code is unknown to the catalog are skipped;
            // TryGetElementType already added a warning for them.
            foreach (var (col, row, placement) in placements)
            {
                // The placement's code comes from the placement planner, so the catalog decides
                // whether it can be created at all.
                if (!TryGetElementType(placement.ElementTypeCode, boardPlan, out var elementType))
                {
                    continue;
                }

                // Rail cells always span one cell, and their band comes from the placement rather
                // than the element type.
                var cellPlan = new TrainControllerImportApplyCellPlanDto
                {
                    SourceKey = key,
                    SourceId = command.Id,
                    SourceKind = sourceKind,
                    Col = col,
                    Row = row,
                    Band = placement.Band,
                    ElementTypeId = elementType!.Id,
                    ElementTypeCode = elementType.Code,
                    Orientation = placement.Orientation,
                    SpanWidth = 1,
                    SpanHeight = 1,
                    ReplacesExisting = placement.ReplacesExisting,
                    CreateCommand = CreateCommandPlan(col, row, placement.Band, elementType.Id, placement.Orientation)
                };

                // Replacement metadata must be attached before conflict marking, since
                // MarkConflicts ignores cells that replace existing geometry.
                AttachReplacementMetadata(boardPlan, plannedCells, targetCellIds, cellPlan);
                // A replacing placement is never marked as a conflict, even when another cell sits
                // on the same band at that position.
                MarkConflicts(boardPlan, plannedCells, targetCellIds, cellPlan);

                boardPlan.Cells.Add(cellPlan);
                // The plan cell is added to the simulation only after conflict checks so it never
                // conflicts with itself.
                AddOrReplaceSimulatedCell(plannedCells, cellPlan);
            }
        }
    }

    /// <summary>
    /// Plans accepted draft cells at their source column and line, with type, name, address, span,
    /// config and an optional hardware binding.
    /// </summary>
    private void AddDraftCellPlans(
        TrainControllerImportApplyPreviewBoardDto boardPlan,
        List<SwitchboardCellDto> plannedCells,
        IReadOnlySet<Guid> targetCellIds,
        IEnumerable<TrainControllerImportPreviewDraftCellDto> draftCells,
        IReadOnlyDictionary<string, string> decisions,
        TrainControllerImportApplyTargetPanelDto? targetPanel)
    {
        // Draft cells are planned after every rail command, so their conflict check runs against
        // the finished rail layout.
        foreach (var draftCell in draftCells)
        {
            // The key includes board, source id, position and address, matching the key seeded in
            // BuildEffectiveDecisionMap.
            var key = GetDraftCellKey(draftCell);
            // Draft cells with status "ready" are accepted by default; others need a saved accept
            // decision.
            if (!IsAccepted(decisions, key))
            {
                continue;
            }

            // Checked before the catalog lookup so a blank code gives a message naming the draft
            // key instead of a catalog error.
            if (string.IsNullOrWhiteSpace(draftCell.ElementTypeCode))
            {
                boardPlan.Warnings.Add($"Draft cell {key} has no element type code.");
                continue;
            }

            // An unknown code adds the catalog's message as a warning and the draft cell is left
            // out of the plan.
            if (!TryGetElementType(draftCell.ElementTypeCode, boardPlan, out var elementType))
            {
                continue;
            }

            // Built once and reused for both the plan and its create command, so both carry
            // identical config text.
            var configJson = BuildDraftCellConfigJson(draftCell);
            // Column maps to Col and Line to Row; the band comes from the element type. Spans
            // below one become one, so a missing span of 0 is planned as 1.
            var cellPlan = new TrainControllerImportApplyCellPlanDto
            {
                SourceKey = key,
                SourceId = draftCell.SourceDetailId,
                SourceKind = "draft-cell",
                Col = draftCell.Column,
                Row = draftCell.Line,
                Band = elementType!.Band,
                ElementTypeId = elementType.Id,
                ElementTypeCode = elementType.Code,
                Orientation = draftCell.Orientation,
                Name = draftCell.Name,
                DccAddress = draftCell.DccAddress,
                SpanWidth = Math.Max(1, draftCell.SpanWidth),
                SpanHeight = Math.Max(1, draftCell.SpanHeight),
                ConfigJson = configJson,
                ReplacesExisting = false,
                CreateCommand = CreateCommandPlan(
                    draftCell.Column,
                    draftCell.Line,
                    elementType.Band,
                    elementType.Id,
                    draftCell.Orientation,
                    draftCell.Name,
                    draftCell.DccAddress,
                    Math.Max(1, draftCell.SpanWidth),
                    configJson)
            };

            // Draft cells never replace geometry, so AttachReplacementMetadata returns early for
            // them; any cell already on the same band and position is reported as a conflict.
            AttachReplacementMetadata(boardPlan, plannedCells, targetCellIds, cellPlan);
            // The binding is planned even when the cell later turns out to conflict; the conflict
            // alone blocks the apply.
            AttachHardwareBindingPlan(boardPlan, cellPlan, draftCell, targetPanel);
            // Example: a draft signal at 3,5 on the Signal band conflicts with an existing signal
            // there, but not with a turnout at 3,5 on the Turnout band.
            MarkConflicts(boardPlan, plannedCells, targetCellIds, cellPlan);
            // Conflicting cells are kept in the plan so they can be shown; ValidateApplyBoard then
            // refuses the board.
            boardPlan.Cells.Add(cellPlan);
            // Added to the simulation even when conflicting, so later cells at the same band and
            // position conflict with it too.
            AddOrReplaceSimulatedCell(plannedCells, cellPlan);
        }
    }

    /// <summary>
    /// Attaches a binding plan to a draft cell on a bindable band and tries to match one of the
    /// target layout's connections.
    /// </summary>
    private static void AttachHardwareBindingPlan(
        TrainControllerImportApplyPreviewBoardDto boardPlan,
        TrainControllerImportApplyCellPlanDto cellPlan,
        TrainControllerImportPreviewDraftCellDto draftCell,
        TrainControllerImportApplyTargetPanelDto? targetPanel)
    {
        // Only turnout, signal and detection bands get hardware bindings; cells on any other band,
        // or without a protocol address, get none.
        var targetType = GetHardwareBindingTarget(cellPlan.Band);
        // Draft cells on track, block or other bands, or without a protocol address, get no
        // binding plan.
        if (!targetType.HasValue || !draftCell.ProtocolAddress.HasValue)
        {
            return;
        }

        // Shared fields are filled once; the two branches below copy it with resolution details
        // using a record with expression.
        var pendingPlan = new TrainControllerImportApplyHardwareBindingPlanDto
        {
            ConnectionIndex = draftCell.ConnectionIndex,
            ConnectionName = draftCell.ConnectionName,
            ProtocolAddress = draftCell.ProtocolAddress.Value,
            TargetType = targetType.Value,
            Source = draftCell.BindingSource,
            Description = BuildHardwareBindingDescription(draftCell, targetType.Value)
        };

        // Without a target panel there are no connections to match, so the plan is kept with a
        // "no-target-panel" status and never written by ApplyAsync.
        if (targetPanel is null)
        {
            // With no connection id set, ApplyAsync writes no binding for this plan.
            cellPlan.HardwareBinding = pendingPlan with
            {
                ResolutionStatus = "no-target-panel",
                ResolutionMessage = "Select a target panel to resolve TrainController hardware connection metadata."
            };
            return;
        }

        // Resolution only looks at the connections already loaded with the panel; there is no
        // extra database query here.
        var resolution = ResolveHardwareConnection(targetPanel.HardwareConnections, draftCell, targetType.Value);
        // An unresolved or ambiguous result still stores the plan with a null connection id, which
        // ApplyAsync treats as "write no binding".
        cellPlan.HardwareBinding = pendingPlan with
        {
            ResolvedConnectionId = resolution.Connection?.ConnectionId,
            ResolvedConnectionName = resolution.Connection?.DisplayName,
            ResolutionStatus = resolution.Status,
            ResolutionMessage = resolution.Message
        };

        // Only unresolved or ambiguous cases add a warning; successful matches record their reason
        // in ResolutionMessage alone.
        if (resolution.Connection is null)
        {
            // The label falls back from name to source id to "draft cell", the same chain the
            // binding description uses.
            boardPlan.Warnings.Add(
                $"Hardware binding for {draftCell.Name ?? draftCell.SourceDetailId ?? "draft cell"} address {draftCell.ProtocolAddress} is unresolved: {resolution.Message}");
        }
    }

    /// <summary>
    /// Resolves a draft cell's connection in priority order: exact sort-order match on the
    /// connection index, then index 1 mapped to sort order 0, then a unique name match, then the
    /// only compatible connection. Returns null with a status when none is unique.
    /// </summary>
    private static (TrainControllerImportApplyHardwareConnectionDto? Connection, string Status, string Message) ResolveHardwareConnection(
        IReadOnlyList<TrainControllerImportApplyHardwareConnectionDto> connections,
        TrainControllerImportPreviewDraftCellDto draftCell,
        HardwareBindingTarget targetType)
    {
        // Disabled connections, and those lacking the matching capability flag, are never
        // candidates, even when named exactly.
        var compatible = connections
            .Where(connection => connection.IsEnabled && SupportsTargetType(connection, targetType))
            .ToList();

        // Fails early, so none of the later strategies can pick an incompatible connection.
        if (compatible.Count == 0)
        {
            return (null, "unresolved", "No enabled target-layout hardware connection supports this binding type.");
        }

        // The index is tried first because it is more specific than a name.
        if (draftCell.ConnectionIndex.HasValue)
        {
            // Example: index 2 with compatible sort orders 0, 1 and 2 picks sort order 2.
            var sortOrderMatches = compatible
                .Where(connection => connection.SortOrder == draftCell.ConnectionIndex.Value)
                .ToList();
            // Two compatible connections sharing a sort order make this match fail, and resolution
            // goes on to the next strategies.
            if (sortOrderMatches.Count == 1)
            {
                return (sortOrderMatches[0], "resolved", "Matched by TrainController connection index and RailCommand sort order.");
            }

            // Handles a one-based index meeting zero-based sort orders: index 1 with no unique
            // sort-order-1 connection falls back to the single sort-order-0 connection.
            if (draftCell.ConnectionIndex.Value == 1)
            {
                // Example: index 1 with sort orders 0 and 5 has no sort-order-1 match, so the sole
                // sort-order-0 connection is picked.
                var zeroBasedMatches = compatible
                    .Where(connection => connection.SortOrder == 0)
                    .ToList();
                if (zeroBasedMatches.Count == 1)
                {
                    return (zeroBasedMatches[0], "resolved", "Matched TrainController connection index 1 to RailCommand sort order 0.");
                }
            }
        }

        // A blank name skips name matching and goes straight to the single-compatible fallback.
        if (!string.IsNullOrWhiteSpace(draftCell.ConnectionName))
        {
            var nameMatches = compatible
                .Where(connection => ConnectionMatchesName(connection, draftCell.ConnectionName))
                .ToList();
            // One substring match is enough to resolve, even when the name matches only the driver
            // type or connection string.
            if (nameMatches.Count == 1)
            {
                return (nameMatches[0], "resolved", "Matched by TrainController connection name.");
            }

            // Several name matches return ambiguous immediately, even if only one compatible
            // connection exists overall, so a vague name never binds silently.
            if (nameMatches.Count > 1)
            {
                return (null, "ambiguous", $"Multiple target-layout hardware connections match '{draftCell.ConnectionName}'.");
            }
        }

        // Reached when the index and name gave no unique match, or were absent, but exactly one
        // compatible connection exists.
        if (compatible.Count == 1)
        {
            return (compatible[0], "resolved", "Only one compatible target-layout hardware connection exists.");
        }

        // Two or more compatible connections with no unique index or name match stay unresolved
        // rather than picking one.
        return (null, "unresolved", "No unique target-layout hardware connection could be selected.");
    }

    /// <summary>
    /// Checks the capability flag that matches the binding target type.
    /// </summary>
    private static bool SupportsTargetType(
        TrainControllerImportApplyHardwareConnectionDto connection,
        HardwareBindingTarget targetType)
    {
        // Target types not listed have no capability flag and count as supported by every enabled
        // connection.
        return targetType switch
        {
            HardwareBindingTarget.Turnout => connection.CanTurnoutControl,
            HardwareBindingTarget.Signal => connection.CanSignalControl,
            HardwareBindingTarget.Detection => connection.CanDetection,
            _ => true
        };
    }

    private static bool ConnectionMatchesName(TrainControllerImportApplyHardwareConnectionDto connection, string connectionName)
    {
        // Name matching is a case-insensitive substring test across display name, driver type and
        // connection string, so a short name like "1" can match several connections and turn out
        // ambiguous.
        return ContainsIgnoreCase(connection.DisplayName, connectionName)
            || ContainsIgnoreCase(connection.DriverType, connectionName)
            || ContainsIgnoreCase(connection.ConnectionString, connectionName);
    }

    /// <summary>
    /// A null or whitespace field never matches, so blank driver types or connection strings cannot
    /// match every name.
    /// </summary>
    private static bool ContainsIgnoreCase(string? value, string expected)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Contains(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a switchboard band to the hardware target a binding would control; only three bands
    /// have one.
    /// </summary>
    private static HardwareBindingTarget? GetHardwareBindingTarget(SwitchboardBand band)
    {
        return band switch
        {
            SwitchboardBand.Turnout => HardwareBindingTarget.Turnout,
            SwitchboardBand.Signal => HardwareBindingTarget.Signal,
            SwitchboardBand.Detection => HardwareBindingTarget.Detection,
            _ => null
        };
    }

    /// <summary>
    /// Builds the binding's description text from the draft cell's name, target type, connection
    /// and address.
    /// </summary>
    private static string BuildHardwareBindingDescription(
        TrainControllerImportPreviewDraftCellDto draftCell,
        HardwareBindingTarget targetType)
    {
        // Example: name "Box" with index 2 gives "Box (2)"; no name and no index gives "connection
        // unknown".
        var connection = !string.IsNullOrWhiteSpace(draftCell.ConnectionName)
            ? $"{draftCell.ConnectionName} ({draftCell.ConnectionIndex?.ToString() ?? "unknown"})"
            : $"connection {draftCell.ConnectionIndex?.ToString() ?? "unknown"}";

        // Example ending: "W1 Turnout via Box (2) address 14". A missing address formats as empty
        // text.
        return $"TrainController import: {draftCell.Name ?? draftCell.SourceDetailId ?? "draft cell"} {targetType} via {connection} address {draftCell.ProtocolAddress}";
    }

    /// <summary>
    /// Produces the config JSON stored on the created cell: the draft's candidate config plus the
    /// import evidence used to place it.
    /// </summary>
    private static string BuildDraftCellConfigJson(TrainControllerImportPreviewDraftCellDto draftCell)
    {
        // Existing candidate config is kept and import evidence is added alongside; a non-object
        // JSON candidate parses to null here and is replaced by an empty object.
        var config = ParseJsonObject(draftCell.ConfigJsonCandidate) ?? new JsonObject();
        // Any "importEvidence" key in the candidate config is overwritten by this object.
        config["importEvidence"] = new JsonObject
        {
            ["source"] = "TrainController detail PDF OCR",
            ["sourceDetailId"] = draftCell.SourceDetailId,
            ["switchboardName"] = draftCell.SwitchboardName,
            ["objectType"] = draftCell.ObjectType,
            ["line"] = draftCell.Line,
            ["column"] = draftCell.Column,
            ["joinStatus"] = draftCell.JoinStatus,
            ["confidence"] = draftCell.Confidence,
            ["orientationStatus"] = draftCell.OrientationStatus,
            ["orientationConfidence"] = draftCell.OrientationConfidence,
            ["railStatus"] = draftCell.RailStatus,
            ["railSource"] = draftCell.RailSource
        };
        // The binding candidate is recorded in the cell config even when no binding is planned, so
        // the source address stays visible on the cell.
        if (draftCell.ProtocolAddress.HasValue
            || draftCell.ConnectionIndex.HasValue
            || !string.IsNullOrWhiteSpace(draftCell.ConnectionName))
        {
            // Written under the same rule as "importEvidence", so any candidate key of that name
            // is overwritten.
            config["hardwareBindingCandidate"] = new JsonObject
            {
                ["connectionIndex"] = draftCell.ConnectionIndex,
                ["connectionName"] = draftCell.ConnectionName,
                ["protocolAddress"] = draftCell.ProtocolAddress,
                ["addressScope"] = "connection",
                ["source"] = draftCell.BindingSource
            };
        }

        // Serialized with the shared options, so the stored config is indented JSON.
        return config.ToJsonString(SerializerOptions);
    }

    /// <summary>
    /// Parses candidate config text into an object, or returns null for blank text or valid
    /// non-object JSON.
    /// </summary>
    private static JsonObject? ParseJsonObject(string? json)
    {
        // Null or blank candidate config returns null, and the caller starts from an empty object.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Valid JSON that is not an object returns null, while unparseable text is preserved
            // under rawTrainControllerConfig instead of being lost.
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            // The unparseable text is kept verbatim as a string value, so the import evidence can
            // still be added next to it.
            return new JsonObject
            {
                ["rawTrainControllerConfig"] = json
            };
        }
    }

    /// <summary>
    /// For a placement that replaces geometry, records which cell it replaces; when that cell is an
    /// earlier plan cell, it marks that cell superseded.
    /// </summary>
    private static void AttachReplacementMetadata(
        TrainControllerImportApplyPreviewBoardDto boardPlan,
        IReadOnlyList<SwitchboardCellDto> plannedCells,
        IReadOnlySet<Guid> targetCellIds,
        TrainControllerImportApplyCellPlanDto cellPlan)
    {
        // Only rail placements can set ReplacesExisting; draft cells always pass false and return
        // here.
        if (!cellPlan.ReplacesExisting)
        {
            return;
        }

        // The replaced cell is the first geometry-band cell at the position in the simulated list,
        // which may be an existing panel cell or an earlier plan cell.
        var replacedCell = plannedCells.FirstOrDefault(cell =>
            cell.Col == cellPlan.Col
            && cell.Row == cellPlan.Row
            && IsGeometryBand(cell.Band));

        // A replacing placement with nothing to replace is turned into a conflict, so
        // ValidateApplyBoard blocks the board.
        if (replacedCell is null)
        {
            cellPlan.HasConflict = true;
            cellPlan.Conflict = $"Replacement at {cellPlan.Col},{cellPlan.Row} did not find an existing geometry cell to replace.";
            boardPlan.Warnings.Add(cellPlan.Conflict);
            return;
        }

        // The id set tells apart a real panel cell from a simulated plan cell that has the same
        // shape.
        var replacesTargetCell = targetCellIds.Contains(replacedCell.CellId);
        // The record is added before the supersede lookup, so ReplacesExisting with an empty list
        // only happens through the conflict path above.
        cellPlan.Replacements.Add(new TrainControllerImportApplyReplacementDto
        {
            CellId = replacedCell.CellId,
            ElementTypeCode = replacedCell.ElementTypeCode,
            Band = replacedCell.Band,
            IsTargetCell = replacesTargetCell
        });

        // Replacing a real panel cell is handled at apply time by soft-deleting it; only
        // replacement of a plan cell needs supersede marking.
        if (replacesTargetCell)
        {
            // Target cells are soft-deleted by ApplyAsync through this replacement record, so
            // nothing else is needed here.
            return;
        }

        // Simulated plan cells use PlanCellId as their CellId, so this lookup finds the plan that
        // put the replaced cell into the simulation.
        var plannedReplacement = boardPlan.Cells.FirstOrDefault(cell => cell.PlanCellId == replacedCell.CellId);
        // Kept as a guard; a conflict here blocks the apply instead of persisting overlapping
        // geometry.
        if (plannedReplacement is null)
        {
            cellPlan.HasConflict = true;
            cellPlan.Conflict = $"Replacement at {cellPlan.Col},{cellPlan.Row} could not find the planned cell it supersedes.";
            boardPlan.Warnings.Add(cellPlan.Conflict);
            return;
        }

        // The earlier plan cell is marked superseded so apply skips it and validation does not
        // count it.
        plannedReplacement.IsSuperseded = true;
        // The link lets the preview show which later cell took this one's place.
        plannedReplacement.SupersededByPlanCellId = cellPlan.PlanCellId;
        // Target panel cells the superseded plan cell would have replaced carry over, so apply
        // still soft-deletes them.
        foreach (var inheritedReplacement in plannedReplacement.Replacements.Where(replacement => replacement.IsTargetCell))
        {
            // Example: plan cell A replaced panel cell P, then plan cell B replaces A; B now
            // carries P so ApplyAsync still deletes P while skipping A.
            cellPlan.Replacements.Add(inheritedReplacement);
        }
    }

    /// <summary>
    /// Looks up a catalog entry by code, returning false and adding the catalog's message as a
    /// warning when the code is unknown.
    /// </summary>
    private bool TryGetElementType(string? elementTypeCode, TrainControllerImportApplyPreviewBoardDto boardPlan, out ElementTypeDto? elementType)
    {
        try
        {
            // A null code reaches the catalog as null; only KeyNotFoundException is turned into a
            // warning, so any other exception from the catalog propagates.
            elementType = _elementTypeCatalog.GetByCode(elementTypeCode!);
            return true;
        }
        catch (KeyNotFoundException ex)
        {
            // The exception message becomes the warning text as it is, so its wording comes from
            // the catalog.
            boardPlan.Warnings.Add(ex.Message);
            // Null on failure; callers only read the out value after a true return.
            elementType = null;
            return false;
        }
    }

    /// <summary>
    /// Builds the create command carried by each plan cell; rail placements use the defaults, while
    /// draft cells pass their name, address, span and config.
    /// </summary>
    private static TrainControllerImportApplyCreateCommandDto CreateCommandPlan(
        int col,
        int row,
        SwitchboardBand band,
        int elementTypeId,
        byte orientation,
        string? name = null,
        int? dccAddress = null,
        int spanWidth = 1,
        string? configJson = null)
    {
        // Elevation is always 0 and both block-segment flags are false for every command built
        // here.
        return new TrainControllerImportApplyCreateCommandDto
        {
            Col = col,
            Row = row,
            Band = band,
            Elevation = 0,
            ElementTypeId = elementTypeId,
            Orientation = orientation,
            Name = name,
            DccAddress = dccAddress,
            SpanWidth = spanWidth,
            IsBlockSegment = false,
            ConfigJson = configJson,
            FlagUnderlyingAsBlockSegment = false
        };
    }

    /// <summary>
    /// Flags a plan cell that would sit on a band and position already used in the simulation,
    /// naming whether the panel or the plan holds that cell.
    /// </summary>
    private static void MarkConflicts(
        TrainControllerImportApplyPreviewBoardDto boardPlan,
        IReadOnlyList<SwitchboardCellDto> plannedCells,
        IReadOnlySet<Guid> targetCellIds,
        TrainControllerImportApplyCellPlanDto cellPlan)
    {
        // A conflict is any simulated cell at the same column, row and band; cells replacing
        // existing geometry are exempt because they remove that cell from the simulation.
        var existing = plannedCells.FirstOrDefault(cell =>
            cell.Col == cellPlan.Col
            && cell.Row == cellPlan.Row
            && cell.Band == cellPlan.Band);

        // Replacing placements skip the check because AddOrReplaceSimulatedCell removes the
        // geometry they replace.
        if (existing is null || cellPlan.ReplacesExisting)
        {
            return;
        }

        // Changes only the message wording; both kinds of conflict block the apply in the same
        // way.
        var existingIsTargetCell = targetCellIds.Contains(existing.CellId);
        cellPlan.HasConflict = true;
        cellPlan.Conflict = existingIsTargetCell
            ? $"Target panel already has {existing.ElementTypeCode} at {cellPlan.Col},{cellPlan.Row} on {cellPlan.Band}."
            : $"Apply plan already has {existing.ElementTypeCode} at {cellPlan.Col},{cellPlan.Row} on {cellPlan.Band}.";
        // The conflict text is also added to the board warnings, so it shows both on the cell and
        // in the board's warning list.
        boardPlan.Warnings.Add(cellPlan.Conflict);
    }

    /// <summary>
    /// Keeps the simulated cell list in step with the plan so later placements, replacement lookups
    /// and conflict checks see this cell.
    /// </summary>
    private static void AddOrReplaceSimulatedCell(List<SwitchboardCellDto> plannedCells, TrainControllerImportApplyCellPlanDto cellPlan)
    {
        // Only replacing placements remove cells; other plan cells stack on top and rely on
        // MarkConflicts for overlaps.
        if (cellPlan.ReplacesExisting)
        {
            // Replacing clears every geometry-band cell at the position, keeping the simulation
            // consistent with the supersede and soft-delete steps.
            plannedCells.RemoveAll(cell => cell.Col == cellPlan.Col
                && cell.Row == cellPlan.Row
                && IsGeometryBand(cell.Band));
        }

        // The PlanCellId is used as CellId; it is not in the target id set, so later steps treat
        // the cell as a plan cell. A null code is stored as empty text.
        plannedCells.Add(new SwitchboardCellDto
        {
            CellId = cellPlan.PlanCellId,
            Col = cellPlan.Col,
            Row = cellPlan.Row,
            Band = cellPlan.Band,
            Elevation = 0,
            ElementTypeId = cellPlan.ElementTypeId,
            ElementTypeCode = cellPlan.ElementTypeCode ?? string.Empty,
            Orientation = cellPlan.Orientation,
            SpanWidth = cellPlan.SpanWidth,
            SpanHeight = cellPlan.SpanHeight,
            IsBlockSegment = false,
            Name = cellPlan.Name,
            DccAddress = cellPlan.DccAddress,
            ConfigJson = cellPlan.ConfigJson
        });
    }

    /// <summary>
    /// Builds the decision for every reviewable item: first the default seeded from the artifacts,
    /// then any saved decision for a known key.
    /// </summary>
    private static Dictionary<string, string> BuildEffectiveDecisionMap(
        TrainControllerImportPreviewDto preview,
        IReadOnlyCollection<TrainControllerImportReviewDecisionDto> savedDecisions)
    {
        // Case-insensitive keys let a saved "DRAFT:..." key override the seeded "draft:..." key.
        var decisions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Later boards overwrite earlier seeds for the same key; rail keys use only the command or
        // component id, so equal ids on two boards share one entry.
        foreach (var board in preview.Boards)
        {
            foreach (var cell in board.DraftCells)
            {
                // Seeds a default for every reviewable key before saved decisions are applied:
                // draft cells with status "ready" start accepted, everything else pending. A saved
                // decision only overrides a key present here, so decisions for items no longer in
                // the artifacts are ignored.
                decisions[GetDraftCellKey(cell)] = cell.Status == "ready" ? "accepted" : "pending";
            }

            // Components are seeded so saved decisions on them survive the known-key filter and
            // show up in the review summary.
            foreach (var component in board.RailComponents)
            {
                // Both "accepted" and "keep" from the artifact count as accepted; any other value,
                // including the "unknown" default, seeds pending.
                decisions[GetRailComponentKey(component)] = component.Decision is "accepted" or "keep"
                    ? "accepted"
                    : "pending";
            }

            foreach (var command in board.AcceptedRailCommands)
            {
                // Accepted commands start accepted, so they are planned unless a reviewer rejects
                // them.
                decisions[GetAcceptedRailKey(command)] = "accepted";
            }

            foreach (var command in board.PossibleRailCommands)
            {
                decisions[GetPossibleRailKey(command)] = "pending";
            }

            // Warnings can be decided on like other items but never produce cells; their decisions
            // only appear in the review summary.
            foreach (var warning in board.Warnings)
            {
                decisions[GetWarningKey(warning)] = "pending";
            }
        }

        // Saved decisions are layered last so a reviewer's choice wins over the seeded default;
        // unknown keys are dropped rather than added, which keeps the map limited to items this
        // preview can show.
        foreach (var savedDecision in savedDecisions)
        {
            // Saved keys are looked up case-insensitively, and a key seen more than once keeps the
            // last saved decision.
            if (decisions.ContainsKey(savedDecision.Key))
            {
                decisions[savedDecision.Key] = NormalizeDecision(savedDecision.Decision);
            }
        }

        return decisions;
    }

    /// <summary>
    /// A key that is missing from the map counts as not accepted, so unseeded items never enter the
    /// plan.
    /// </summary>
    private static bool IsAccepted(IReadOnlyDictionary<string, string> decisions, string key)
    {
        return decisions.TryGetValue(key, out var decision)
            && string.Equals(decision, "accepted", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeDecision(string? decision)
    {
        // Any value other than accepted or rejected, including null and "review", collapses to
        // pending, so only an explicit "accepted" lets a cell into the apply plan.
        return decision?.ToLowerInvariant() switch
        {
            "accepted" => "accepted",
            "rejected" => "rejected",
            "review" => "pending",
            _ => "pending"
        };
    }

    /// <summary>
    /// Only track, turnout, turnout connector and block count as geometry; signal and detection
    /// cells are never removed or found as replacement targets.
    /// </summary>
    private static bool IsGeometryBand(SwitchboardBand band)
    {
        return band is SwitchboardBand.Track or SwitchboardBand.Turnout or SwitchboardBand.TurnoutConn or SwitchboardBand.Block;
    }

    private static string GetDraftCellKey(TrainControllerImportPreviewDraftCellDto cell)
    {
        // The key embeds board, source id, column, line and DCC address, so a draft cell whose
        // address or position changes in a later scan gets a new key and loses its saved decision.
        // Example: "draft:Main:T12:4:7:" when DccAddress is null.
        return $"draft:{cell.SwitchboardName}:{cell.SourceDetailId}:{cell.Column}:{cell.Line}:{cell.DccAddress}";
    }

    /// <summary>
    /// The key holds only the component id, so components missing an id all share
    /// "rail-component:".
    /// </summary>
    private static string GetRailComponentKey(TrainControllerImportPreviewRailComponentDto component)
    {
        return $"rail-component:{component.Id}";
    }

    /// <summary>
    /// Accepted and possible commands use different prefixes, so a command id appearing in both
    /// lists keeps two separate decisions.
    /// </summary>
    private static string GetAcceptedRailKey(TrainControllerImportPreviewRailCommandDto command)
    {
        return $"accepted-rail:{command.Id}";
    }

    private static string GetPossibleRailKey(TrainControllerImportPreviewRailCommandDto command)
    {
        return $"possible-rail:{command.Id}";
    }

    private static string GetWarningKey(TrainControllerImportPreviewWarningDto warning)
    {
        // Warnings have no id of their own, so the key is built from primitive, endpoints and
        // message text; any change to the message wording orphans saved decisions for it. Missing
        // points format as "?".
        return $"warning:{warning.PrimitiveId}:{FormatPoint(warning.Start)}:{FormatPoint(warning.End)}:{warning.Message}";
    }

    /// <summary>
    /// Example: column 4, row 7 gives "4,7"; a missing point gives "?". A point with null
    /// coordinates gives ",".
    /// </summary>
    private static string FormatPoint(TrainControllerImportPreviewPointDto? point)
    {
        return point is null ? "?" : $"{point.Col},{point.Row}";
    }

    /// <summary>
    /// Example: 2,3 to 9,3 formats as "2,3 -&gt; 9,3" in warnings.
    /// </summary>
    private static string FormatCellPath(int startCol, int startRow, int endCol, int endRow)
    {
        return $"{startCol},{startRow} -> {endCol},{endRow}";
    }

    /// <summary>
    /// Resolves a directory to its absolute path and requires it to exist; the session and apply
    /// methods call it, while LoadAsync makes the same checks inline.
    /// </summary>
    private static string ResolveExistingArtifactRoot(string artifactDirectory)
    {
        if (string.IsNullOrWhiteSpace(artifactDirectory))
        {
            throw new ArgumentException("Artifact directory is required.", nameof(artifactDirectory));
        }

        // Relative input is resolved against the process working directory, as in LoadAsync.
        var artifactRoot = Path.GetFullPath(artifactDirectory);
        if (!Directory.Exists(artifactRoot))
        {
            throw new DirectoryNotFoundException($"TrainController artifact directory does not exist: {artifactRoot}");
        }

        return artifactRoot;
    }

    /// <summary>
    /// Opens and parses one JSON file; the caller owns the returned document and must dispose it.
    /// </summary>
    private static async Task<JsonDocument> LoadJsonAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        // The stream is disposed when this method returns, which is fine because the document has
        // already read all of it.
        return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Loads an optional JSON file and returns its root, or null when there is no path, it lies
    /// outside the artifact root, or it does not exist.
    /// </summary>
    private static async Task<JsonElement?> TryLoadRootAsync(string? path, string artifactRoot, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Candidate file paths come from the join artifact; any path outside the artifact root or
        // missing on disk is treated as absent rather than read.
        var fullPath = Path.GetFullPath(path);
        // Both full paths go through IsSameOrChildPath, so paths with ".." segments leading
        // outside the root are refused.
        if (!IsSameOrChildPath(fullPath, artifactRoot) || !File.Exists(fullPath))
        {
            return null;
        }

        using var document = await LoadJsonAsync(fullPath, cancellationToken);
        // Cloned so the element outlives the disposed document.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Maps one board of the join file, plus its candidate file when it exists, into the board
    /// preview DTO.
    /// </summary>
    private static TrainControllerImportPreviewBoardDto BuildBoardPreview(JsonElement board, JsonElement? cellCandidateRoot)
    {
        // Records without a "draftSwitchboardCell.cell" object yield null and are dropped, so
        // DraftCells may be shorter than the records array.
        var draftCells = EnumerateArray(board, "records")
            .Select(BuildDraftCellPreview)
            .Where(static cell => cell is not null)
            .Cast<TrainControllerImportPreviewDraftCellDto>()
            .ToList();

        // "grid" and "summary" are read with GetProperty and throw when absent; without a
        // candidate root every candidate list is empty, metrics are defaults and connectivity is
        // null.
        return new TrainControllerImportPreviewBoardDto
        {
            SwitchboardName = GetString(board, "switchboardName") ?? "Unknown",
            SourcePrefix = GetString(board, "sourcePrefix"),
            SourceImage = GetString(board, "sourceImage"),
            OverlayPath = GetString(board, "overlayPath"),
            Grid = BuildGrid(board.GetProperty("grid")),
            Summary = BuildSummary(board.GetProperty("summary")),
            Connectivity = cellCandidateRoot is { } candidateRootForConnectivity
                && TryGetProperty(candidateRootForConnectivity, "connectivitySummary", out var connectivity)
                ? BuildConnectivity(connectivity)
                : null,
            Metrics = cellCandidateRoot is { } candidateRootForMetrics
                ? BuildMetrics(candidateRootForMetrics)
                : new TrainControllerImportPreviewMetricsDto(),
            RailComponents = cellCandidateRoot is { } candidateRootForComponents
                ? EnumerateArray(candidateRootForComponents, "railConnectivityComponents")
                    .Select(BuildRailComponentPreview)
                    .ToList()
                : [],
            AcceptedRailCommands = cellCandidateRoot is { } candidateRootForAccepted
                ? EnumerateArray(candidateRootForAccepted, "drawCommands")
                    .Select(BuildRailCommandPreview)
                    .ToList()
                : [],
            BlockCandidates = cellCandidateRoot is { } candidateRootForBlocks
                ? EnumerateArray(candidateRootForBlocks, "blockCandidates")
                    .Select(BuildBlockCandidatePreview)
                    .ToList()
                : [],
            PossibleBlockCandidates = cellCandidateRoot is { } candidateRootForPossibleBlocks
                ? EnumerateArray(candidateRootForPossibleBlocks, "possibleBlockCandidates")
                    .Select(BuildBlockCandidatePreview)
                    .ToList()
                : [],
            RejectedBlockCandidates = cellCandidateRoot is { } candidateRootForRejectedBlocks
                ? EnumerateArray(candidateRootForRejectedBlocks, "rejectedBlockCandidates")
                    .Select(BuildBlockCandidatePreview)
                    .ToList()
                : [],
            TextBoxCandidates = cellCandidateRoot is { } candidateRootForTextBoxes
                ? EnumerateArray(candidateRootForTextBoxes, "textBoxCandidates")
                    .Select(BuildTextBoxCandidatePreview)
                    .ToList()
                : [],
            PossibleTextBoxCandidates = cellCandidateRoot is { } candidateRootForPossibleTextBoxes
                ? EnumerateArray(candidateRootForPossibleTextBoxes, "possibleTextBoxCandidates")
                    .Select(BuildTextBoxCandidatePreview)
                    .ToList()
                : [],
            RejectedTextBoxCandidates = cellCandidateRoot is { } candidateRootForRejectedTextBoxes
                ? EnumerateArray(candidateRootForRejectedTextBoxes, "rejectedTextBoxCandidates")
                    .Select(BuildTextBoxCandidatePreview)
                    .ToList()
                : [],
            DraftCells = draftCells,
            PossibleRailCommands = cellCandidateRoot is { } candidateRootForPossible
                ? EnumerateArray(candidateRootForPossible, "possibleDrawCommands")
                    .Select(BuildRailCommandPreview)
                    .ToList()
                : [],
            Warnings = cellCandidateRoot is { } candidateRootForWarnings
                ? EnumerateArray(candidateRootForWarnings, "warnings")
                    .Select(BuildWarningPreview)
                    .ToList()
                : []
        };
    }

    /// <summary>
    /// Maps one block candidate; missing spans become 1, missing coordinates 0, and a missing
    /// occupancy state "unknown".
    /// </summary>
    private static TrainControllerImportPreviewBlockCandidateDto BuildBlockCandidatePreview(JsonElement block)
    {
        var cells = EnumerateArray(block, "cells")
            .Select(BuildCellRef)
            .ToList();

        return new TrainControllerImportPreviewBlockCandidateDto
        {
            Id = GetString(block, "id") ?? string.Empty,
            Classification = GetString(block, "classification") ?? "block",
            Orientation = GetString(block, "orientation"),
            StartCol = GetInt(block, "startCol"),
            StartRow = GetInt(block, "startRow"),
            EndCol = GetInt(block, "endCol"),
            EndRow = GetInt(block, "endRow"),
            CenterCol = GetInt(block, "centerCol"),
            CenterRow = GetInt(block, "centerRow"),
            SpanWidth = Math.Max(1, GetInt(block, "spanWidth")),
            SpanHeight = Math.Max(1, GetInt(block, "spanHeight")),
            LengthCells = GetInt(block, "lengthCells"),
            ThicknessCells = GetInt(block, "thicknessCells"),
            OccupancyState = GetString(block, "occupancyState") ?? "unknown",
            Confidence = GetDouble(block, "confidence"),
            Reasons = ReadStringArray(block, "reasons"),
            PixelBounds = TryGetProperty(block, "pixelBounds", out var bounds) ? BuildPixelBounds(bounds) : null,
            Cells = cells
        };
    }

    /// <summary>
    /// Maps one text box candidate with the same defaults as block candidates, classification
    /// "text-box" when absent.
    /// </summary>
    private static TrainControllerImportPreviewTextBoxCandidateDto BuildTextBoxCandidatePreview(JsonElement textBox)
    {
        return new TrainControllerImportPreviewTextBoxCandidateDto
        {
            Id = GetString(textBox, "id") ?? string.Empty,
            Classification = GetString(textBox, "classification") ?? "text-box",
            ColorKind = GetString(textBox, "colorKind"),
            StartCol = GetInt(textBox, "startCol"),
            StartRow = GetInt(textBox, "startRow"),
            EndCol = GetInt(textBox, "endCol"),
            EndRow = GetInt(textBox, "endRow"),
            SpanWidth = Math.Max(1, GetInt(textBox, "spanWidth")),
            SpanHeight = Math.Max(1, GetInt(textBox, "spanHeight")),
            Confidence = GetDouble(textBox, "confidence"),
            Reasons = ReadStringArray(textBox, "reasons"),
            PixelBounds = TryGetProperty(textBox, "pixelBounds", out var bounds) ? BuildPixelBounds(bounds) : null
        };
    }

    /// <summary>
    /// Missing or non-integer col and row read as 0.
    /// </summary>
    private static TrainControllerImportPreviewCellRefDto BuildCellRef(JsonElement cell)
    {
        return new TrainControllerImportPreviewCellRefDto
        {
            Col = GetInt(cell, "col"),
            Row = GetInt(cell, "row")
        };
    }

    /// <summary>
    /// Each bound is rounded to four decimals by GetDouble, and missing values are 0.
    /// </summary>
    private static TrainControllerImportPreviewPixelBoundsDto BuildPixelBounds(JsonElement bounds)
    {
        return new TrainControllerImportPreviewPixelBoundsDto
        {
            X = GetDouble(bounds, "x"),
            Y = GetDouble(bounds, "y"),
            Width = GetDouble(bounds, "width"),
            Height = GetDouble(bounds, "height"),
            Area = GetDouble(bounds, "area")
        };
    }

    /// <summary>
    /// Missing counters read as 0 and missing maps as empty, so a sparse summary still maps without
    /// errors.
    /// </summary>
    private static TrainControllerImportPreviewSummaryDto BuildSummary(JsonElement summary)
    {
        return new TrainControllerImportPreviewSummaryDto
        {
            Records = GetInt(summary, "records"),
            WithAddress = GetInt(summary, "withAddress"),
            WithRoutes = GetInt(summary, "withRoutes"),
            BySwitchboard = ReadIntMap(summary, "bySwitchboard"),
            JoinStatus = ReadIntMap(summary, "joinStatus"),
            RailEvidenceStatus = ReadIntMap(summary, "railEvidenceStatus"),
            HoughRailEvidenceStatus = ReadIntMap(summary, "houghRailEvidenceStatus"),
            SeededRailEvidenceStatus = ReadIntMap(summary, "seededRailEvidenceStatus"),
            TurnoutCandidateEvidenceStatus = ReadIntMap(summary, "turnoutCandidateEvidenceStatus"),
            DraftSwitchboardCellStatus = ReadIntMap(summary, "draftSwitchboardCellStatus"),
            DraftElementTypeCode = ReadIntMap(summary, "draftElementTypeCode"),
            DraftOrientationStatus = ReadIntMap(summary, "draftOrientationStatus")
        };
    }

    /// <summary>
    /// Grid geometry in source image units; a missing field becomes 0, so a zero cell size means
    /// the artifact gave none.
    /// </summary>
    private static TrainControllerImportPreviewGridDto BuildGrid(JsonElement grid)
    {
        return new TrainControllerImportPreviewGridDto
        {
            OriginX = GetDouble(grid, "originX"),
            OriginY = GetDouble(grid, "originY"),
            CellWidth = GetDouble(grid, "cellWidth"),
            CellHeight = GetDouble(grid, "cellHeight"),
            Columns = GetInt(grid, "columns"),
            Rows = GetInt(grid, "rows")
        };
    }

    /// <summary>
    /// Counts are array lengths taken from the candidate file, so they include entries the preview
    /// later filters out.
    /// </summary>
    private static TrainControllerImportPreviewMetricsDto BuildMetrics(JsonElement cellCandidateRoot)
    {
        return new TrainControllerImportPreviewMetricsDto
        {
            Classifications = TryGetProperty(cellCandidateRoot, "classificationSummary", out var classificationSummary)
                ? ReadIntMap(classificationSummary)
                : [],
            TextBoxes = TryGetProperty(cellCandidateRoot, "textBoxSummary", out var textBoxSummary)
                ? ReadIntMap(textBoxSummary)
                : [],
            Blocks = TryGetProperty(cellCandidateRoot, "blockSummary", out var blockSummary)
                ? ReadIntMap(blockSummary)
                : [],
            AcceptedRailCommandCount = GetArrayLength(cellCandidateRoot, "drawCommands"),
            PossibleRailCommandCount = GetArrayLength(cellCandidateRoot, "possibleDrawCommands"),
            CellCandidateCount = GetArrayLength(cellCandidateRoot, "cellCandidates"),
            RejectedPrimitiveCount = GetArrayLength(cellCandidateRoot, "rejectedPrimitives"),
            WarningCount = GetArrayLength(cellCandidateRoot, "warnings")
        };
    }

    /// <summary>
    /// Connectivity totals from the candidate file; a missing field reads as 0.
    /// </summary>
    private static TrainControllerImportPreviewConnectivityDto BuildConnectivity(JsonElement connectivity)
    {
        return new TrainControllerImportPreviewConnectivityDto
        {
            ComponentCount = GetInt(connectivity, "componentCount"),
            AcceptedRailCommandsBefore = GetInt(connectivity, "acceptedRailCommandsBefore"),
            AcceptedRailCommandsAfter = GetInt(connectivity, "acceptedRailCommandsAfter"),
            PossibleRailCommandsBefore = GetInt(connectivity, "possibleRailCommandsBefore"),
            PossibleRailCommandsAfter = GetInt(connectivity, "possibleRailCommandsAfter"),
            DowngradedToPossibleRail = GetInt(connectivity, "downgradedToPossibleRail"),
            IsolatedComponentCount = GetInt(connectivity, "isolatedComponentCount"),
            SmallIsolatedComponentCount = GetInt(connectivity, "smallIsolatedComponentCount"),
            LargestComponentCellCount = GetInt(connectivity, "largestComponentCellCount")
        };
    }

    /// <summary>
    /// A missing decision becomes "unknown", which BuildEffectiveDecisionMap seeds as pending.
    /// </summary>
    private static TrainControllerImportPreviewRailComponentDto BuildRailComponentPreview(JsonElement component)
    {
        return new TrainControllerImportPreviewRailComponentDto
        {
            Id = GetString(component, "id") ?? string.Empty,
            Decision = GetString(component, "decision") ?? "unknown",
            CommandCount = GetInt(component, "commandCount"),
            CellCount = GetInt(component, "cellCount"),
            AcceptedCommandCount = GetInt(component, "acceptedCommandCount"),
            DowngradedCommandCount = GetInt(component, "downgradedCommandCount"),
            MaxPathCellCount = GetInt(component, "maxPathCellCount"),
            MaxConfidence = GetDouble(component, "maxConfidence"),
            SourcePrimitiveIds = ReadStringArray(component, "sourcePrimitiveIds"),
            Bounds = TryGetProperty(component, "bounds", out var bounds) ? BuildBounds(bounds) : null
        };
    }

    /// <summary>
    /// Used for both accepted and possible command arrays; the classification is read from the file
    /// rather than from the list the command came from.
    /// </summary>
    private static TrainControllerImportPreviewRailCommandDto BuildRailCommandPreview(JsonElement command)
    {
        return new TrainControllerImportPreviewRailCommandDto
        {
            Id = GetString(command, "id") ?? string.Empty,
            SourcePrimitiveId = GetString(command, "sourcePrimitiveId"),
            Classification = GetString(command, "classification") ?? "possible-rail",
            StartCol = GetInt(command, "startCol"),
            StartRow = GetInt(command, "startRow"),
            EndCol = GetInt(command, "endCol"),
            EndRow = GetInt(command, "endRow"),
            Direction = GetString(command, "direction"),
            PathCellCount = GetInt(command, "pathCellCount"),
            Confidence = GetDouble(command, "confidence"),
            Reasons = ReadStringArray(command, "classificationReasons"),
            ConnectivityDecision = TryGetProperty(command, "connectivity", out var connectivity) ? GetString(connectivity, "decision") : null,
            ComponentId = TryGetProperty(command, "connectivity", out var connectivityForComponent) ? GetString(connectivityForComponent, "componentId") : null
        };
    }

    /// <summary>
    /// Warnings lack an id, so every field here feeds GetWarningKey and changes to them change the
    /// decision key.
    /// </summary>
    private static TrainControllerImportPreviewWarningDto BuildWarningPreview(JsonElement warning)
    {
        return new TrainControllerImportPreviewWarningDto
        {
            PrimitiveId = GetString(warning, "primitiveId"),
            Message = GetString(warning, "message") ?? string.Empty,
            ClassificationReasons = ReadStringArray(warning, "classificationReasons"),
            ConnectivityDecision = TryGetProperty(warning, "connectivity", out var connectivity) ? GetString(connectivity, "decision") : null,
            Start = TryGetProperty(warning, "start", out var start) ? BuildPoint(start) : null,
            End = TryGetProperty(warning, "end", out var end) ? BuildPoint(end) : null
        };
    }

    /// <summary>
    /// Flattens one join record into a draft cell, pulling in orientation, binding and rail
    /// evidence when present; returns null when the record has no draft cell.
    /// </summary>
    private static TrainControllerImportPreviewDraftCellDto? BuildDraftCellPreview(JsonElement record)
    {
        if (!TryGetProperty(record, "draftSwitchboardCell", out var draft)
            || !TryGetProperty(draft, "cell", out var cell))
        {
            return null;
        }

        // default(JsonElement) has ValueKind Undefined, which TryGetProperty and the readers treat
        // as a missing object.
        var orientation = TryGetProperty(draft, "orientationEvidence", out var orientationEvidence)
            ? orientationEvidence
            : default;
        // A record without a binding candidate leaves every binding field null, through the same
        // Undefined handling.
        var binding = TryGetProperty(record, "bindingCandidate", out var bindingCandidate)
            ? bindingCandidate
            : default;
        var railEvidence = TryGetProperty(record, "rasterEvidence", out var evidence)
            ? evidence
            : default;
        // Rail evidence is optional; default elements stand in for missing objects and the helpers
        // below treat Undefined as absent.
        var combinedRail = railEvidence.ValueKind != JsonValueKind.Undefined
            && TryGetProperty(railEvidence, "combinedRail", out var combined)
            ? combined
            : default;

        // Address fields fall back on each other: a cell without dccAddress but with
        // protocolAddress 12 gets 12 for both, while two present values are each kept.
        return new TrainControllerImportPreviewDraftCellDto
        {
            SourceDetailId = GetString(record, "sourceDetailId"),
            SwitchboardName = GetString(record, "switchboardName"),
            ObjectType = GetString(record, "objectType"),
            Line = TryGetProperty(record, "trainControllerCell", out var tcCell) ? GetInt(tcCell, "line") : 0,
            Column = TryGetProperty(record, "trainControllerCell", out var tcColumn) ? GetInt(tcColumn, "column") : 0,
            Status = GetString(draft, "status") ?? "unknown",
            ElementTypeCode = GetString(cell, "elementTypeCode"),
            Name = GetString(cell, "name"),
            DccAddress = GetNullableInt(cell, "dccAddress") ?? GetNullableInt(binding, "protocolAddress"),
            ConnectionIndex = GetNullableInt(binding, "connectionIndex"),
            ConnectionName = GetString(binding, "connectionName"),
            ProtocolAddress = GetNullableInt(binding, "protocolAddress") ?? GetNullableInt(cell, "dccAddress"),
            BindingSource = GetString(binding, "source"),
            Orientation = (byte)GetInt(cell, "orientation"),
            OrientationName = GetString(cell, "orientationName"),
            SpanWidth = Math.Max(1, GetInt(cell, "spanWidth")),
            SpanHeight = Math.Max(1, GetInt(cell, "spanHeight")),
            ConfigJsonCandidate = GetRawJsonOrString(draft, "configJsonCandidate"),
            OrientationStatus = orientation.ValueKind == JsonValueKind.Undefined ? "missing" : GetString(orientation, "status") ?? "missing",
            OrientationConfidence = orientation.ValueKind == JsonValueKind.Undefined ? 0 : GetDouble(orientation, "confidence"),
            RailStatus = combinedRail.ValueKind == JsonValueKind.Undefined ? null : GetString(combinedRail, "status"),
            RailSource = combinedRail.ValueKind == JsonValueKind.Undefined ? null : GetString(combinedRail, "source"),
            JoinStatus = GetString(record, "joinStatus"),
            Confidence = GetDouble(record, "confidence")
        };
    }

    /// <summary>
    /// Keeps missing coordinates as null rather than 0, so absent bounds stay visible.
    /// </summary>
    private static TrainControllerImportPreviewBoundsDto BuildBounds(JsonElement element)
    {
        return new TrainControllerImportPreviewBoundsDto
        {
            StartCol = GetNullableInt(element, "startCol"),
            StartRow = GetNullableInt(element, "startRow"),
            EndCol = GetNullableInt(element, "endCol"),
            EndRow = GetNullableInt(element, "endRow")
        };
    }

    /// <summary>
    /// Null coordinates in a point format as empty text in warning keys.
    /// </summary>
    private static TrainControllerImportPreviewPointDto BuildPoint(JsonElement element)
    {
        return new TrainControllerImportPreviewPointDto
        {
            Col = GetNullableInt(element, "col"),
            Row = GetNullableInt(element, "row")
        };
    }

    /// <summary>
    /// Returns cloned items of an array property, or an empty sequence when the property is missing
    /// or not an array.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateArray(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // Items are cloned so callers can use them after the owning JsonDocument is disposed.
        return array.EnumerateArray().Select(static item => item.Clone()).ToList();
    }

    /// <summary>
    /// A missing or non-array property counts as 0.
    /// </summary>
    private static int GetArrayLength(JsonElement element, string propertyName)
    {
        return TryGetProperty(element, propertyName, out var array) && array.ValueKind == JsonValueKind.Array
            ? array.GetArrayLength()
            : 0;
    }

    /// <summary>
    /// Reads an object of name-to-count pairs, either from a named property or from the element
    /// itself when no name is given.
    /// </summary>
    private static Dictionary<string, int> ReadIntMap(JsonElement element, string? propertyName = null)
    {
        var target = propertyName is null
            ? element
            : (TryGetProperty(element, propertyName, out var property) ? property : default);

        // A missing property gives a default element with Undefined kind, so it returns an empty
        // map like any non-object.
        if (target.ValueKind != JsonValueKind.Object)
        {
            return [];
        }

        // Non-number values are skipped, but a number such as 1.5 makes GetInt32 throw, and names
        // differing only in case make ToDictionary throw.
        return target.EnumerateObject()
            .Where(static property => property.Value.ValueKind == JsonValueKind.Number)
            .ToDictionary(static property => property.Name, static property => property.Value.GetInt32(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads an array as strings, skipping null, empty and whitespace entries.
    /// </summary>
    private static List<string> ReadStringArray(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // Non-string items use their JSON text, so 3 becomes "3"; a JSON null becomes empty text
        // and is dropped.
        return array.EnumerateArray()
            .Select(static value => value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString())
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Cast<string>()
            .ToList();
    }

    /// <summary>
    /// Property lookup that treats a missing or null element as "no property" instead of throwing.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement property)
    {
        if (element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            property = default;
            return false;
        }

        // Only Undefined and Null are guarded; calling this on a string or array element still
        // throws InvalidOperationException from JsonElement.
        return element.TryGetProperty(propertyName, out property);
    }

    /// <summary>
    /// Separators are trimmed and a separator is appended before the prefix test, so a root of
    /// "/data/run" does not accept "/data/run2/x". Comparison ignores case only on Windows.
    /// </summary>
    private static bool IsSameOrChildPath(string path, string root)
    {
        // Case-insensitive only on Windows; everywhere else a differently cased path counts as
        // outside the root.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // Trimming trailing separators makes "/data/run/" and "/data/run" compare equal.
        var normalizedPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Both separator styles are tried so a root resolved with the alternate separator still
        // matches.
        return string.Equals(normalizedPath, normalizedRoot, comparison)
            || normalizedPath.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, comparison)
            || normalizedPath.StartsWith(normalizedRoot + Path.AltDirectorySeparatorChar, comparison);
    }

    /// <summary>
    /// Returns a string property's value, or the JSON text of other kinds, so a number 12 reads as
    /// "12"; missing or null gives null.
    /// </summary>
    private static string? GetString(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var property) || property.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return property.ValueKind == JsonValueKind.String ? property.GetString() : property.ToString();
    }

    /// <summary>
    /// Keeps an object or array as raw JSON text, while a string property returns its unescaped
    /// value, so config stored either as an object or as a JSON string reaches ParseJsonObject the
    /// same way.
    /// </summary>
    private static string? GetRawJsonOrString(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var property) || property.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return property.ValueKind == JsonValueKind.String ? property.GetString() : property.GetRawText();
    }

    /// <summary>
    /// Missing, null, non-numeric and out-of-range values all read as 0, so callers cannot tell an
    /// absent value from a real 0.
    /// </summary>
    private static int GetInt(JsonElement element, string propertyName)
    {
        return GetNullableInt(element, propertyName).GetValueOrDefault();
    }

    /// <summary>
    /// Returns null for anything that is not an integer fitting in Int32, such as "5" as a string
    /// or 2.5.
    /// </summary>
    private static int? GetNullableInt(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var property) || property.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // Non-numeric or out-of-range values yield null rather than throwing, and GetInt turns
        // that into 0.
        return property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var value) ? value : null;
    }

    /// <summary>
    /// Missing, null and non-numeric values read as 0.
    /// </summary>
    private static double GetDouble(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var property) || property.ValueKind == JsonValueKind.Null)
        {
            return 0;
        }

        // Doubles are rounded to four decimals, so a confidence of 0.123456 is reported as 0.1235.
        return property.ValueKind == JsonValueKind.Number && property.TryGetDouble(out var value)
            ? Math.Round(value, 4)
            : 0;
    }
}
