using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Audit row for an EDI transaction set received from or sent to an <see cref="EdiTradingPartner"/>.
/// The full payload does not live on this row; <see cref="PayloadUri"/> points to it in storage.
/// </summary>
public class EdiTransactionLog : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The trading partner that sent (Inbound) or will receive (Outbound) this envelope.
    /// </summary>
    public Guid EdiTradingPartnerId { get; private set; }

    /// <summary>Whether the envelope was received or sent.</summary>
    public EdiDirection Direction { get; private set; }

    /// <summary>X12 transaction set code, up to 10 characters.</summary>
    public string TransactionSetCode { get; private set; } = string.Empty;

    /// <summary>Control number identifying the envelope being logged, up to 20 characters.</summary>
    public string ControlNumber { get; private set; } = string.Empty;

    /// <summary>Pointer to the raw X12 payload in storage.</summary>
    public string? PayloadUri { get; private set; }

    /// <summary>Control number of the envelope this row is acknowledging. Not allowed on Received envelopes.</summary>
    public string? AcknowledgmentControlNumber { get; private set; }

    /// <summary>Outcome of envelope processing.</summary>
    public EdiEnvelopeStatus EnvelopeStatus { get; private set; }

    /// <summary>UTC time at which this envelope was processed; at most 5 minutes in the future.</summary>
    public DateTime ProcessedAt { get; private set; }

    /// <summary>Error code; required when <see cref="EnvelopeStatus"/> is Rejected and not allowed otherwise.</summary>
    public string? ErrorCode { get; private set; }

    /// <summary>Human-readable error detail.</summary>
    public string? ErrorMessage { get; private set; }

    private EdiTransactionLog() { }

    public static EdiTransactionLog Create(
        Guid organizationId,
        Guid ediTradingPartnerId,
        EdiDirection direction,
        string transactionSetCode,
        string controlNumber,
        EdiEnvelopeStatus envelopeStatus,
        DateTime processedAt,
        string? payloadUri = null,
        string? acknowledgmentControlNumber = null,
        string? errorCode = null,
        string? errorMessage = null,
        string? createdBy = null)
    {
        if (ediTradingPartnerId == Guid.Empty)
            throw new ArgumentException("EdiTradingPartnerId is required", nameof(ediTradingPartnerId));

        ValidateRequiredCode(transactionSetCode, nameof(transactionSetCode), 10);
        ValidateRequiredCode(controlNumber, nameof(controlNumber), 20);
        ValidateOptionalLength(acknowledgmentControlNumber, 20, nameof(acknowledgmentControlNumber));
        ValidateOptionalLength(payloadUri, 500, nameof(payloadUri));
        ValidateOptionalLength(errorCode, 50, nameof(errorCode));
        ValidateOptionalLength(errorMessage, 500, nameof(errorMessage));

        // ErrorCode and Rejected go together: rejected rows must carry a code, and any other
        // status must not carry one.
        if (envelopeStatus == EdiEnvelopeStatus.Rejected && string.IsNullOrWhiteSpace(errorCode))
            throw new ArgumentException("Rejected envelopes must carry an ErrorCode", nameof(errorCode));

        if (envelopeStatus != EdiEnvelopeStatus.Rejected && !string.IsNullOrWhiteSpace(errorCode))
            throw new ArgumentException("Only Rejected envelopes may carry an ErrorCode", nameof(errorCode));

        // A Received envelope cannot acknowledge an earlier one; every other status may carry an
        // acknowledgment number.
        if (envelopeStatus == EdiEnvelopeStatus.Received && !string.IsNullOrWhiteSpace(acknowledgmentControlNumber))
            throw new ArgumentException("Received status cannot reference an acknowledgment (no prior envelope)", nameof(acknowledgmentControlNumber));

        // A 5-minute allowance tolerates clock skew between systems. There is no lower bound, so
        // any past time is accepted.
        if (processedAt > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("ProcessedAt cannot be more than 5 minutes in the future", nameof(processedAt));

        return new EdiTransactionLog
        {
            OrganizationId = organizationId,
            EdiTradingPartnerId = ediTradingPartnerId,
            Direction = direction,
            TransactionSetCode = transactionSetCode.Trim(),
            ControlNumber = controlNumber.Trim(),
            EnvelopeStatus = envelopeStatus,
            ProcessedAt = processedAt,
            PayloadUri = NormaliseOptional(payloadUri),
            AcknowledgmentControlNumber = NormaliseOptional(acknowledgmentControlNumber),
            ErrorCode = NormaliseOptional(errorCode),
            ErrorMessage = NormaliseOptional(errorMessage),
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy,
        };
    }

    /// <summary>
    /// Length limits apply to the trimmed value, which is also the value stored.
    /// </summary>
    private static void ValidateRequiredCode(string value, string paramName, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{paramName} is required", paramName);
        if (value.Trim().Length > maxLength)
            throw new ArgumentException($"{paramName} exceeds {maxLength} characters", paramName);
    }

    private static void ValidateOptionalLength(string? value, int maxLength, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        if (value.Trim().Length > maxLength)
            throw new ArgumentException($"{paramName} exceeds {maxLength} characters", paramName);
    }

    private static string? NormaliseOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
