/*
 * Declares a query keyed by a description id and a result holding two read-only lists of
 * referencing node and description ids.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class FindTrainDescriptionReferencesQuery : IQuery<TrainDescriptionReferences>
{
    public Guid DescriptionId { get; set; }
}

public sealed record TrainDescriptionReferences(
    IReadOnlyList<Guid> ReferencingNodeIds,
    IReadOnlyList<Guid> ReferencingDescriptionIds);
