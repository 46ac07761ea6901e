/*
 * Builds the query records from domain entities, copying each field one to one. MapLeg turns a
 * single leg entity into its record. MapLedger takes the ledger entity together with lists the
 * caller has already built: organization ids, layout ids and leg records. A caller therefore maps
 * the legs with MapLeg first and passes the result in. The lists are assigned by reference, so the
 * record shares them with the caller.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Internal, so only code in this assembly can map entities to these records.
/// </summary>
internal static class ShipmentProjections
{
    public static ShipmentLegDto MapLeg(ShipmentLeg l) => new()
    {
        Id = l.Id,
        ShipmentLedgerId = l.ShipmentLedgerId,
        LegOrder = l.LegOrder,
        FromNodeId = l.FromNodeId,
        ToNodeId = l.ToNodeId,
        Mode = l.Mode,
        CarrierId = l.CarrierId,
        ScheduledStartSimDate = l.ScheduledStartSimDate,
        ActualStartSimDate = l.ActualStartSimDate,
        ScheduledEndSimDate = l.ScheduledEndSimDate,
        ActualEndSimDate = l.ActualEndSimDate,
        DistanceKm = l.DistanceKm,
        PostedRate = l.PostedRate,
        PostedRevenueMicroCents = l.PostedRevenueMicroCents,
        Status = l.Status
    };

    /// <summary>
    /// Names the Domain.Entities ShipmentLedger in full, because both entity namespaces are
    /// imported. It copies the ledger's status as text rather than as its own type.
    /// </summary>
    public static ShipmentLedgerDto MapLedger(
        NorraTia.Domain.Entities.ShipmentLedger s,
        IReadOnlyList<Guid> participatingOrgs,
        IReadOnlyList<Guid> participatingLayouts,
        IReadOnlyList<ShipmentLegDto> legs) => new()
    {
        Id = s.Id,
        OriginatedAt = s.OriginatedAt,
        OriginShipperId = s.OriginShipperId,
        DestinationConsigneeId = s.DestinationConsigneeId,
        OriginalCommodity = s.OriginalCommodity,
        HsCode = s.HsCode,
        OriginalWeightKg = s.OriginalWeightKg,
        OriginalValueMicroCents = s.OriginalValueMicroCents,
        Status = s.Status.ToString(),
        OriginatedAtNodeId = s.OriginatedAtNodeId,
        DeliveredAtNodeId = s.DeliveredAtNodeId,
        DeliveredAt = s.DeliveredAt,
        PrimaryMode = s.PrimaryMode,
        PlayerInvolvement = s.PlayerInvolvement,
        RetentionEffectiveDate = s.RetentionEffectiveDate,
        ParticipatingOrganizations = participatingOrgs,
        ParticipatingLayouts = participatingLayouts,
        Legs = legs
    };
}
