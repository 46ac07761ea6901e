using NorraTia.Application.Common;
using NorraTia.Application.Integrations;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for importing iTrain layout files (.trk/.ixx) into SignalCAD Railroad Layouts.
/// </summary>
public interface ILayoutImportService
{
    /// <summary>
    /// Imports an iTrain layout file.
    /// </summary>
    /// <param name="filePath">Path to the .trk or .ixx file</param>
    /// <param name="organizationId">Target organization ID</param>
    /// <returns>Import result with layout details</returns>
    Task<ImportResult> ImportITrainLayout(
        string filePath,
        Guid organizationId);
}
