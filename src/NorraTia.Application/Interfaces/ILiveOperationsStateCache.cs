/*
 * Caches live operations state per layout and organization; Publish stores a CTC panel projection,
 * MarkConnectivityHealthy records a poll time, and Updated carries two ids.
 */
namespace NorraTia.Application.Interfaces;

public interface ILiveOperationsStateCache
{
    void Publish(
        Guid layoutId,
        Guid organizationId,
        Application.Queries.RailCommand.CtcPanelStateResult projection,
        DateTimeOffset lastEventUtc);

    void MarkConnectivityHealthy(
        Guid layoutId,
        Guid organizationId,
        DateTimeOffset polledAtUtc);

    LiveOperationsStateEntry? Get(Guid layoutId, Guid expectedOrganizationId);

    event Action<Guid, Guid>? Updated;
}
