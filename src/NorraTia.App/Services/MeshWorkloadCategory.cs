/*
 * Five categories under which mesh workloads are classified.
 */
namespace NorraTia.App.Services;

public enum MeshWorkloadCategory
{
    Sequencer,
    Compute,
    Ai,
    Presentation,
    HardwareIo
}
