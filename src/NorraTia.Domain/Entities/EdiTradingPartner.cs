using System.Text.Json;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A counterparty an organization exchanges EDI transactions with. One row per partner relationship.
/// <see cref="TransportConfigJson"/> is a transport-specific JSON object the transport adapter parses.
/// </summary>
public class EdiTradingPartner : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    /// <summary>Free-text label shown in the admin UI.</summary>
    public string PartnerName { get; private set; } = string.Empty;

    /// <summary>Standard Carrier Alpha Code of 1-4 letters, stored upper-case. Null when not configured.</summary>
    public string? PartnerScac { get; private set; }

    /// <summary>Interchange identifier the counterparty sends, up to 15 characters. Null when not configured.</summary>
    public string? PartnerInterchangeId { get; private set; }

    /// <summary>How envelopes are delivered for this partner.</summary>
    public EdiTransport Transport { get; private set; }

    /// <summary>X12 revision the partner expects.</summary>
    public EdiX12Version X12VersionPreference { get; private set; } = EdiX12Version.V6020;

    /// <summary>Transport-specific configuration as a JSON object string. Null when the transport needs no per-partner config.</summary>
    public string? TransportConfigJson { get; private set; }

    /// <summary>True when the connection is live; false to pause routing without deleting history.</summary>
    public bool IsActive { get; private set; } = true;

    private EdiTradingPartner() { }

    public static EdiTradingPartner Create(
        Guid organizationId,
        string partnerName,
        EdiTransport transport,
        string? partnerScac = null,
        string? partnerInterchangeId = null,
        string? transportConfigJson = null,
        EdiX12Version x12VersionPreference = EdiX12Version.V6020,
        string? createdBy = null)
    {
        // Every value is validated before anything is normalised, so any invalid argument makes
        // the call throw without creating an entity.
        ValidatePartnerName(partnerName);
        ValidatePartnerScac(partnerScac);
        ValidatePartnerInterchangeId(partnerInterchangeId);
        ValidateTransportConfigJson(transportConfigJson);

        return new EdiTradingPartner
        {
            OrganizationId = organizationId,
            PartnerName = partnerName.Trim(),
            PartnerScac = NormaliseScac(partnerScac),
            PartnerInterchangeId = NormaliseOptional(partnerInterchangeId),
            Transport = transport,
            TransportConfigJson = NormaliseOptional(transportConfigJson),
            X12VersionPreference = x12VersionPreference,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy,
        };
    }

    /// <summary>
    /// Validation runs before any assignment, so a rejected identity change leaves the name, SCAC
    /// and interchange id exactly as they were.
    /// </summary>
    public void UpdatePartnerIdentity(string partnerName, string? partnerScac, string? partnerInterchangeId)
    {
        ValidatePartnerName(partnerName);
        ValidatePartnerScac(partnerScac);
        ValidatePartnerInterchangeId(partnerInterchangeId);

        PartnerName = partnerName.Trim();
        PartnerScac = NormaliseScac(partnerScac);
        PartnerInterchangeId = NormaliseOptional(partnerInterchangeId);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The JSON is checked before the transport changes, so a bad config never leaves the new
    /// transport paired with the old settings.
    /// </summary>
    public void ChangeTransport(EdiTransport transport, string? transportConfigJson)
    {
        ValidateTransportConfigJson(transportConfigJson);
        Transport = transport;
        TransportConfigJson = NormaliseOptional(transportConfigJson);
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateX12VersionPreference(EdiX12Version version)
    {
        X12VersionPreference = version;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Activating an active partner, or deactivating an inactive one, does nothing and does not
    /// update UpdatedAt.
    /// </summary>
    public void Activate()
    {
        if (IsActive) return;
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        if (!IsActive) return;
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    private static void ValidatePartnerName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("PartnerName is required", nameof(value));
        // The 200-character limit applies after trimming, so surrounding whitespace does not count
        // toward it.
        if (value.Trim().Length > 200)
            throw new ArgumentException("PartnerName exceeds 200 characters", nameof(value));
    }

    private static void ValidatePartnerScac(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;

        var trimmed = value.Trim();
        // Since blank input already returned, the length can only fail above 4; the lower bound is
        // never hit.
        if (trimmed.Length < 1 || trimmed.Length > 4)
            throw new ArgumentException("PartnerScac must be 1-4 characters when set", nameof(value));
        foreach (var c in trimmed)
        {
            // char.IsLetter accepts any Unicode letter, not only A-Z.
            if (!char.IsLetter(c))
                throw new ArgumentException("PartnerScac must contain only letters when set", nameof(value));
        }
    }

    private static void ValidatePartnerInterchangeId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        if (value.Trim().Length > 15)
            throw new ArgumentException("PartnerInterchangeId exceeds 15 characters", nameof(value));
    }

    private static void ValidateTransportConfigJson(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;

        // The value must be well-formed JSON whose root is an object.
        try
        {
            // JsonDocument holds pooled buffers, so it is disposed. A valid array or scalar such
            // as "[1]" parses but is rejected as not being an object.
            using var doc = JsonDocument.Parse(value);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("TransportConfigJson must be a JSON object", nameof(value));
        }
        catch (JsonException jex)
        {
            // Parse errors are rethrown as ArgumentException, so callers only need to handle one
            // exception type.
            throw new ArgumentException("TransportConfigJson must be well-formed JSON: " + jex.Message, nameof(value));
        }
    }

    /// <summary>
    /// For example " abcd " is stored as "ABCD", and a blank value is stored as null.
    /// </summary>
    private static string? NormaliseScac(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();

    private static string? NormaliseOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
