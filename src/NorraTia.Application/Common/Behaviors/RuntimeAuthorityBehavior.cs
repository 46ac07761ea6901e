using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Common.Behaviors;

/// <summary>
/// Runtime Authority Pipeline Behavior.
///
/// Negotiates at command time whether a physical-affecting command (see
/// <see cref="IPhysicalAffectingCommand"/>) can proceed given the target layout's
/// runtime authority:
///
///   - <see cref="RuntimeAuthorityOutcome.SimOnly"/>    → let it through (no physical
///     command is ever issued when sim-only; the simulation/queue path handles it).
///   - <see cref="RuntimeAuthorityOutcome.Physical"/>   → route the single command to UE5.
///   - <see cref="RuntimeAuthorityOutcome.Unavailable"/> / UE5-disagreement → blocked.
///
/// Layout binding mismatch (command's ProjectId ≠ layout's actual ProjectId), an unknown
/// UE5 plugin version, or an unreachable/contradictory source is BLOCKED with the reason
/// (fail-closed — no guessing, no downgrade).
///
/// Outcome mapping to the command result:
///   - Block paths return a "rejected" response synthesized via
///     <see cref="RuntimeAuthorityResultFactory"/>, so the UI shows Success=false + the
///     reason (never silence). If the result type can't be synthesized, we throw
///     <see cref="RuntimeAuthorityBlockedException"/> instead.
///   - SimOnly passes through to <c>next()</c>; Physical is routed through
///     <see cref="IUe5CommandWriter{TCommand,TResponse}"/>, which receives <c>next()</c>.
/// </summary>
public sealed class RuntimeAuthorityBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<RuntimeAuthorityBehavior<TRequest, TResponse>> _logger;

    public RuntimeAuthorityBehavior(
        IServiceProvider serviceProvider,
        ILogger<RuntimeAuthorityBehavior<TRequest, TResponse>> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // Non-physical commands are unaffected — strictly additive behavior.
        if (request is not IPhysicalAffectingCommand physCmd)
        {
            return await next();
        }

        var requestName = typeof(TRequest).Name;
        // The command itself supplies the target layout; both null and the empty Guid count as
        // unresolved.
        var layoutId = physCmd.GetAffectedLayoutId();

        // Fail-closed: a physical-affecting command MUST resolve to a layout. No layout → no authority → block.
        if (layoutId is null || layoutId.Value == Guid.Empty)
        {
            return Block(requestName, "Physical-affecting command has no LayoutId — blocked (fail-closed).");
        }

        // Layout binding: the command must actually be bound to the layout it targets.
        var binding = await _serviceProvider
            .GetRequiredService<ILayoutBindingVerifier>()
            .VerifyAsync(physCmd, layoutId.Value, cancellationToken);

        // Binding is checked before authority, so a mismatched command is blocked without
        // consulting the resolver.
        if (!binding.Agrees)
        {
            return Block(requestName, binding.Reason);
        }

        // Resolve authority for the layout.
        var authority = await _serviceProvider
            .GetRequiredService<IRuntimeAuthorityResolver>()
            .ResolveAsync(layoutId, cancellationToken);

        switch (authority.Outcome)
        {
            case RuntimeAuthorityOutcome.SimOnly:
                // Sim-only projects issue NO physical command; pass through to the handler.
                return await next();

            case RuntimeAuthorityOutcome.Physical:
                _logger.LogInformation(
                    "[RuntimeAuthority] {RequestName} on layout {LayoutId} → Physical: {Reason}",
                    requestName, layoutId, authority.Reason);
                // Single physical writer: the UE5 command writer routes the command.
                return await _serviceProvider
                    .GetRequiredService<IUe5CommandWriter<TRequest, TResponse>>()
                    .RouteAsync(request, next, cancellationToken);

            case RuntimeAuthorityOutcome.Unavailable:
            // Any outcome added later falls into the block path, keeping unknown states
            // fail-closed.
            default:
                return Block(requestName, authority.Reason);
        }
    }

    /// <summary>
    /// Produce the blocked outcome visibly. Strategy:
    ///   1. If <typeparamref name="TResponse"/> is a command-result shape (has a
    ///      bool <c>Success</c>), return a "rejected" instance built by
    ///      <see cref="RuntimeAuthorityResultFactory"/> carrying the reason (UI shows Success=false
    ///      + reason).
    ///   2. Else (void / non-command response), throw
    ///      <see cref="RuntimeAuthorityBlockedException"/> so the pipeline/caller sees the
    ///      blocked reason — never a silent no-op.
    /// Every block is also logged as a warning, so it is auditable.
    /// </summary>
    private TResponse Block(string requestName, string reason)
    {
        _logger.LogWarning(
            "[RuntimeAuthority] BLOCKED {RequestName}: {Reason}",
            requestName, reason);

        // A null here means the response shape isn't recognised, which is what switches to
        // throwing.
        var blocked = RuntimeAuthorityResultFactory.TryCreateBlockedResult<TResponse>(reason);
        if (blocked is not null)
        {
            return blocked;
        }

        throw new RuntimeAuthorityBlockedException(reason);
    }
}

/// <summary>
/// Thrown when a physical-affecting command is blocked by the Runtime Authority and the
/// response type isn't a recognized command-result shape. Guarantees the block reason
/// reaches the caller as an exception rather than a silent no-op.
/// </summary>
public sealed class RuntimeAuthorityBlockedException : Exception
{
    public RuntimeAuthorityBlockedException(string message) : base(message) { }
}

/// <summary>
/// Creates a "rejected"/blocked command-result instance shaped like a command result
/// (bool <c>Success</c>, optional <c>ErrorMessage</c>), so <see cref="RuntimeAuthorityBehavior{TRequest,TResponse}"/>
/// can surface the block visibly as <c>Success=false</c> instead of a silent no-op.
/// Pure static reflection helper — no DI required.
/// </summary>
public static class RuntimeAuthorityResultFactory
{
    /// <summary>
    /// Try to build a blocked result of type <typeparamref name="TResponse"/>.
    /// </summary>
    /// <returns>
    /// A populated blocked instance if it can be built (has a bool
    /// <c>Success</c>, and either a static <c>Failure(reason)</c> factory or a settable
    /// <c>Success</c> with a default constructor); otherwise null so the caller throws.
    /// </returns>
    public static TResponse? TryCreateBlockedResult<TResponse>(string reason)
    {
        var type = typeof(TResponse);

        // TResponse must expose a bool Success — the conventional command-result shape.
        var successProperty = type.GetProperty("Success");
        // Checked first so non-result responses go straight to the throwing fallback.
        if (successProperty is null || successProperty.PropertyType != typeof(bool))
        {
            return default;
        }

        // Prefer a static Failure(reason) factory when present; it sets the error for us.
        var failureFactory = type.GetMethod("Failure", new[] { typeof(string) });
        // The factory must be static, take exactly one string and return this exact type; an
        // instance or base-typed Failure is ignored.
        if (failureFactory is not null
            && failureFactory.IsStatic
            && failureFactory.ReturnType == type)
        {
            // An exception thrown inside Failure is not caught here and surfaces wrapped in
            // TargetInvocationException.
            return (TResponse)failureFactory.Invoke(null, new object[] { reason })!;
        }

        // Otherwise construct via the parameterless ctor and set Success = false.
        if (!successProperty.CanWrite)
        {
            return default;
        }

        try
        {
            // Throws when there is no public parameterless constructor; the catch below turns that
            // into null.
            var instance = Activator.CreateInstance<TResponse>();
            successProperty.SetValue(instance!, false);

            // Best-effort ErrorMessage assignment if the shape has one.
            var errorProperty = type.GetProperty("ErrorMessage");
            if (errorProperty is not null && errorProperty.CanWrite
                && errorProperty.PropertyType == typeof(string))
            {
                errorProperty.SetValue(instance!, reason);
            }

            return instance;
        }
        catch
        {
            // No default ctor / construction failed — caller falls back to throwing.
            return default;
        }
    }
}
