using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Generates professional certificate PDFs with verification QR codes.
/// </summary>
public interface ICertificatePdfService
{
    /// <summary>
    /// Generate a complete certificate PDF with border, verification code, and QR code.
    /// </summary>
    Task<byte[]> GenerateCertificatePdfAsync(Certificate certificate, CertificatePdfOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate a certificate PDF and store it to blob storage.
    /// </summary>
    Task<string> GenerateAndStoreCertificatePdfAsync(Certificate certificate, CertificatePdfOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate a simpler diploma-style PDF (portrait) without QR code.
    /// </summary>
    Task<byte[]> GenerateDiplomaPdfAsync(Certificate certificate, CertificatePdfOptions? options = null, CancellationToken cancellationToken = default);
}
