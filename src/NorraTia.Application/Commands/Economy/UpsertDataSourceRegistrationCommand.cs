/*
 * Inserts or updates a data source registration keyed by source key and organization, and reports
 * which of the two happened. The validator rejects an empty key, name, license or attribution,
 * over-long values, and an empty Guid as organization. The handler looks up a matching row visible
 * to that tenant, then either calls Update on it or builds a new aggregate through
 * DataSourceRegistration.Create and adds it. Either path saves once, and an ArgumentException
 * raised in the handler becomes a Failure result.
 */
namespace NorraTia.Application.Commands.Economy;

using System;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Extensions;
using NorraTia.Domain.Entities.Economy;
using NorraTia.SharedKernel;

/// <summary>
/// UPSERT of a row in
/// <c>econ.dp_data_source_registrations</c>.
///
/// Idempotent: re-running updates the existing row matched by
/// <see cref="SourceKey"/> and <see cref="OrganizationId"/>
/// rather than creating a duplicate. New rows are inserted as
/// <see cref="DataSourceRegistration.Create"/> aggregates.
/// </summary>
public record UpsertDataSourceRegistrationCommand : ICommand<Result<UpsertDataSourceRegistrationResult>>
{
    /// <summary>
    /// SourceKey together with OrganizationId is the match key for the upsert, and the validator
    /// caps it at 100 characters.
    /// </summary>
    public string SourceKey { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    /// <summary>Human license name, e.g. "Open Database License (ODbL) v1.0".</summary>
    public string License { get; init; } = string.Empty;

    /// <summary>Attribution string surfaced alongside the source's data.</summary>
    public string AttributionText { get; init; } = string.Empty;

    /// <summary>Whether the license permits persisting source data beyond a
    /// short-lived cache.</summary>
    public bool IsPersistable { get; init; }

    /// <summary>
    /// These four optional fields are passed unchanged to both Create and Update, so leaving one
    /// null on an update hands null to Update for that field.
    /// </summary>
    public string? Publisher { get; init; }
    public string? LicenseUrl { get; init; }
    public string? SourceUrl { get; init; }
    public string? AccessNotes { get; init; }

    /// <summary>Owning organization; null for a row shared by all tenants.</summary>
    public Guid? OrganizationId { get; init; }
}

/// <summary>
/// Result of an upsert. <see cref="Created"/> distinguishes a fresh insert
/// (true) from an update over an existing <see cref="UpsertDataSourceRegistrationCommand.SourceKey"/>
/// (false) so the caller can log a meaningful summary.
/// </summary>
public record UpsertDataSourceRegistrationResult
{
    /// <summary>
    /// On update this is the existing row's id; on insert it is the id of the new aggregate.
    /// </summary>
    public Guid Id { get; init; }
    public bool Created { get; init; }
}

public class UpsertDataSourceRegistrationCommandValidator : AbstractValidator<UpsertDataSourceRegistrationCommand>
{
    public UpsertDataSourceRegistrationCommandValidator()
    {
        RuleFor(x => x.SourceKey)
            .NotEmpty()
            .MaximumLength(100);

        RuleFor(x => x.DisplayName)
            .NotEmpty()
            .MaximumLength(200);

        RuleFor(x => x.License)
            .NotEmpty()
            .MaximumLength(100);

        RuleFor(x => x.AttributionText)
            .NotEmpty();

        // A null organization passes and means a row shared by all tenants, but a supplied value
        // must not be Guid.Empty, so an empty Guid cannot stand in for the shared case.
        RuleFor(x => x.OrganizationId)
            .Must(id => !id.HasValue || id.Value != Guid.Empty)
            .WithMessage("OrganizationId, when supplied, must be non-empty.");
    }
}

public class UpsertDataSourceRegistrationCommandHandler
    : ICommandHandler<UpsertDataSourceRegistrationCommand, Result<UpsertDataSourceRegistrationResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpsertDataSourceRegistrationCommandHandler> _logger;

    public UpsertDataSourceRegistrationCommandHandler(
        IApplicationDbContext context,
        ILogger<UpsertDataSourceRegistrationCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<UpsertDataSourceRegistrationResult>> HandleAsync(
        UpsertDataSourceRegistrationCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // VisibleToTenant narrows the query to rows the tenant may see, and the explicit
            // equality then keeps only rows owned by exactly that organization, or only shared
            // rows when it is null. For tenant X, a shared row with the same key therefore does
            // not match, and a new row owned by X is inserted.
            var existing = await _context.DataSourceRegistrations
                .VisibleToTenant(command.OrganizationId)
                .Where(d => d.SourceKey == command.SourceKey && d.OrganizationId == command.OrganizationId)
                .FirstOrDefaultAsync(cancellationToken);

            // Running twice with key K and a null organization first inserts (Created = true); the
            // second call finds that row and updates it (Created = false).
            if (existing is not null)
            {
                // Only the descriptive fields are passed, so SourceKey and OrganizationId stay as
                // they were matched.
                existing.Update(
                    displayName: command.DisplayName,
                    license: command.License,
                    attributionText: command.AttributionText,
                    isPersistable: command.IsPersistable,
                    publisher: command.Publisher,
                    licenseUrl: command.LicenseUrl,
                    sourceUrl: command.SourceUrl,
                    accessNotes: command.AccessNotes);

                await _context.SaveChangesAsync(cancellationToken);

                _logger.LogInformation(
                    "Updated DataSourceRegistration {SourceKey} ({Id})",
                    existing.SourceKey,
                    existing.Id);

                return Result<UpsertDataSourceRegistrationResult>.Success(
                    new UpsertDataSourceRegistrationResult { Id = existing.Id, Created = false });
            }

            // The organization is fixed here at creation, because Update takes no organization
            // argument.
            var registration = DataSourceRegistration.Create(
                sourceKey: command.SourceKey,
                displayName: command.DisplayName,
                license: command.License,
                attributionText: command.AttributionText,
                isPersistable: command.IsPersistable,
                publisher: command.Publisher,
                licenseUrl: command.LicenseUrl,
                sourceUrl: command.SourceUrl,
                accessNotes: command.AccessNotes,
                organizationId: command.OrganizationId);

            _context.DataSourceRegistrations.Add(registration);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created DataSourceRegistration {SourceKey} ({Id})",
                registration.SourceKey,
                registration.Id);

            return Result<UpsertDataSourceRegistrationResult>.Success(
                new UpsertDataSourceRegistrationResult { Id = registration.Id, Created = true });
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException thrown by Create or Update is logged with the source key and
            // returned as a Failure carrying its message. Other exception types are not caught and
            // reach the caller.
            _logger.LogWarning(
                ex,
                "Invalid UpsertDataSourceRegistrationCommand for {SourceKey}",
                command.SourceKey);

            return Result<UpsertDataSourceRegistrationResult>.Failure(ex.Message);
        }
    }
}
