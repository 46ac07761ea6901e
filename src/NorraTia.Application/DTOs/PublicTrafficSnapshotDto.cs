/*
 * Point-in-time public traffic figures: total views as a 64-bit count, active visitors, and
 * capture time.
 */
namespace NorraTia.Application.DTOs;

public class PublicTrafficSnapshotDto
{
    public long TotalViews { get; set; }
    public int ActiveVisitors { get; set; }
    public DateTime Timestamp { get; set; }
}
