using System.Text.Json;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Bilateral inter-organization agreement establishing the origin <c>(OrgA, layoutA, nodeA)</c>
/// + receiving <c>(OrgB, layoutB, nodeB)</c> pair, the negotiated
/// <see cref="InterchangeProtocol"/> preference, the per-diem conservation default, the
/// optional service window, and the agreement lifecycle (establishment + last-use +
/// is-active).
///
/// <see cref="InterchangeAccount"/> holds the $-ledger of a shared-corridor pair;
/// <see cref="InterchangeAgreement"/> holds the routing terms between the two organizations.
/// </summary>
public class InterchangeAgreement : BaseEntity
{
    /// <summary>FK to <c>Organizations.Id</c> on the origin (sender) publisher's side.</summary>
    public Guid OriginatingOrganizationId { get; private set; }

    /// <summary>FK to <c>Layouts.Id</c> identifying the origin publisher's interchange layout.</summary>
    public Guid OriginatingLayoutId { get; private set; }

    /// <summary>FK to <c>LayoutNodes.Id</c> identifying the origin publisher's interchange node.</summary>
    public Guid OriginatingNodeId { get; private set; }

    /// <summary>FK to <c>Organizations.Id</c> on the receiving publisher's side.</summary>
    public Guid ReceivingOrganizationId { get; private set; }

    /// <summary>FK to <c>Layouts.Id</c> identifying the receiving publisher's interchange layout.</summary>
    public Guid ReceivingLayoutId { get; private set; }

    /// <summary>FK to <c>LayoutNodes.Id</c> identifying the receiving publisher's interchange node.</summary>
    public Guid ReceivingNodeId { get; private set; }

    /// <summary>Negotiated preference of <see cref="InterchangeProtocol"/>; mutable via <see cref="UpdateProtocolPreference" />.</summary>
    public InterchangeProtocol ProtocolPreference { get; private set; }

    /// <summary>Per-diem conservation policy applied to dwell transfers; mutable via <see cref="UpdatePerDiemPolicy" />.</summary>
    public PerDiemPolicy PerDiemPolicy { get; private set; }

    /// <summary>
    /// Optional service window JSON object
    /// (e.g. <c>{"max_response_seconds": N, "critical_window_uses_50_50": bool}</c>);
    /// null when no explicit window; mutable via <see cref="UpdateServiceWindow" />.
    /// </summary>
    public string? ServiceWindowJson { get; private set; }

    /// <summary>UTC instant the agreement was established (for retroactive backfill).</summary>
    public DateTime EstablishedAt { get; private set; }

    /// <summary>UTC instant of the most recent shipment routed via this agreement; null until first use.</summary>
    public DateTime? LastUsedAt { get; private set; }

    /// <summary>Active flag; cleared by <see cref="Deactivate" /> to end the agreement lifetime.</summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// There is no canonical ordering here, unlike InterchangeAccount; origin and receiver keep
    /// their roles.
    /// </summary>
    private InterchangeAgreement() { }

    /// <summary>
    /// Create a new interchange agreement; validates the six-tuple invariants
    /// (distinct organizations, non-empty layout+node handles, well-formed JSON service window);
    /// <see cref="IsActive"/> defaults to true.
    /// </summary>
    public static InterchangeAgreement Create(
        Guid originatingOrganizationId,
        Guid originatingLayoutId,
        Guid originatingNodeId,
        Guid receivingOrganizationId,
        Guid receivingLayoutId,
        Guid receivingNodeId,
        InterchangeProtocol protocolPreference,
        PerDiemPolicy perDiemPolicy,
        string? serviceWindowJson = null,
        DateTime? establishedAt = null,
        string? createdBy = null)
    {
        // All six ids are checked first, so an empty id is reported before the
        // distinct-organization rule.
        ValidateRequiredGuid(originatingOrganizationId, nameof(originatingOrganizationId));
        ValidateRequiredGuid(originatingLayoutId, nameof(originatingLayoutId));
        ValidateRequiredGuid(originatingNodeId, nameof(originatingNodeId));
        ValidateRequiredGuid(receivingOrganizationId, nameof(receivingOrganizationId));
        ValidateRequiredGuid(receivingLayoutId, nameof(receivingLayoutId));
        ValidateRequiredGuid(receivingNodeId, nameof(receivingNodeId));

        // Only the organizations must differ; layout and node ids may match across the two sides.
        if (originatingOrganizationId == receivingOrganizationId)
            throw new ArgumentException(
                "Interchange agreement requires distinct originating + receiving organizations",
                nameof(receivingOrganizationId));

        // Malformed JSON fails creation rather than being stored and failing later when read.
        ValidateServiceWindowJson(serviceWindowJson);

        var effectiveEstablishedAt = establishedAt ?? DateTime.UtcNow;
        if (effectiveEstablishedAt > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException(
                "EstablishedAt cannot be more than 5 minutes in the future",
                nameof(establishedAt));

        // Blank JSON is stored as null and non-blank JSON is trimmed, matching the skip in
        // validation.
        return new InterchangeAgreement
        {
            OriginatingOrganizationId = originatingOrganizationId,
            OriginatingLayoutId = originatingLayoutId,
            OriginatingNodeId = originatingNodeId,
            ReceivingOrganizationId = receivingOrganizationId,
            ReceivingLayoutId = receivingLayoutId,
            ReceivingNodeId = receivingNodeId,
            ProtocolPreference = protocolPreference,
            PerDiemPolicy = perDiemPolicy,
            ServiceWindowJson = string.IsNullOrWhiteSpace(serviceWindowJson) ? null : serviceWindowJson.Trim(),
            EstablishedAt = effectiveEstablishedAt,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>Update the negotiated <see cref="InterchangeProtocol"/> preference.</summary>
    public void UpdateProtocolPreference(InterchangeProtocol protocol)
    {
        ProtocolPreference = protocol;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Update the <see cref="PerDiemPolicy"/> conservation default.</summary>
    public void UpdatePerDiemPolicy(PerDiemPolicy policy)
    {
        PerDiemPolicy = policy;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Update the optional service-window JSON blob; validates well-formed JSON when non-blank (null clears the window).</summary>
    public void UpdateServiceWindow(string? serviceWindowJson)
    {
        // Blank input passes validation and clears the window.
        ValidateServiceWindowJson(serviceWindowJson);
        ServiceWindowJson = string.IsNullOrWhiteSpace(serviceWindowJson) ? null : serviceWindowJson.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Record a shipment routed via this agreement at <see cref="LastUsedAt"/>; idempotent
    /// (same-or-earlier <paramref name="usedAt"/> is a no-op). Validates
    /// <paramref name="usedAt"/> is not &gt;5 minutes in the future.
    /// </summary>
    public void RecordUsage(DateTime? usedAt = null)
    {
        var effectiveUsedAt = usedAt ?? DateTime.UtcNow;
        if (effectiveUsedAt > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException(
                "UsedAt cannot be more than 5 minutes in the future",
                nameof(usedAt));

        // Usage only advances forward, so out-of-order or replayed calls never move LastUsedAt
        // backwards or touch UpdatedAt.
        if (LastUsedAt is null || effectiveUsedAt > LastUsedAt)
        {
            LastUsedAt = effectiveUsedAt;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>Activate the agreement (idempotent no-op if already active).</summary>
    public void Activate()
    {
        // The early return keeps UpdatedAt unchanged when the state does not change.
        if (IsActive) return;
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Deactivate the agreement (idempotent no-op if already inactive); agreement lifetime ends but row persists for audit.</summary>
    public void Deactivate()
    {
        if (!IsActive) return;
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    private static void ValidateRequiredGuid(Guid value, string paramName)
    {
        if (value == Guid.Empty) throw new ArgumentException($"{paramName} is required", paramName);
    }

    /// <summary>
    /// Rejects well-formed JSON that is not an object, such as arrays or bare numbers, as well as
    /// malformed text.
    /// </summary>
    private static void ValidateServiceWindowJson(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;

        try
        {
            using var doc = JsonDocument.Parse(value);
            // This ArgumentException is not a JsonException, so the catch below does not rewrap
            // it.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("ServiceWindowJson must be a JSON object", nameof(value));
        }
        catch (JsonException ex)
        {
            // Parser errors are converted to ArgumentException so callers see one exception type
            // for bad input.
            throw new ArgumentException(
                $"ServiceWindowJson must be well-formed JSON: {ex.Message}",
                nameof(value));
        }
    }
}
