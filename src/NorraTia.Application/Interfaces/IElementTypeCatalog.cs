/*
 * Read-only catalog of element types, queried by numeric id, code or switchboard band, with
 * per-type connections, ports and internal routes.
 */
namespace NorraTia.Application.Interfaces;

public interface IElementTypeCatalog
{
    NorraTia.Application.DTOs.RailCommand.ElementTypeDto GetById(int id);
    NorraTia.Application.DTOs.RailCommand.ElementTypeDto GetByCode(string code);
    IReadOnlyList<NorraTia.Application.DTOs.RailCommand.ElementTypeDto> GetByBand(NorraTia.Domain.Enums.RailCommand.SwitchboardBand band);
    IReadOnlyList<NorraTia.Application.DTOs.RailCommand.ElementTypeDto> GetAll();
    IReadOnlyList<NorraTia.Domain.RailCommand.CellConnections.CellDirection> GetConnections(int elementTypeId, int orientation);
    IReadOnlyList<NorraTia.Domain.Topology.RSPPort> GetPorts(int elementTypeId, int orientation);
    /// <summary>
    /// Unlike GetConnections and GetPorts, this lookup takes no orientation argument.
    /// </summary>
    IReadOnlyList<NorraTia.Domain.Topology.RSPInternalRoute> GetInternalRoutes(int elementTypeId);
}
