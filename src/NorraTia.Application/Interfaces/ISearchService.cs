using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// limit defaults to 20. Only Guids come back, so callers fetch details separately.
/// </summary>
public interface ISearchService
{
    /// <summary>
    /// Lightweight lookup of rolling stock GUIDs by a case-insensitive substring
    /// match against RoadName/RoadNumber/ClassCode. Used by the PyPI
    /// rail_scanner_neural package's load_training_data_by_query helper.
    /// </summary>
    Task<List<Guid>> SearchRollingStockAsync(
        string query,
        int limit = 20,
        CancellationToken cancellationToken = default);
}
