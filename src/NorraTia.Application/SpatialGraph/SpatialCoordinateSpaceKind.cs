/*
 * Enumerates coordinate space kinds, each with an explicit integer value that survives member
 * reordering.
 */
namespace NorraTia.Application.SpatialGraph;

public enum SpatialCoordinateSpaceKind
{
    CellGrid = 0,
    ImagePixel = 1,
    SvgCanvas = 2,
    ModelSpace = 3,
    MapCrs = 4
}
