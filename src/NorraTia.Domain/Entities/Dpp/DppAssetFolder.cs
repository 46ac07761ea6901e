using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Represents a folder for organizing DPP assets
/// </summary>
public class DppAssetFolder : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    /// <summary>
    /// Folder name
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Parent folder ID for nested folders
    /// </summary>
    public Guid? ParentFolderId { get; private set; }
    public virtual DppAssetFolder? ParentFolder { get; private set; }

    /// <summary>
    /// Folder path for breadcrumbs (e.g., "/Assets/Images/2024")
    /// </summary>
    public string Path { get; private set; } = "/";

    /// <summary>
    /// Optional color for folder identification
    /// </summary>
    public string? Color { get; private set; }

    /// <summary>
    /// Assets in this folder
    /// </summary>
    public virtual ICollection<DppAsset> Assets { get; private set; } = new List<DppAsset>();

    /// <summary>
    /// Child folders
    /// </summary>
    public virtual ICollection<DppAssetFolder> ChildFolders { get; private set; } = new List<DppAssetFolder>();

    /// <summary>
    /// Parameterless constructor for materialization; use Create so the path gets built.
    /// </summary>
    public DppAssetFolder() { }

    /// <summary>
    /// Creates a new DPP asset folder
    /// </summary>
    public static DppAssetFolder Create(
        Guid organizationId,
        string name,
        Guid? parentFolderId = null,
        string? parentPath = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Folder name is required", nameof(name));

        var folder = new DppAssetFolder
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            ParentFolderId = parentFolderId,
            CreatedAt = DateTime.UtcNow
        };

        // Path is the parent path plus "/Name"; with no parent path, "Reports" gives "/Reports",
        // and under "/Assets" it gives "/Assets/Reports". Child folders' paths are not updated
        // here.
        folder.Path = string.IsNullOrEmpty(parentPath) 
            ? $"/{folder.Name}" 
            : $"{parentPath}/{folder.Name}";

        return folder;
    }

    /// <summary>
    /// Renames the folder
    /// </summary>
    public void Rename(string newName)
    {
        if (string.IsNullOrWhiteSpace(newName))
            throw new ArgumentException("Folder name is required", nameof(newName));

        var oldName = Name;
        Name = newName.Trim();

        // Update path
        if (Path.EndsWith($"/{oldName}"))
        {
            // Only the trailing segment is replaced: "/Assets/Old" renamed to "New" gives
            // "/Assets/New". Descendant folder paths keep the old segment.
            Path = Path[..^oldName.Length] + Name;
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Moves folder to a new parent
    /// </summary>
    public void MoveTo(Guid? newParentFolderId, string newParentPath)
    {
        ParentFolderId = newParentFolderId;
        // Same path rule as Create; children's paths still carry the old prefix after a move.
        Path = string.IsNullOrEmpty(newParentPath) 
            ? $"/{Name}" 
            : $"{newParentPath}/{Name}";
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets folder color
    /// </summary>
    public void SetColor(string? hexColor)
    {
        Color = hexColor;
        UpdatedAt = DateTime.UtcNow;
    }
}
