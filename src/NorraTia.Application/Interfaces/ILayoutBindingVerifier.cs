using NorraTia.SharedKernel;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Inbound seam. Every body-side-affecting command (any
/// <see cref="IPhysicalAffectingCommand"/>) must prove its claimed
/// <c>LayoutId</c> actually matches the physical state observed in
/// the engine's live hardware bridge. A cross-layout bleed, a stale
/// action from a torn-down layout, or an action born under a
/// canonical-that-no-longer-mutates layout all produce a structured
/// refusal here rather than body bytes.
/// </summary>
public interface ILayoutBindingVerifier
{
    /// <summary>
    /// Returns a structured check instead of throwing when the claimed layout does not match the
    /// live hardware state.
    /// </summary>
    Task<LayoutBindingCheck> VerifyAsync(
        IPhysicalAffectingCommand command,
        Guid claimedLayoutId,
        CancellationToken cancellationToken = default);
}
