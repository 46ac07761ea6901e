using System;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Provisions the per-organization SYSTEM rule override session.
/// </summary>
public interface IOrgSystemRuleSessionProvisioner
{
    /// <summary>
    /// Ensures the org's SYSTEM rule override session exists and returns it.
    /// </summary>
    Task<RuleOverrideSession> ProvisionAsync(Guid organizationId, CancellationToken ct = default);
}
