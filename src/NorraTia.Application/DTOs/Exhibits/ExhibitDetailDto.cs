using NorraTia.Application.DTOs.Photos;
using NorraTia.Application.DTOs.RollingStock;

namespace NorraTia.Application.DTOs.Exhibits;

/// <summary>
/// An exhibit with its museum's name, the rolling stock it shows and its photos.
/// </summary>
public class ExhibitDetailDto : ExhibitDto
{
    public string MuseumName { get; set; } = string.Empty;
    public List<RollingStockDto> Items { get; set; } = new();
    public List<PhotoDto> Photos { get; set; } = new();
}
