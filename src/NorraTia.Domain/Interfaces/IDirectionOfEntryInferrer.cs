using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.Services;

namespace NorraTia.Domain.Interfaces;

/// <summary>
/// Infers the end (A/B) by which a train entered a block.
/// </summary>
public interface IDirectionOfEntryInferrer
{
    BlockEnd? Infer(BlockAdjacency entered, Guid previousBlockId);
}
