/*
 * Declares an async step that takes a system rulebook id and a rulebook bundle and returns a
 * read-only list of rule diff entries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Application.DTOs.Rules;

namespace NorraTia.Application.Interfaces;

public interface IRuleImportDiffReconciler
{
    Task<IReadOnlyList<RuleDiffEntryDto>> ReconcileAsync(
        Guid systemRulebookId,
        RulebookBundleDto bundle,
        CancellationToken ct);
}
