/*
 * Records one organization's request to interchange with another organization's published carrier
 * at a node, and moves it through a one-way status change. Create checks the four ids and stamps
 * the request as Pending. Approve and Deny both go through Respond, which acts only while the
 * stored status is still Pending, so the first response wins and any later call throws.
 */
using System;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// How a NEW interchange is requested across orgs. A row here is one org
/// (RequestingOrganizationId) asking another org (PublishedCarrierOwnerOrganizationId) to
/// interchange with that org's PublishedCarrierId at RequestedNodeId.
///
/// A request starts Pending and can be resolved exactly once, either Approved or Denied.
/// </summary>
public class CarrierInterchangeRequest : BaseEntity
{
    public Guid PublishedCarrierId { get; private set; }
    public Guid PublishedCarrierOwnerOrganizationId { get; private set; }
    public Guid RequestingOrganizationId { get; private set; }
    public Guid RequestedNodeId { get; private set; }
    /// <summary>
    /// Status holds the enum name as text, so Respond's guard compares strings; a row read back
    /// with Status "Approved" fails the Pending comparison just as a freshly approved one does.
    /// </summary>
    public string Status { get; private set; } = NorraTia.Domain.Enums.CarrierInterchangeRequestStatus.Pending.ToString();
    public DateTime RequestedAt { get; private set; }
    public DateTime? RespondedAt { get; private set; }
    public string? RespondedBy { get; private set; }

    private CarrierInterchangeRequest() { }

    public static CarrierInterchangeRequest Create(
        Guid publishedCarrierId,
        Guid publishedCarrierOwnerOrganizationId,
        Guid requestingOrganizationId,
        Guid requestedNodeId)
    {
        if (publishedCarrierId == Guid.Empty) throw new ArgumentException("PublishedCarrierId required", nameof(publishedCarrierId));
        if (publishedCarrierOwnerOrganizationId == Guid.Empty)
            throw new ArgumentException("Owner org required", nameof(publishedCarrierOwnerOrganizationId));
        if (requestingOrganizationId == Guid.Empty)
            throw new ArgumentException("Requesting org required", nameof(requestingOrganizationId));
        // The check is by organization: a request is refused when the requesting org is the same
        // org that owns the published carrier.
        if (publishedCarrierOwnerOrganizationId == requestingOrganizationId)
            throw new ArgumentException("Cannot request interchange with your own carrier", nameof(requestingOrganizationId));
        if (requestedNodeId == Guid.Empty) throw new ArgumentException("RequestedNodeId required", nameof(requestedNodeId));

        return new CarrierInterchangeRequest
        {
            PublishedCarrierId = publishedCarrierId,
            PublishedCarrierOwnerOrganizationId = publishedCarrierOwnerOrganizationId,
            RequestingOrganizationId = requestingOrganizationId,
            RequestedNodeId = requestedNodeId,
            Status = CarrierInterchangeRequestStatus.Pending.ToString(),
            RequestedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Approve(string respondedBy) => Respond(CarrierInterchangeRequestStatus.Approved, respondedBy);
    public void Deny(string respondedBy) => Respond(CarrierInterchangeRequestStatus.Denied, respondedBy);

    private void Respond(CarrierInterchangeRequestStatus status, string respondedBy)
    {
        // This guard makes resolution one-time. After Approve sets Status to "Approved", a later
        // Deny finds "Approved" here and throws with that status in the message, leaving the first
        // responder's fields untouched.
        if (Status != CarrierInterchangeRequestStatus.Pending.ToString())
            throw new InvalidOperationException($"Request already resolved ({Status}).");
        Status = status.ToString();
        RespondedBy = respondedBy;
        RespondedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
