namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Loads a signaling system by its system code.
/// </summary>
public interface ISignalingSystemProvider
{
    LoadedSignalingSystem Load(string systemCode);
    /// <summary>
    /// Clears whatever Load has cached for this system code, so the next Load reads it again.
    /// </summary>
    void Invalidate(string systemCode);
}
