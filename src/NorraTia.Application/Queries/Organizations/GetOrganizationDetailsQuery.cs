/*
 * Looks up the organization for the current tenant and flattens it into a DTO for a settings page.
 * The query takes no parameters because the organization id comes from the context's
 * CurrentTenantId, so the handler throws unless a tenant is set. A null city, state, postal code
 * or country becomes an empty string, while the other optional contact and address fields stay
 * null. Time zone and currency are read from the organization's settings. Clone gives a caller a
 * separate copy to edit.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Organizations;

/// <summary>
/// Query for organization details.
/// </summary>
public class GetOrganizationDetailsQuery : IQuery<OrganizationDetailsDto>
{
}

/// <summary>
/// Handler for organization details query.
/// </summary>
public class GetOrganizationDetailsQueryHandler : IQueryHandler<GetOrganizationDetailsQuery, OrganizationDetailsDto>
{
    private readonly NorraTia.Application.Common.IApplicationDbContext _context;

    public GetOrganizationDetailsQueryHandler(NorraTia.Application.Common.IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<OrganizationDetailsDto> HandleAsync(
        GetOrganizationDetailsQuery query,
        CancellationToken cancellationToken)
    {
        // This is checked before reading .Value, so a missing tenant fails with a message naming
        // the missing organization context.
        if (_context.CurrentTenantId == null)
        {
            throw new InvalidOperationException("No organization context");
        }

        var organizationId = _context.CurrentTenantId.Value;
        // FirstOrDefaultAsync yields null when no row has this id, and the next check turns that
        // into an exception, so callers never get a null DTO.
        var organization = await _context.Organizations
            .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken);

        if (organization == null)
        {
            throw new InvalidOperationException("Organization not found");
        }

        // Type is the enum member name from ToString. TimeZone and Currency are always set here
        // from Settings, so the handler replaces the DTO's defaults.
        return new OrganizationDetailsDto
        {
            Id = organization.Id,
            Name = organization.Name,
            Type = organization.Type.ToString(),
            Description = organization.Description,
            Website = organization.Website,
            Phone = organization.Phone,
            AddressLine1 = organization.AddressLine1,
            AddressLine2 = organization.AddressLine2,
            City = organization.City ?? string.Empty,
            State = organization.State ?? string.Empty,
            PostalCode = organization.PostalCode ?? string.Empty,
            Country = organization.Country ?? string.Empty,
            TimeZone = organization.Settings.TimeZone,
            Currency = organization.Settings.Currency,
            CreatedAt = organization.CreatedAt
        };
    }
}

/// <summary>
/// Organization details DTO for settings page.
/// </summary>
public class OrganizationDetailsDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; }
    public string? Description { get; set; }
    public string? Website { get; set; }
    public string? Phone { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? City { get; set; } = string.Empty;
    public string? State { get; set; } = string.Empty;
    public string? PostalCode { get; set; }
    public string? Country { get; set; } = string.Empty;
    /// <summary>
    /// These defaults only matter for a DTO built without the handler, for example one made empty
    /// by a form.
    /// </summary>
    public string TimeZone { get; set; } = "America/New_York";
    public string Currency { get; set; } = "USD";
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// All properties are value types or strings, so this copy shares no mutable state with the
    /// original. Editing one instance leaves the other unchanged.
    /// </summary>
    public OrganizationDetailsDto Clone() => new()
    {
        Id = Id,
        Name = Name,
        Type = Type,
        Description = Description,
        Website = Website,
        Phone = Phone,
        AddressLine1 = AddressLine1,
        AddressLine2 = AddressLine2,
        City = City,
        State = State,
        PostalCode = PostalCode,
        Country = Country,
        TimeZone = TimeZone,
        Currency = Currency,
        CreatedAt = CreatedAt
    };
}
