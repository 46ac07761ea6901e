using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Domain.RailCommand.Trains;

/// <summary>
/// Matches trains against a train description.
/// </summary>
public interface ITrainDescriptionMatcher
{
    bool IsMatch(TrainView train, TrainDescription description, TrainMatchContext? context = null);
}
