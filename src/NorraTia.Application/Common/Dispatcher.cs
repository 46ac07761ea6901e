/*
 * Sends each command or query to its handler, resolved from a fresh async DI scope, with the
 * handler wrapped in the pipeline behaviors registered for that request type. A per-instance
 * semaphore lets only one top-level dispatch run at a time. An AsyncLocal flag marks calls made
 * from inside a running dispatch, so nested sends skip the semaphore; waiting on it again would
 * block forever. Before the handler runs, the tenant and the authenticated user are copied from
 * the dispatcher's own provider into the new scope.
 */
using System.Collections.Concurrent;
using System.Reflection;
using NorraTia.SharedKernel;
using NorraTia.Application.Common.Behaviors;
using NorraTia.Application.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace NorraTia.Application.Common;

/// <summary>
/// Custom in-memory dispatcher to replace MediatR completely with self-contained SharedKernel abstractions.
/// </summary>
public class Dispatcher : IDispatcher, ICommandDispatcher, IQueryDispatcher, IRequestDispatcher
{
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// The generic internal methods are closed over command.GetType() at run time, so DI looks up
    /// the handler for the concrete request type rather than for the ICommand or IQuery interface.
    /// </summary>
    private static readonly MethodInfo SendInternalMethod = typeof(Dispatcher).GetMethod(nameof(SendInternal), BindingFlags.NonPublic | BindingFlags.Instance)!;
    private static readonly MethodInfo QueryInternalMethod = typeof(Dispatcher).GetMethod(nameof(QueryInternal), BindingFlags.NonPublic | BindingFlags.Instance)!;
    /// <summary>
    /// One gate per instance lets only one command or query run at a time through this dispatcher;
    /// nested dispatches made from inside a handler run under the gate already held by the outer call.
    /// </summary>
    private readonly SemaphoreSlim _concurrencyGate = new(1, 1);
    /// <summary>
    /// Instance field, so the nesting flag only concerns dispatches through this same dispatcher.
    /// </summary>
    private readonly AsyncLocal<bool> _insideGate = new();

    public Dispatcher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public async Task<TResult> SendAsync<TResult>(ICommand<TResult> command, CancellationToken cancellationToken = default)
    {
        var ownsGate = !_insideGate.Value;
        // A cancelled wait throws before the try block, so the finally never releases a gate this
        // call did not take.
        if (ownsGate) await _concurrencyGate.WaitAsync(cancellationToken);
        try
        {
            // Setting an AsyncLocal inside an async method reaches the awaited handler chain but
            // is undone for the caller when this method returns, so the flag does not outlive the
            // dispatch.
            _insideGate.Value = true;
            // The scope is disposed only after the awaited handler completes, because the return
            // awaits inside the using.
            await using var scope = _serviceProvider.CreateAsyncScope();
            PropagateTenantContext(scope.ServiceProvider);
            return await (Task<TResult>)SendInternalMethod.MakeGenericMethod(command.GetType(), typeof(TResult))
                .Invoke(this, new object[] { scope.ServiceProvider, command, cancellationToken })!;
        }
        finally
        {
            if (ownsGate) _concurrencyGate.Release();
        }
    }

    public async Task<TResult> QueryAsync<TResult>(IQuery<TResult> query, CancellationToken cancellationToken = default)
    {
        var ownsGate = !_insideGate.Value;
        if (ownsGate) await _concurrencyGate.WaitAsync(cancellationToken);
        try
        {
            _insideGate.Value = true;
            await using var scope = _serviceProvider.CreateAsyncScope();
            PropagateTenantContext(scope.ServiceProvider);
            return await (Task<TResult>)QueryInternalMethod.MakeGenericMethod(query.GetType(), typeof(TResult))
                .Invoke(this, new object[] { scope.ServiceProvider, query, cancellationToken })!;
        }
        finally
        {
            if (ownsGate) _concurrencyGate.Release();
        }
    }

    public async Task<TResult> SendAsync<TResult>(IQuery<TResult> query, CancellationToken cancellationToken = default)
    {
        return await QueryAsync(query, cancellationToken);
    }

    public async Task<TResult> DispatchAsync<TResult>(ICommand<TResult> command, CancellationToken cancellationToken = default)
    {
        return await SendAsync(command, cancellationToken);
    }

    Task<TResult> IQueryDispatcher.DispatchAsync<TResult>(IQuery<TResult> query, CancellationToken cancellationToken)
    {
        return QueryAsync(query, cancellationToken);
    }

    private async Task<TResult> SendInternal<TCommand, TResult>(IServiceProvider scopedProvider, TCommand command, CancellationToken cancellationToken)
        where TCommand : ICommand<TResult>
    {
        var handler = scopedProvider.GetRequiredService<ICommandHandler<TCommand, TResult>>();
        // Reversing before wrapping makes the first registered behavior the outermost one. With A
        // then B registered, the list becomes B, A: B wraps the handler, then A wraps B, so the
        // call runs A, then B, then the handler.
        var behaviors = scopedProvider.GetServices<IPipelineBehavior<TCommand, TResult>>().Reverse().ToList();

        RequestHandlerDelegate<TResult> handlerDelegate = () => handler.HandleAsync(command, cancellationToken);

        foreach (var behavior in behaviors)
        {
            // Copying the delegate into a local keeps the current chain. Capturing handlerDelegate
            // itself would make each lambda call itself.
            var next = handlerDelegate;
            handlerDelegate = () => behavior.Handle(command, next, cancellationToken);
        }

        return await handlerDelegate();
    }

    private async Task<TResult> QueryInternal<TQuery, TResult>(IServiceProvider scopedProvider, TQuery query, CancellationToken cancellationToken)
        where TQuery : IQuery<TResult>
    {
        var handler = scopedProvider.GetRequiredService<IQueryHandler<TQuery, TResult>>();
        var behaviors = scopedProvider.GetServices<IPipelineBehavior<TQuery, TResult>>().Reverse().ToList();

        RequestHandlerDelegate<TResult> handlerDelegate = () => handler.HandleAsync(query, cancellationToken);

        foreach (var behavior in behaviors)
        {
            var next = handlerDelegate;
            handlerDelegate = () => behavior.Handle(query, next, cancellationToken);
        }

        return await handlerDelegate();
    }

    private void PropagateTenantContext(IServiceProvider childProvider)
    {
        // Find the root scoped tenant from the main scoped provider override if set
        var tenantId = _serviceProvider.GetService<ITenantService>()?.CurrentTenantId;
        // Guid.Empty counts as no tenant, and the child scope then keeps its own tenant state.
        if (tenantId.HasValue && tenantId.Value != Guid.Empty)
        {
            var childTenant = childProvider.GetService<ITenantService>();
            childTenant?.SetCurrentTenant(tenantId.Value);
        }

        // Propagate the authenticated user to the child scope
        var currentUser = _serviceProvider.GetService<ICurrentUserService>();
        // Only an authenticated user is copied; otherwise the child scope's user service is left
        // as resolved.
        if (currentUser != null && currentUser.IsAuthenticated)
        {
            var childUser = childProvider.GetService<ICurrentUserService>();
            childUser?.SetUser(currentUser.GetUser());
        }
    }
}
