/*
 * Pairs usage with its limit for items, photos, team members and storage, so each quota can be
 * shown or checked side by side.
 */
namespace NorraTia.Application.DTOs.Admin;

public class QuotaUsageDto
{
    public int ItemsUsed { get; set; }
    public int ItemsLimit { get; set; }
    public int PhotosUsed { get; set; }
    public int PhotosLimit { get; set; }
    public int TeamMembersUsed { get; set; }
    public int TeamMembersLimit { get; set; }
    /// <summary>
    /// Storage is counted in bytes and held as long, since byte totals can pass the int range.
    /// </summary>
    public long StorageBytesUsed { get; set; }
    public long StorageBytesLimit { get; set; }
}
