/*
 * Declares the private immutable value types the economic engine uses to carry bridged event data,
 * per-anchor budgets, freight and passenger drafts, and resolved connection endpoints.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Services;

public partial class EconomicEngineService : IEconomicEngineService, IDemandTranslationService, IShipmentRoutingService, IDemandEngine
{
    // ── Statistics models ──────────────────────────────────────────────

    private sealed partial record BridgedEventPayload
    {
        public Guid? EdiTransactionLogId { get; init; } = EdiTransactionLogId;
    }

    /// <summary>
    /// Record structs compare by value, so two budgets with the same layout, organization, share
    /// and budget count as equal.
    /// </summary>
    private readonly record struct AnchorBudget(Guid LayoutId, Guid OrganizationId, decimal DemandShare, int Budget);

    /// <summary>
    /// The car count is a decimal, so a draft can hold a fractional number of cars.
    /// </summary>
    private readonly record struct FreightDraft(LayoutIndustryAnchor Anchor, Guid OrganizationId, IndustryCapability Cap, decimal Cars);
    private readonly record struct PassengerDraft(Guid OriginCenterId, Guid DestinationCenterId, decimal Riders, NorraTia.Domain.Enums.PassengerServiceType ServiceType);

    private sealed record EndpointResolution(
        Guid ConnectionId,
        NorraTia.Domain.Entities.NetworkConnectionType ConnectionType,
        Guid NodeId,
        string CountryCode,
        string RegionCode);
}
