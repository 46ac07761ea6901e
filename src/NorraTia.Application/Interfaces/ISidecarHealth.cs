/*
 * Declares a synchronous read of the sidecar's current health snapshot.
 */
namespace NorraTia.Application.Interfaces;

public interface ISidecarHealth
{
    SidecarHealthSnapshot GetCurrent();
}
