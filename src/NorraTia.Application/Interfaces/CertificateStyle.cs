namespace NorraTia.Application.Interfaces;

/// <summary>
/// Certificate visual styles
/// </summary>
public enum CertificateStyle
{
    /// <summary>
    /// Implicit values; trailing comments describe each visual style.
    /// </summary>
    Professional,    // Clean, modern design with geometric shapes
    Classic,         // Vintage-inspired with border and gold accents
    Modern,          // Contemporary layout with purple accent colors
    Railroad,        // Railway-themed with NorraTia branding
    Diploma          // Diploma layout
}
