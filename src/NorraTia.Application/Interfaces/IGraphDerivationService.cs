/*
 * Builds a graph derivation result from switchboard panels and cells for one layout within an
 * organization.
 */
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Interfaces;

public interface IGraphDerivationService
{
    GraphDerivationResult DeriveGraph(
        IReadOnlyList<SwitchboardPanel> panels,
        IReadOnlyList<SwitchboardCell> cells,
        Guid layoutId,
        Guid organizationId);
}
