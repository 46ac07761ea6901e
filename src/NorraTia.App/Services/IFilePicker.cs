using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>
/// A null path means no file was chosen.
/// </summary>
public interface IFilePicker
{
    /// <summary>Native picker for <c>.rspkg</c> briefcases (desktop only).</summary>
    Task<string?> PickRspkgAsync(CancellationToken cancellationToken = default);
}
