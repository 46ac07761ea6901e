/*
 * Lists settlement dispute states; Open and Filed share Pending's value 0.
 */
namespace NorraTia.Domain.Entities.Economy
{
    public enum SettlementDisputeStatus
    {
        Pending,
        Accepted,
        Rejected,
        Withdrawn,
        Open = Pending,
        Filed = Pending
    }
}
