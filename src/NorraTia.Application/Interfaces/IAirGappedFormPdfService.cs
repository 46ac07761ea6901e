/*
 * Declares five PDF generators, each taking its own request type and returning the finished
 * document as a byte array.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Generates printable PDF forms for operating sessions run without network access.
/// </summary>
public interface IAirGappedFormPdfService
{
    Task<byte[]> GenerateTrainOrderFormsPdfAsync(TrainOrderFormRequest request, CancellationToken cancellationToken = default);

    Task<byte[]> GenerateTrackWarrantFormsPdfAsync(TrackWarrantFormRequest request, CancellationToken cancellationToken = default);

    Task<byte[]> GenerateGameClockSheetPdfAsync(GameClockSheetRequest request, CancellationToken cancellationToken = default);

    Task<byte[]> GenerateYardClassificationPlanPdfAsync(YardClassificationPlanRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// The session packet has its own request type rather than taking the other four requests.
    /// </summary>
    Task<byte[]> GenerateSessionPacketPdfAsync(SessionPacketRequest request, CancellationToken cancellationToken = default);
}
