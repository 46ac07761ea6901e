using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Sets the driver config of a slot on a layout.
/// </summary>
public class SetSlotDriverConfigCommand : ICommand<SetSlotDriverConfigResult>
{
    public Guid LayoutId { get; set; }
    public int SlotNumber { get; set; }
    public string? DriverConfig { get; set; }
    /// <summary>The row version returned by the read.</summary>
    public byte[]? RowVersion { get; set; }
    /// <summary>
    /// Defaults to "web" when the caller leaves it unset.
    /// </summary>
    public string Source { get; set; } = "web";
}

public class SetSlotDriverConfigResult
{
    public bool Success { get; set; }
    /// <summary>
    /// This flag is kept separate from Success.
    /// </summary>
    public bool Conflict { get; set; }
    public string? ErrorMessage { get; set; }
}
