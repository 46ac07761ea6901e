/*
 * Contract exposing the current host environment's name as one read-only string.
 */
namespace NorraTia.Infrastructure.Services;

public interface IHostEnvironmentAccessor
{
    string EnvironmentName { get; }
}
