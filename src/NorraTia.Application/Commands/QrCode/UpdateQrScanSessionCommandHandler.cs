/*
 * Adds follow-up session data to an existing QR scan record, found by its id. The session duration
 * is applied only when supplied, and the signup conversion only when the flag is true, so a false
 * flag never clears an earlier conversion. A single SaveChangesAsync commits the changes, and any
 * exception becomes a failed result carrying its message.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.QrCode;

/// <summary>
/// Result of updating QR scan session
/// </summary>
public class UpdateQrScanSessionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for updating QR scan session information
/// </summary>
public class UpdateQrScanSessionCommandHandler : ICommandHandler<UpdateQrScanSessionCommand, UpdateQrScanSessionResult>
{
    private readonly IApplicationDbContext _context;

    public UpdateQrScanSessionCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<UpdateQrScanSessionResult> HandleAsync(UpdateQrScanSessionCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Find the QR scan record
            var qrScan = await _context.QrScans
                .FirstOrDefaultAsync(qs => qs.Id == command.QrScanId, cancellationToken);

            // An unknown id returns Success false without saving; RecordQrScanResult.QrScanId
            // supplies the ids this lookup is meant to find.
            if (qrScan == null)
            {
                return new UpdateQrScanSessionResult
                {
                    Success = false,
                    ErrorMessage = "QR scan record not found"
                };
            }

            // Update session duration if provided
            if (command.SessionDuration.HasValue)
            {
                qrScan.UpdateSessionDuration(command.SessionDuration.Value);
            }

            // Mark as converted to signup if applicable
            if (command.ConvertedToSignup)
            {
                qrScan.RecordSignupConversion();
            }

            // This runs whether or not either optional update was applied, so a command that
            // carries neither still returns Success true.
            await _context.SaveChangesAsync(cancellationToken);

            return new UpdateQrScanSessionResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            return new UpdateQrScanSessionResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
