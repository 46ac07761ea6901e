namespace NorraTia.Infrastructure.Services.Economy.Ledger;

/// <summary>
/// Start-of-run check of the settlement ledger's configuration: with the ledger enabled, the
/// clearing bank must have a signer key before any entry is written or signed.
/// </summary>
public static class SettlementLedgerConfigValidator
{
    public static void Validate(bool ledgerEnabled, string? signerKeyId, string environmentName)
    {
        if (ledgerEnabled && string.IsNullOrWhiteSpace(signerKeyId))
        {
            throw new InvalidOperationException(
                $"SettlementLedger is enabled in '{environmentName}' but no signer key is configured for the clearing bank.");
        }
    }
}
