using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Transfers;

/// <summary>
/// Command to initiate a transfer of rolling stock ownership to another user.
/// </summary>
public class InitiateTransferCommand : ICommand<InitiateTransferResult>
{
    public Guid RollingStockId { get; set; }

    /// <summary>
    /// Email address of the recipient of the rolling stock.
    /// </summary>
    public string RecipientEmail { get; set; } = string.Empty;

    /// <summary>
    /// The transfer type is an enum with no default set here, so when the caller omits it the first
    /// defined member is used.
    /// </summary>
    public Domain.Entities.TransferType TransferType { get; set; }

    /// <summary>Optional personal note from the sender</summary>
    public string? Message { get; set; }

    /// <summary>Optional notes</summary>
    public string? Notes { get; set; }
}

/// <summary>
/// TransferRequestId and RecipientName are nullable so that a failed result can leave them empty.
/// </summary>
public class InitiateTransferResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? TransferRequestId { get; set; }
    public string? RecipientName { get; set; }
}
