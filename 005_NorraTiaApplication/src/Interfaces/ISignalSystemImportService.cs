using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro;

namespace NorraTia.Application.Interfaces;

public interface ISignalSystemImportService
{
    /// <summary>
    /// One aspects stream plus any number of appearance streams make up one import.
    /// </summary>
    Task<Result<SignalSystemDefinition>> ImportFromJmriXmlAsync(Stream aspectsXml, IEnumerable<Stream> appearanceXmls, CancellationToken ct = default);
    Task<Result<List<SignalSystemSummary>>> GetAvailableSystemsAsync(CancellationToken ct = default);
    /// <summary>
    /// Systems are applied to a layout by name, not by id.
    /// </summary>
    Task<Result<bool>> ApplyToLayoutAsync(Guid layoutId, string systemName, CancellationToken ct = default);
    Task<Result<int>> SeedBuiltInSystemsAsync(CancellationToken ct = default);
}
