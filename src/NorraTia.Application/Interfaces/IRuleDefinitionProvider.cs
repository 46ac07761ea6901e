/*
 * Declares an async lookup that returns a read-only list of rule definitions for one domain and
 * tenant.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Application.RuleEngine;

namespace NorraTia.Application.Interfaces;

public interface IRuleDefinitionProvider
{
    Task<IReadOnlyList<RuleDefinition>> GetRulesAsync(string domain, Guid tenantId, CancellationToken cancellationToken = default);
}
