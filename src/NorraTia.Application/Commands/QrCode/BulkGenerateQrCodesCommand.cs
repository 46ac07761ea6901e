/*
 * Defines the request for generating QR codes for several rolling-stock ids in one call, with
 * image format, scale (10 pixels per module unless set) and an overwrite choice, and the result
 * reporting successful, failed and skipped counts plus per-item results.
 */
using System;
using System.Collections.Generic;
using NorraTia.Application.DTOs.QrCodes;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.QrCode;

public class BulkGenerateQrCodesCommand : ICommand<BulkGenerateQrCodesResult>
{
    public List<Guid> RollingStockIds { get; set; } = new();
    public bool IsPublic { get; set; }
    public QrCodeFormat Format { get; set; }
    public int PixelsPerModule { get; set; } = 10;
    public bool OverwriteExisting { get; set; }
}

public class BulkGenerateQrCodesResult
{
    public int TotalRequested { get; set; }
    public int SuccessfulGenerations { get; set; }
    public int FailedGenerations { get; set; }
    public int SkippedExisting { get; set; }
    public List<QrCodeBulkResult> Results { get; set; } = new();
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
