/*
 * Holds a read-only profile of one country's rail system for the simulation: network length,
 * gauge, electrification, freight and passenger volumes, high-speed data, and a simulation tier.
 * The list-like details (operators, commodities, ports, gateways, era notes) are kept as JSON
 * strings.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimCountryProfile
{
    public int Id { get; private set; }
    public string CountryCode { get; private set; } = string.Empty;
    public string CountryName { get; private set; } = string.Empty;
    public string Region { get; private set; } = string.Empty;
    public int NetworkKm { get; private set; }
    public int GaugeMm { get; private set; }
    public string? GaugeNotes { get; private set; }
    public decimal ElectrificationPct { get; private set; }
    /// <summary>
    /// Each property ending in Json is stored as raw text and is not parsed by this class.
    /// </summary>
    public string FreightOperatorsJson { get; private set; }
    public decimal AnnualFreightMTonnes { get; private set; }
    public decimal AnnualFreightBTonneKm { get; private set; }
    public string TopCommoditiesJson { get; private set; }
    public string PassengerOperatorsJson { get; private set; }
    /// <summary>
    /// The passenger figures are nullable and can be absent, unlike the freight figures.
    /// </summary>
    public decimal? AnnualPassengerBPaxKm { get; private set; }
    public decimal? AnnualPassengerMTrips { get; private set; }
    public bool HasHsr { get; private set; }
    public int? HsrNetworkKm { get; private set; }
    public string RailConnectedPortsJson { get; private set; }
    public string CrossBorderGatewaysJson { get; private set; }
    public int SimulationTier { get; private set; }
    public string EraNotesJson { get; private set; }
    public bool ModelRailroadCommunity { get; private set; }

    private SimCountryProfile() { }
}
