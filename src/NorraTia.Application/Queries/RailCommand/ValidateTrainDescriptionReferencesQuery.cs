/*
 * Declares a query that takes one layout id and expects a read-only list of train description
 * reference findings.
 */
using NorraTia.Domain.RailCommand.Trains;
using NorraTia.SharedKernel;
using System;
using System.Collections.Generic;

namespace NorraTia.Application.Queries.RailCommand;

public class ValidateTrainDescriptionReferencesQuery : IQuery<IReadOnlyList<TrainDescriptionReferenceFinding>>
{
    /// <summary>
    /// Left unset, this is Guid.Empty.
    /// </summary>
    public Guid LayoutId { get; set; }
}
