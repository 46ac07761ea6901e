/*
 * Identifies trains per layout. Readers are registered with block lookups, and physical id strings
 * map to train names. TrainIdEvent values are processed into per-block identifications that can be
 * read, cleared one block at a time or all at once, and observed through Subscribe.
 */
namespace NorraTia.Application.Interfaces;

public interface ITrainIdentificationService
{
    TrainIdReaderDefinition RegisterReader(Guid layoutId, TrainIdReaderRegistration request);
    void UnregisterReader(Guid layoutId, Guid readerId);
    TrainIdReaderDefinition GetReader(Guid layoutId, Guid readerId);
    IReadOnlyList<TrainIdReaderDefinition> GetReaders(Guid layoutId);
    IReadOnlyList<TrainIdReaderDefinition> GetReadersAtBlock(Guid layoutId, string blockId);
    void RegisterTrainMapping(Guid layoutId, TrainIdMapping mapping);
    void UnregisterTrainMapping(Guid layoutId, string physicalId);
    string ResolveTrainName(Guid layoutId, string physicalId);
    IReadOnlyList<TrainIdMapping> GetTrainMappings(Guid layoutId);
    TrainIdentificationResult ProcessIdentification(Guid layoutId, TrainIdEvent idEvent);
    TrainBlockIdentification GetTrainAtBlock(Guid layoutId, string blockId);
    IReadOnlyList<TrainBlockIdentification> GetAllIdentifiedTrains(Guid layoutId);
    void ClearBlockIdentification(Guid layoutId, string blockId);
    void ClearAllIdentifications(Guid layoutId);
    IDisposable Subscribe(Guid layoutId, Action<TrainIdentificationEvent> callback);
}
