/*
 * Fetches organizations asynchronously as a read-only list of OrganizationInfo, with cancellation
 * support.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

public interface IOrganizationCatalog
{
    Task<IReadOnlyList<OrganizationInfo>> GetOrganizationsAsync(CancellationToken cancellationToken = default);
}
