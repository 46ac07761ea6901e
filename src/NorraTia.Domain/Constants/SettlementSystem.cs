namespace NorraTia.Domain.Constants;

/// <summary>
/// The settlement clearing bank: the counterparty of every interline settlement that names no
/// carrier organization.
/// </summary>
public static class SettlementSystem
{
    public static readonly Guid ClearingBankOrganizationId = Guid.Parse("00000000-0000-0000-0000-000000000003");

    public static bool IsClearingBank(Guid organizationId) => organizationId == ClearingBankOrganizationId;
}
