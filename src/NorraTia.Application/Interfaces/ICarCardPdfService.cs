using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for generating professional PDF car cards with barcodes.
/// </summary>
public interface ICarCardPdfService
{
    /// <summary>
    /// Generate PDF for multiple car cards.
    /// </summary>
    Task<byte[]> GenerateCarCardsPdfAsync(IEnumerable<CarCard> carCards, CarCardPdfOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate PDF for multiple waybills.
    /// </summary>
    Task<byte[]> GenerateWaybillsPdfAsync(IEnumerable<Waybill> waybills, WaybillPdfOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate combined PDF with paired car card and waybill (for printing).
    /// </summary>
    Task<byte[]> GenerateCarCardWithWaybillPdfAsync(IEnumerable<CarCardWithWaybill> carCardsWithWaybills, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate PDF for a train switchlist (MER).
    /// </summary>
    Task<byte[]> GenerateSwitchlistPdfAsync(Domain.Entities.RailCommand.SwitchList switchlist, SwitchlistPdfOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate PDF for bad order slips (AAR Form 1277).
    /// </summary>
    Task<byte[]> GenerateBadOrderSlipPdfAsync(IEnumerable<BadOrderOverlay> overlays, CarCardPdfOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate PDF for empty car disposition orders.
    /// </summary>
    Task<byte[]> GenerateEmptyCarOrdersPdfAsync(IEnumerable<EmptyCarOrder> orders, CarCardPdfOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate PDF for special waybills.
    /// </summary>
    Task<byte[]> GenerateSpecialWaybillsPdfAsync(IEnumerable<SpecialWaybill> waybills, CarCardPdfOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate PDF for unit train special instructions.
    /// </summary>
    Task<byte[]> GenerateUnitTrainCardsPdfAsync(IEnumerable<UnitTrain> unitTrains, CarCardPdfOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate PDF for mine block cards (conveyor systems).
    /// </summary>
    Task<byte[]> GenerateMineBlockCardsPdfAsync(IEnumerable<MineBlockCard> blocks, CarCardPdfOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate PDF for locomotive cards.
    /// </summary>
    Task<byte[]> GenerateLocomotiveCardsPdfAsync(IEnumerable<LocomotiveCard> locos, CarCardPdfOptions? options = null, CancellationToken cancellationToken = default);
}
