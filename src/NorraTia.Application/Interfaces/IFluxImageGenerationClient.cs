namespace NorraTia.Application.Interfaces;

/// <summary>
/// Provider-agnostic client for Black Forest Labs' Flux image-generation API
/// (https://api.bfl.ai). BFL deliberately routes many image models behind one
/// uniform request/response envelope, so a single port covers every FLUX.2
/// checkpoint and keeps a future provider swap out of the consuming service.
///
/// Every method here may block tens of seconds while BFL renders. None of that
/// latency is ever felt by a player - the Ollama orchestrator generates
/// synchronously, but Flux generation is dispatched from the HTTP handler on a
/// background task inside GenerateEraAssetsCommand (crosscut OfflineAIAgent.md
/// crosscut-1).
/// </summary>
public interface IFluxImageGenerationClient
{
    /// <summary>
    /// Submits a generation job and polls it to a terminal state. Returns a
    /// <c>Completed</c> result carrying the PNG bytes, or a non-Completed
    /// status (Error / TimedOut / Moderated / NotConfigured) carrying an
    /// optional human-readable message. A non-null result is always returned;
    /// callers inspect <c>Status</c> rather than catching exceptions for BFL's
    /// own failure modes - those are expected outcomes, not faults.
    /// </summary>
    Task<FluxImageGenerationResult> GenerateAsync(FluxImageGenerationRequest request, CancellationToken ct = default);
}
