/*
 * Lists the artifact kinds in spatial graphs, each pinned to an explicit integer value.
 */
namespace NorraTia.Application.SpatialGraph;

public enum SpatialArtifactKind
{
    LayoutAuthoring = 0,
    CtcPanel = 1,
    RspGraph = 2,
    Map = 3,
    Image = 4,
    Svg = 5,
    Rspkg = 6
}
