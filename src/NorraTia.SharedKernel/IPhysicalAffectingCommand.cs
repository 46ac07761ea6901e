namespace NorraTia.SharedKernel;

/// <summary>
/// A command that can move real hardware on a layout; the runtime-authority pipeline checks it
/// against the layout it names.
/// </summary>
public interface IPhysicalAffectingCommand
{
    /// <summary>
    /// The layout the command acts on, or null when it names none.
    /// </summary>
    Guid? GetAffectedLayoutId();
}
