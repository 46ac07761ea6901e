namespace NorraTia.App.Desktop.Engine;

/// <summary>
/// Contract for binding a spawned child process's lifetime to ours.
/// </summary>
public interface IParentDeathLinker : IDisposable
{
    /// <summary>
    /// Takes the child's operating-system process id, not a Process object.
    /// </summary>
    void LinkChild(int childPid);
}
