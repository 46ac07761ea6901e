/*
 * Declares management of signal system definitions, each call async and returning a Result. It
 * imports a definition from one aspects XML stream plus appearance XML streams, and lists the
 * available systems as summaries. It also applies a named system to a layout and seeds built-in
 * systems, returning a count.
 */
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
    /// The appearance streams are an enumerable, so any number of them can be passed, none
    /// included.
    /// </summary>
    Task<Result<SignalSystemDefinition>> ImportFromJmriXmlAsync(Stream aspectsXml, IEnumerable<Stream> appearanceXmls, CancellationToken ct = default);
    Task<Result<List<SignalSystemSummary>>> GetAvailableSystemsAsync(CancellationToken ct = default);
    Task<Result<bool>> ApplyToLayoutAsync(Guid layoutId, string systemName, CancellationToken ct = default);
    Task<Result<int>> SeedBuiltInSystemsAsync(CancellationToken ct = default);
}

/// <summary>
/// A signal system definition with the number of its live aspects and appearance maps.
/// </summary>
public class SignalSystemSummary
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Country { get; set; }
    public int Year { get; set; }
    public bool IsBuiltIn { get; set; }
    public int AspectCount { get; set; }
    public int AppearanceMapCount { get; set; }
}
