/*
 * Reports database, storage, API and schema health as separate check results, plus an overall
 * health DTO for the system.
 */
using NorraTia.Application.DTOs.Health;

namespace NorraTia.Application.Interfaces;

public interface IHealthCheckService
{
    Task<HealthCheckResult> GetDatabaseHealthAsync(CancellationToken cancellationToken = default);
    Task<HealthCheckResult> GetStorageHealthAsync(CancellationToken cancellationToken = default);
    Task<HealthCheckResult> GetApiHealthAsync(CancellationToken cancellationToken = default);
    Task<HealthCheckResult> GetSchemaHealthAsync(CancellationToken cancellationToken = default);
    Task<SystemHealthDto> GetOverallHealthAsync(CancellationToken cancellationToken = default);
}
