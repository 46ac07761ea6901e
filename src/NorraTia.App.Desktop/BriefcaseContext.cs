using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// In-process holder of the mounted offline briefcase. Raises <see cref="Changed"/> when a
/// briefcase is mounted or cleared.
/// </summary>
internal sealed class BriefcaseContext : IBriefcaseContext
{
    private volatile BriefcaseInfo? _current;

    public bool IsMounted => _current is not null;
    public BriefcaseInfo? Current => _current;

    public event EventHandler? Changed;

    public void Mount(BriefcaseInfo briefcase)
    {
        ArgumentNullException.ThrowIfNull(briefcase);
        // Exchange publishes the new briefcase to other threads; Changed fires on every mount,
        // even when the same instance is mounted again.
        Interlocked.Exchange(ref _current, briefcase);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        // Only a real transition from mounted to empty raises Changed, so clearing twice notifies
        // once.
        if (Interlocked.Exchange(ref _current, null) is not null)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
