namespace NorraTia.Application.Queries.Economy;

// A minimal, Shipper/Carrier-role-free projection of a registered Partner for
// the cross-org discovery directory. Carries just enough to render a picker.
public record PublishedCarrierDto
{
    public Guid Id { get; init; }
    /// <summary>
    /// Strings default to empty, never null, when left unset.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string ReportingMark { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so directory consumers must handle a Partner with no organization.
    /// </summary>
    public Guid? OrganizationId { get; init; }
    public string InterchangeAccessPolicy { get; init; } = string.Empty;
    // The modes this Partner declared, serialized as a JSON array. Kept as
    // raw JSON here, like InterchangeAccessPolicy.
    public string ModesOperatedJson { get; init; } = string.Empty;
}
