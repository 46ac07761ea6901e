using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Services
{
    public partial class EconomicEngineService : IEconomicEngineService, IDemandTranslationService, IShipmentRoutingService, IDemandEngine
    {
        // ── Bridge ownership transfer ───────────────────────────────────────
        /// <summary>
        /// Hand a bridged shipment over to the interchange partner by writing a
        /// BridgedShipmentEvent whose payload carries both sides of the exchange.
        /// Also records the partner's participation, marks the ledger in custody
        /// and records usage on the agreement. Does NOT call SaveChanges.
        /// </summary>
        public async Task ApplyBridgeCustodyHandoffAsync(ShipmentLedger ledger, BridgePartner partner, CancellationToken ct, Guid orgId, Guid layoutId, Guid endpointNodeId, DateTime gameDate)
        {
            // Bridged outbound uses the server-enforced BridgedShipmentEvent typed path.
            var bridgedParent = await NextShipmentEventSequenceAsync(ledger.Id, ct);
            // The trailing null fills the payload's last field; the serialized payload is stored
            // as the event's Payload, so its field order and names are what readers of this event
            // get.
            var payload = new BridgedEventPayload(
                orgId, layoutId,
                partner.PartnerOrganizationId, partner.PartnerLayoutId, endpointNodeId,
                partner.Protocol.ToString(), partner.PerDiemPolicy.ToString(),
                partner.AgreementId, null);

            // The new event takes the next sequence for this ledger; it is only added to the
            // context, so nothing is persisted until the caller saves.
            _context.Set<ShipmentEvent>().Add(ShipmentEvent.Create(
                ledger.Id,
                bridgedParent,
                ShipmentEventType.BridgedShipmentEvent,
                orgId,
                gameDate,
                layoutId,
                nodeId: endpointNodeId,
                payload: JsonSerializer.Serialize(payload)));

            // Both the partner organization and its layout are recorded, so the ledger lists the
            // partner on both axes after handoff.
            ledger.AddParticipatingOrganization(partner.PartnerOrganizationId);
            ledger.AddParticipatingLayout(partner.PartnerLayoutId);

            // Custody is marked after the event and participants are queued, all within the same
            // unsaved unit of work.
            ledger.MarkInCustody();

            // Record usage on the agreement.
            var agreement = await _context.Set<InterchangeAgreement>()
                .FirstOrDefaultAsync(a => a.Id == partner.AgreementId, ct);
            // A missing agreement is tolerated: the handoff still proceeds and only the usage
            // record is skipped.
            agreement?.RecordUsage(gameDate);
        }

        // ── Commodity consumers ─────────────────────────────────────────────
        /// <summary>
        /// Countries whose regions consume the commodity in the given era.
        /// </summary>
        private async Task<IReadOnlyList<string>> GetConsumingCountriesAsync(string eraCode, string commodity, CancellationToken ct)
        {
            // Only factors with positive consumption and a linked region count; Distinct collapses
            // several regions of one country into a single code.
            return await _context.Set<SimCommodityRegionalFactor>()
                .Where(rf => rf.EraCode == eraCode
                             && rf.ConsumptionPct > 0m
                             && rf.CommodityType.Code == commodity
                             && rf.Region != null)
                .Select(rf => rf.Region.CountryCode)
                .Distinct()
                .ToListAsync(ct);
        }

        /// <summary>
        /// Industries in the consuming countries that take the commodity in,
        /// with their monthly volume, ordered by industry id.
        /// </summary>
        private async Task<IReadOnlyList<(Guid IndustryId, decimal MonthlyVolume)>> GetConsumingIndustriesAsync(IReadOnlyList<string> consumingCountries, string commodity, CancellationToken ct)
        {
            // An industry with several matching capability rows yields one tuple per row, so the
            // same id can appear more than once.
            return await (from i in _context.Set<EconomyIndustry>()
                          join c in _context.Set<IndustryCapability>() on i.Id equals c.EconomyIndustryId
                          where consumingCountries.Contains(i.CountryCode)
                                && c.CommodityCode == commodity
                                && (c.Direction == DestinationDir || c.Direction == BothDir)
                          orderby i.Id
                          select new ValueTuple<Guid, decimal>(i.Id, c.MonthlyVolume))
                .ToListAsync(ct);
        }
    }
}
