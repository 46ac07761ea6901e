using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Operations.Npc;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Application.Commands.Operations.Npc;

/// <summary>
/// Pre-loads a <b>persona's own</b> session store with the skills its anchoring NPC role needs,
/// from two sources, tagged
/// <see cref="NorraTia.Domain.Entities.Operations.Npc.NpcStoreSource.Bootstrap"/>:
/// <list type="bullet">
/// <item><description>the role's <see cref="NpcRoleSkillBaseline"/> rows for the simulation's
/// <see cref="RailroadEra"/>, tagged <c>"bootstrap:baseline"</c>, then</description></item>
/// <item><description>the role's catalog <c>BaselineSkillSetJson</c> built-in skill set,
/// tagged <c>"bootstrap:catalog"</c>. <c>BaselineSkillSetJson</c> is JSON <b>metadata only</b>
/// (a JSON array of <c>{"path","name","description","importance"}</c>); parsing it here
/// materializes skills in the persona's store, not a <c>ResponseTemplate</c>.</description></item>
/// </list>
///
/// <para><b>Idempotent no-op</b> once the persona already has any non-deleted skill rows in the session
/// — returns <c>AlreadyBootstrapped = true</c> and writes nothing.</para>
///
/// <para>Organization-scoped; persists the store rows immediately.</para>
/// </summary>
public record BootstrapNpcSessionStoresCommand : ICommand<Result<BootstrapNpcSessionStoresResult>>
{
    /// <summary>Required.</summary>
    public Guid OrganizationId { get; init; }

    /// <summary>Required. The operations session the persona's store lives in.</summary>
    public Guid OpsSessionId { get; init; }

    /// <summary>Required. The persona bootstrapping its own store.</summary>
    public Guid NpcPersonaId { get; init; }

    /// <summary>Required. The anchoring NPC role's code.</summary>
    public string RoleCode { get; init; } = string.Empty;

    /// <summary>The simulation era — picks the era-matched baseline rows and per-era catalog row.</summary>
    public RailroadEra Era { get; init; }
}

/// <summary>Outcome of <see cref="BootstrapNpcSessionStoresCommand"/>.</summary>
public record BootstrapNpcSessionStoresResult
{
    /// <summary>
    /// Skills actually materialized into the persona's store: results of
    /// the role-baseline lookup ∪ built-ins parsed from the per-role catalog row's JSON metadata,
    /// de-duplicated by skill <c>Path</c> (baseline wins on collision).
    /// </summary>
    public int SkillsPreloaded { get; init; }

    /// <summary>
    /// <see langword="true"/> when the persona's store already had rows and nothing was written
    /// (idempotent no-op); <see langword="false"/> when this call performed the bootstrap preload.
    /// </summary>
    public bool AlreadyBootstrapped { get; init; }
}

/// <summary>Validates <see cref="BootstrapNpcSessionStoresCommand"/>.</summary>
public class BootstrapNpcSessionStoresCommandValidator : AbstractValidator<BootstrapNpcSessionStoresCommand>
{
    public BootstrapNpcSessionStoresCommandValidator()
    {
        RuleFor(x => x.OrganizationId).NotEmpty();
        RuleFor(x => x.OpsSessionId).NotEmpty();
        RuleFor(x => x.NpcPersonaId).NotEmpty();
        // The 64-character limit applies to the raw input, not the trimmed code the handler uses.
        RuleFor(x => x.RoleCode).NotEmpty().MaximumLength(64);
    }
}

/// <summary>
/// Handler for <see cref="BootstrapNpcSessionStoresCommand"/>. Preloads the <b>persona's own</b> store
/// from the role's skill baseline and the role catalog's built-in skill set.
/// </summary>
public class BootstrapNpcSessionStoresCommandHandler
    : ICommandHandler<BootstrapNpcSessionStoresCommand, Result<BootstrapNpcSessionStoresResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<BootstrapNpcSessionStoresCommandHandler> _logger;

    public BootstrapNpcSessionStoresCommandHandler(
        IApplicationDbContext context,
        ILogger<BootstrapNpcSessionStoresCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Result<BootstrapNpcSessionStoresResult>> HandleAsync(
        BootstrapNpcSessionStoresCommand command,
        CancellationToken cancellationToken = default)
    {
        // These checks repeat the validator's rules so the handler refuses bad input even when it
        // is called without validation.
        if (command.OrganizationId == Guid.Empty)
        {
            return Result<BootstrapNpcSessionStoresResult>.Failure("OrganizationId is required.");
        }

        if (command.OpsSessionId == Guid.Empty)
        {
            return Result<BootstrapNpcSessionStoresResult>.Failure("OpsSessionId is required.");
        }

        if (command.NpcPersonaId == Guid.Empty)
        {
            return Result<BootstrapNpcSessionStoresResult>.Failure("NpcPersonaId is required.");
        }

        if (string.IsNullOrWhiteSpace(command.RoleCode))
        {
            return Result<BootstrapNpcSessionStoresResult>.Failure("RoleCode is required.");
        }

        // The trimmed code is used for both lookups, so surrounding spaces in the input do not
        // cause a miss.
        var roleCode = command.RoleCode.Trim();

        // Idempotency: once the persona has any skill rows in this session, the preload
        // already ran — no-op without writing. Soft-deleted rows don't count as a prior bootstrap.
        var alreadyBootstrapped = await _context.NpcSessionSkills
            .AnyAsync(
                s => s.OpsSessionId == command.OpsSessionId
                     && s.NpcPersonaId == command.NpcPersonaId
                     && s.DeletedAt == null,
                cancellationToken);

        if (alreadyBootstrapped)
        {
            _logger.LogDebug(
                "NPC session-store bootstrap is a no-op for persona {PersonaId} in session {SessionId} (already bootstrapped).",
                command.NpcPersonaId,
                command.OpsSessionId);

            return Result<BootstrapNpcSessionStoresResult>.Success(new BootstrapNpcSessionStoresResult
            {
                SkillsPreloaded = 0,
                AlreadyBootstrapped = true
            });
        }

        // De-dup by path per persona (the unique store key) — the baseline (2a) wins over the catalog
        // baseline-set (2b) on a path collision.
        var addedPaths = new HashSet<string>(StringComparer.Ordinal);
        // Counts only rows actually added, so skipped duplicates do not inflate the reported
        // total.
        var preloaded = 0;

        // 2a — the role's skill baseline, filtered to the simulation era.
        var baselineRows = await _context.NpcRoleSkillBaseline
            .Where(b => b.OrganizationId == command.OrganizationId
                        && b.RoleCode == roleCode
                        && b.Era == command.Era
                        && b.DeletedAt == null)
            .ToListAsync(cancellationToken);

        foreach (var row in baselineRows)
        {
            // A duplicate path within the baseline rows keeps only the first row read, so at most
            // one store row is created per path.
            if (!addedPaths.Add(row.Path))
            {
                continue;
            }

            var skill = NpcSessionSkill.Create(
                command.OrganizationId,
                command.OpsSessionId,
                command.NpcPersonaId,
                row.Path,
                row.Name,
                row.Description,
                NpcStoreSource.Bootstrap,
                5,
                row.Effectiveness,
                "bootstrap:baseline");

            _context.NpcSessionSkills.Add(skill);
            preloaded++;
        }

        // 2b — the per-role catalog's built-in baseline skill set (metadata-only JSON; materialized into
        // the store, NOT a ResponseTemplate).
        var catalog = await _context.NpcRoleBehaviorCatalogs
            .FirstOrDefaultAsync(
                c => c.RoleCode == roleCode && c.Era == command.Era && c.DeletedAt == null,
                cancellationToken);

        // With no catalog row, only baseline skills are written, and the bootstrap still counts as
        // done.
        if (catalog is not null)
        {
            foreach (var builtin in ParseBuiltinSkillSet(catalog.BaselineSkillSetJson))
            {
                // Paths already taken by a baseline row are skipped, which is how the baseline
                // wins on a collision.
                if (!addedPaths.Add(builtin.Path))
                {
                    continue;
                }

                var skill = NpcSessionSkill.Create(
                    command.OrganizationId,
                    command.OpsSessionId,
                    command.NpcPersonaId,
                    builtin.Path,
                    builtin.Name,
                    builtin.Description,
                    NpcStoreSource.Bootstrap,
                    builtin.Importance,
                    0.5f,
                    "bootstrap:catalog");

                _context.NpcSessionSkills.Add(skill);
                preloaded++;
            }
        }

        // One save covers both sources. If the role yields no skills, nothing is written, and a
        // later call will try again because the idempotency check finds no rows.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Bootstrapped {Count} skill(s) into persona {PersonaId}'s store for session {SessionId} (role {Role}, era {Era}).",
            preloaded,
            command.NpcPersonaId,
            command.OpsSessionId,
            roleCode,
            command.Era);

        // When neither source yields a skill, SkillsPreloaded is 0 and AlreadyBootstrapped is
        // false, which tells this case apart from the no-op.
        return Result<BootstrapNpcSessionStoresResult>.Success(new BootstrapNpcSessionStoresResult
        {
            SkillsPreloaded = preloaded,
            AlreadyBootstrapped = false
        });
    }

    /// <summary>
    /// Parses the catalog's <c>BaselineSkillSetJson</c> (JSON metadata) into skill entries: a JSON array of
    /// <c>{"path","name","description","importance"}</c> objects (<c>importance</c> optional, default
    /// mid). <b>Tolerant</b>: a null/empty/whitespace string, malformed JSON, a non-array root, a
    /// non-object element, or an object missing required string fields yields whatever valid entries
    /// were found. <b>Metadata only</b>: this method does not touch <c>ResponseTemplate</c>.
    /// </summary>
    private static IEnumerable<BuiltinSkill> ParseBuiltinSkillSet(string? baselineSkillSetJson)
    {
        if (string.IsNullOrWhiteSpace(baselineSkillSetJson))
        {
            yield break;
        }

        // Parsing sits in its own try because a yield return cannot appear inside a try block that
        // has a catch.
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(baselineSkillSetJson);
        }
        catch (JsonException)
        {
            yield break;
        }

        // The document is disposed when enumeration ends or stops early, which releases its pooled
        // buffers.
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                yield break;
            }

            foreach (var el in document.RootElement.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var path = GetString(el, "path");
                var name = GetString(el, "name");
                var description = GetString(el, "description");

                // Entries lacking any of the three text fields are dropped rather than failing the
                // whole set.
                if (string.IsNullOrWhiteSpace(path)
                    || string.IsNullOrWhiteSpace(name)
                    || string.IsNullOrWhiteSpace(description))
                {
                    continue;
                }

                // Importance defaults to 5 when it is missing, non-numeric or not a whole Int32. A
                // given value is clamped to 1..10, so 0 becomes 1 and 42 becomes 10.
                var importance = 5;
                if (el.TryGetProperty("importance", out var importanceEl)
                    && importanceEl.ValueKind == JsonValueKind.Number
                    && importanceEl.TryGetInt32(out var parsedImportance))
                {
                    importance = Math.Clamp(parsedImportance, 1, 10);
                }

                // The results are lazy, so the JSON is parsed only while the caller's loop
                // enumerates them.
                yield return new BuiltinSkill(path, name, description, importance);
            }
        }
    }

    /// <summary>String property accessor returning <c>null</c> for a missing or non-string value.</summary>
    private static string? GetString(JsonElement el, string prop)
        => el.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Carries one parsed catalog entry; Importance is always within 1..10.
    /// </summary>
    private readonly record struct BuiltinSkill(
        string Path,
        string Name,
        string Description,
        int Importance);
}
