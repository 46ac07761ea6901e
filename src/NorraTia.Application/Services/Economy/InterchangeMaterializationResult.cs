namespace NorraTia.Application.Services.Economy
{
    /// <summary>
    /// Result of materializing an interchange endpoint. Created == false means an
    /// existing interchange row was returned instead of a new one being created.
    /// </summary>
    public readonly record struct InterchangeMaterializationResult(
        bool Created,
        Guid CarrierInterchangeId,
        Guid? InterchangeAgreementId);
}
