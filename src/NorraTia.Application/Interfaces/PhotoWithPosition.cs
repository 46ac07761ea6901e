namespace NorraTia.Application.Interfaces;

using NorraTia.Domain.Enums;

/// <summary>
/// A photo (image data) paired with its inventory box-position number (1..N from
/// top-left, per the <c>CarPhotoBoyComposite.png</c> convention; null = untagged /
/// whole-car). Persisted as ONE <c>CarPhoto</c> row — <see cref="ImageData"/> is the
/// unchanged legacy single-blob column and <see cref="Position"/> is the metadata tag
/// (the whole bank stays one blob; NO composite image is generated or stored).
/// </summary>
public class PhotoWithPosition
{
    /// <summary>The photo bytes (the single <c>CarPhoto.ImageData</c> column). Empty when unused.</summary>
    public byte[] ImageData { get; set; } = [];

    /// <summary>The source file name (carried through; not persisted).</summary>
    public string FileName { get; set; } = "";

    /// <summary>Inventory box-position tag (1..N from top-left), or null = untagged.</summary>
    public PhotoPosition? Position { get; set; }
}
