/*
 * Lists the signed-in user's organizations with one GET and turns each loosely typed entry into an
 * OrganizationInfo, filling in defaults for missing values. A signed-out user, an HTTP failure, a
 * null body or any exception all yield an empty list.
 */
using System.Net.Http.Json;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The desktop client's organization picker source: the user's organizations as an array
/// whose string Id/Role/Plan/Name values are parsed into <see cref="OrganizationInfo"/>s.
/// </summary>
internal sealed class RemoteOrganizationCatalog : IOrganizationCatalog
{
    private readonly BackendClient _backend;

    public RemoteOrganizationCatalog(BackendClient backend) => _backend = backend;

    public async Task<IReadOnlyList<OrganizationInfo>> GetOrganizationsAsync(CancellationToken cancellationToken = default)
    {
        // No request is made when signed out.
        if (!_backend.IsSignedIn)
            return Array.Empty<OrganizationInfo>();

        try
        {
            using var response = await _backend.GetAsync("/api/organizations/user-organizations", cancellationToken);
            if (!response.IsSuccessStatusCode) return Array.Empty<OrganizationInfo>();
            var items = await response.Content.ReadFromJsonAsync<List<OrgDto>>(BackendClient.JsonOptions, cancellationToken);
            // For example, {"id":"x","plan":" "} maps to Guid.Empty, "Organization", an empty role
            // and "Free". IsHome is copied as is.
            return items?.Select(o => new OrganizationInfo(
                Guid.TryParse(o.Id, out var id) ? id : Guid.Empty,
                o.Name ?? "Organization",
                o.Role ?? string.Empty,
                string.IsNullOrWhiteSpace(o.Plan) ? "Free" : o.Plan,
                o.IsHome)).ToList()
                ?? (IReadOnlyList<OrganizationInfo>)Array.Empty<OrganizationInfo>();
        }
        catch
        {
            // Cancellation is swallowed here too, giving an empty list rather than throwing.
            return Array.Empty<OrganizationInfo>();
        }
    }

    private sealed class OrgDto
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Plan { get; set; }
        public string? Role { get; set; }
        public bool IsPrimary { get; set; }
        public bool IsHome { get; set; }
    }
}
