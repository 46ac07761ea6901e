/*
 * Declares async export of a system rulebook, chosen by id, into a bundle DTO, with retired rules
 * included on request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Application.DTOs.Rules;

namespace NorraTia.Application.Interfaces;

public interface IRulebookExporter
{
    Task<RulebookBundleDto> ExportAsync(Guid systemRulebookId, bool includeRetired, CancellationToken ct);
}
