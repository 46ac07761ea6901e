namespace NorraTia.Application.DTOs.Print;

/// <summary>
/// A generated print PDF with its file name and what it covers.
/// </summary>
public class PrintResultDto
{
    public byte[] PdfContent { get; set; } = Array.Empty<byte>();
    public string FileName { get; set; } = string.Empty;
    public int ItemCount { get; set; }
    public int PageCount { get; set; }
    public decimal? TotalValue { get; set; }
    public DateTime GeneratedAt { get; set; }
}
