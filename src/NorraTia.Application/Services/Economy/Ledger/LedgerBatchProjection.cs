namespace NorraTia.Application.Services.Economy.Ledger;

/// <summary>
/// Section A of the signing canonical bytes (LD-12): the version-locked batch header
/// fields that the signer commits to. Keep this list stable — never reorder, never
/// decorate with non-canonical whitespace.
/// </summary>
public sealed record LedgerBatchProjection(
    int LedgerSchemaVersion,
    Guid BatchId,
    Guid OwnerOrganizationId,
    LedgerCounterpartyKind CounterpartyKind,
    Guid? CounterpartyOrganizationId,
    Guid? CounterpartyEdiTradingPartnerId,
    string CurrencyCode,
    DateOnly BatchPeriodStart,
    DateOnly BatchPeriodEnd,
    long BatchTotalMicroCents,
    string BatchStatusAtSigning);

/// <summary>
/// One row of Section B (LD-12). The signed payload carries the full line set so a
/// counterparty can verify the seller signed exactly the lines shown.
/// </summary>
public sealed record LedgerLineProjection(
    string Category,
    long GrossAmountMicroCents,
    long NetAmountMicroCents,
    string ShipmentRef);

/// <summary>
/// One row of Section C (LD-12) — a party's signature with its key, algorithm and schema version.
/// </summary>
public sealed record LedgerSignatureProjection(
    NorraTia.Domain.Enums.SettlementLedgerRole Role,
    Guid SignerOrganizationId,
    string SignerKeyId,
    string SignatureAlgorithm,
    int LedgerSchemaVersion,
    byte[] Signature);
