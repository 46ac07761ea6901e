/*
 * Validates and applies a change to the transponder settings of one rolling-stock piece in the
 * current tenant. The validator checks the id, the detection-system name and the sign of the
 * address. The handler re-checks the id, confirms the piece exists, then finds or creates its
 * decoder and calls SetTransponder. A single save at the end persists a newly created decoder and
 * its transponder together. Expected failures come back as Result failures with a message, and
 * only an ArgumentException from SetTransponder is turned into one.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Sets (or clears) a rolling-stock transponder address + detection system. The transponder lives on the piece's DECODER row.
/// The handler resolves the piece's first live decoder (<c>CreatedAt asc, Id asc</c>) and writes the transponder there; if the
/// piece has NO decoder yet it creates one in the same call, which then REQUIRES <see cref="DecoderProfileId"/> and <see cref="DccAddress"/>.
/// </summary>
public sealed record SetRollingStockTransponderCommand : ICommand<Result<SetRollingStockTransponderResult>>
{
    public Guid RollingStockId { get; init; }
    public int? TransponderAddress { get; init; }
    public string? DetectionSystem { get; init; }
    public Guid? DecoderProfileId { get; init; }
    public int? DccAddress { get; init; }
}

public sealed record SetRollingStockTransponderResult
{
    /// <summary>The decoder row that was written (existing or newly created).</summary>
    public Guid RollingStockDecoderId { get; init; }

    /// <summary>True when this call created the piece's first decoder row.</summary>
    public bool DecoderCreated { get; init; }
}

public sealed class SetRollingStockTransponderCommandValidator : AbstractValidator<SetRollingStockTransponderCommand>
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "railcom" is rejected. A null DetectionSystem
    /// passes and reaches the handler unchanged.
    /// </summary>
    private static readonly string[] ValidDetectionSystems = new[] { "RailCom", "Transponding", "Muet", "HELMO" };

    public SetRollingStockTransponderCommandValidator()
    {
        RuleFor(x => x.RollingStockId).NotEmpty();

        RuleFor(x => x.DetectionSystem)
            .Must(ds => ds == null || ValidDetectionSystems.Contains(ds))
            .WithMessage("DetectionSystem must be one of: " + string.Join(", ", ValidDetectionSystems) + ".");

        // The When guard stops the null-forgiving Value from being read when the address is null.
        // Null passes, while 0 or -5 fail.
        RuleFor(x => x.TransponderAddress!.Value)
            .GreaterThan(0)
            .When(x => x.TransponderAddress.HasValue)
            .WithMessage("TransponderAddress must be a positive value when provided.");
    }
}

public sealed class SetRollingStockTransponderCommandHandler : ICommandHandler<SetRollingStockTransponderCommand, Result<SetRollingStockTransponderResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public SetRollingStockTransponderCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<SetRollingStockTransponderResult>> HandleAsync(SetRollingStockTransponderCommand command, CancellationToken cancellationToken = default)
    {
        // Repeats the validator's check so that an empty id is rejected even when the handler runs
        // without validation.
        if (command.RollingStockId == Guid.Empty)
        {
            return Result<SetRollingStockTransponderResult>.Failure("RollingStockId is required.");
        }

        var tenantId = _tenantService.GetCurrentTenantId();

        var rollingStockExists = await _context.RollingStocks
            .AnyAsync(rs => rs.Id == command.RollingStockId && rs.OrganizationId == tenantId && rs.DeletedAt == null, cancellationToken);

        if (!rollingStockExists)
        {
            return Result<SetRollingStockTransponderResult>.Failure("Rolling stock not found.");
        }

        // Ordering by CreatedAt and then Id makes the choice repeatable when a piece has several
        // live decoders, with Id breaking ties on CreatedAt.
        var decoder = await _context.RollingStockDecoders
            .Where(d => d.RollingStockId == command.RollingStockId && d.OrganizationId == tenantId && d.DeletedAt == null)
            .OrderBy(d => d.CreatedAt)
            .ThenBy(d => d.Id)
            .FirstOrDefaultAsync(cancellationToken);

        var created = false;

        if (decoder == null)
        {
            // The pattern matches unwrap the nullable values, so a missing or empty profile id, or
            // a missing address, fails before anything is added. For example, a DecoderProfileId
            // with a null DccAddress returns this failure, while a DccAddress of 0 gets through
            // this check.
            if (command.DecoderProfileId is not Guid profileId || profileId == Guid.Empty || command.DccAddress is not int dccAddress)
            {
                return Result<SetRollingStockTransponderResult>.Failure(
                    "This rolling stock has no decoder yet; a DecoderProfileId and DccAddress are required to create one before a transponder can be set.");
            }

            decoder = RollingStockDecoder.Create(
                tenantId,
                command.RollingStockId,
                profileId,
                dccAddress);

            // The new decoder is only tracked at this point, so if SetTransponder throws below,
            // the handler returns before anything is written.
            _context.RollingStockDecoders.Add(decoder);
            created = true;
        }

        // Any exception type other than ArgumentException propagates out of the handler instead of
        // becoming a Result failure.
        try
        {
            decoder.SetTransponder(command.TransponderAddress, command.DetectionSystem);
        }
        catch (ArgumentException ex)
        {
            return Result<SetRollingStockTransponderResult>.Failure(ex.Message);
        }

        // This one save covers both the insert of a newly created decoder and the transponder
        // update.
        await _context.SaveChangesAsync(cancellationToken);

        return Result<SetRollingStockTransponderResult>.Success(new SetRollingStockTransponderResult
        {
            RollingStockDecoderId = decoder.Id,
            DecoderCreated = created
        });
    }
}
