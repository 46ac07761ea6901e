using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// The other side of an active interchange agreement at a custody bridge: its organization,
/// layout and node, with the agreement's protocol and per diem policy.
/// </summary>
public sealed record BridgePartner(
    Guid AgreementId,
    Guid PartnerOrganizationId,
    Guid PartnerLayoutId,
    Guid PartnerNodeId,
    InterchangeProtocol Protocol,
    PerDiemPolicy PerDiemPolicy);
