/*
 * Holds four plain activity counts for one organization; it has no logic of its own.
 */
namespace NorraTia.Application.DTOs.Admin;

public class OrganizationActivityStatsDto
{
    public int ItemsAdded { get; set; }
    public int PhotosUploaded { get; set; }
    public int ActiveUsers { get; set; }
    public int MaintenanceLogsCreated { get; set; }
}
