using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A flagman placed on a layout, switched on or off; <see cref="MemoryType"/> says whether its
/// state survives a restart ("Normal").
/// </summary>
public class Flagman : BaseEntity
{
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    public string Name { get; private set; } = string.Empty;
    public bool IsOn { get; private set; }
    public string MemoryType { get; private set; } = "Normal";

    private Flagman() { } // EF Core
}
