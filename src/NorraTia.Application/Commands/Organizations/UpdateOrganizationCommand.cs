using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Organizations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Organizations;

public class UpdateOrganizationCommand : ICommand<bool>
{
    public string Name { get; set; } = string.Empty;
    // String rather than the enum so the wire contract doesn't depend on the Domain assembly,
    // and a bad value surfaces as a clean validation/parse error instead of a deserialization one.
    public string? Type { get; set; }
    public string? Description { get; set; }
    public string? Website { get; set; }
    public string? Phone { get; set; }

    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string City { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string? PostalCode { get; set; }
    public string Country { get; set; } = string.Empty;

    public string TimeZone { get; set; } = "America/New_York";
    public string Currency { get; set; } = "USD";
}

public class UpdateOrganizationCommandHandler : ICommandHandler<UpdateOrganizationCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdateOrganizationCommandHandler> _logger;

    public UpdateOrganizationCommandHandler(
        IApplicationDbContext context,
        ILogger<UpdateOrganizationCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(UpdateOrganizationCommand command, CancellationToken cancellationToken)
    {
        // Get organization from context
        var organizationId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context");

        var organization = await _context.Organizations
            .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken)
            ?? throw new InvalidOperationException("Organization not found");

        var requestedType = command.Type is null
            ? organization.Type
            : Enum.Parse<OrganizationType>(command.Type, ignoreCase: true);

        // Edit-path guard: a profile edit cannot move an Individual organization onto a
        // commercial type (Club/Family/Museum) without going through subscription provisioning —
        // otherwise an Individual could flip to e.g. Club and silently inherit free commercial
        // entitlements. Changing AwayFrom a commercial type, and leaving the type unchanged, are
        // unaffected: this protects the trial/entitlements path, not a user's right to retype others.
        if (requestedType != organization.Type && OrganizationTypeGate.RequiresCommercialEntitlement(requestedType))
        {
            throw new InvalidOperationException(
                $"Changing an organization to {requestedType} requires provisioning a {requestedType} " +
                "subscription or trial — it cannot be set via a profile edit.");
        }

        organization.UpdateDetails(command.Name, requestedType, command.Description, command.Website, command.Phone);

        organization.UpdateAddress(
            command.AddressLine1,
            command.AddressLine2,
            command.City,
            command.State,
            command.PostalCode,
            command.Country
        );

        organization.UpdateSetting("TimeZone", command.TimeZone);
        organization.UpdateSetting("Currency", command.Currency);

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Updated organization {OrganizationId} details",
            organizationId
        );

        return true;
    }
}
