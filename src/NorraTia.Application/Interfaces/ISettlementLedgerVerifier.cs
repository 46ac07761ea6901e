using NorraTia.Application.Services.Economy.Ledger;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Verifies a persisted settlement ledger chain: line hashes, entry hashes, signatures,
/// chain linkage, and settlement invoice content hash.
/// </summary>
public interface ISettlementLedgerVerifier
{
    /// <summary>
    /// Synchronous; the whole chain to check is passed in as one input.
    /// </summary>
    SettlementLedgerVerificationReport Verify(LedgerVerificationInput input);
}
