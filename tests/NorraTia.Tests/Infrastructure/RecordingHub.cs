/*
 * Lets tests see what code sends through IHubContext<RecordingHub> to SignalR groups, with no real
 * connections. Create registers SignalR in a fresh service collection and swaps in a recording
 * Manager as this hub's lifetime manager. The IHubContext it resolves is therefore SignalR's own,
 * and its group sends land in the list Create returns. Only single-group sends are recorded. Every
 * other lifetime-manager operation throws NotSupportedException, so a test that reaches one fails
 * at once.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// A hub whose SignalR lifetime manager keeps what is sent to its groups instead of writing to
/// connections: the hub context under test is SignalR's own, resolved from AddSignalR.
/// </summary>
public sealed class RecordingHub : Hub
{
    /// <summary>
    /// A recorded send holds the group name, the client method name and the arguments as passed.
    /// </summary>
    public sealed record Sent(string Group, string Method, object?[] Args);

    /// <summary>
    /// The caller gets the manager's live list, so sends made after Create show up in it.
    /// </summary>
    public static (IHubContext<RecordingHub> Context, List<Sent> Sent) Create()
    {
        var manager = new Manager();
        var services = new ServiceCollection().AddLogging();
        services.AddSignalR();
        // This closed-type singleton is what the provider resolves for
        // HubLifetimeManager<RecordingHub>, in place of SignalR's default manager.
        services.AddSingleton<HubLifetimeManager<RecordingHub>>(manager);
        return (services.BuildServiceProvider().GetRequiredService<IHubContext<RecordingHub>>(), manager.Sent);
    }

    private sealed class Manager : HubLifetimeManager<RecordingHub>
    {
        public List<Sent> Sent { get; } = [];

        public override Task SendGroupAsync(string groupName, string methodName, object?[] args, CancellationToken cancellationToken = default)
        {
            // The lock guards the list because group sends can arrive from several threads at
            // once.
            lock (Sent) Sent.Add(new(groupName, methodName, args));
            // The task completes at once, so awaiting callers never wait on a transport.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Connection lifecycle, other send targets and group membership all throw from here down.
        /// </summary>
        public override Task OnConnectedAsync(HubConnectionContext connection) => throw new NotSupportedException();
        public override Task OnDisconnectedAsync(HubConnectionContext connection) => throw new NotSupportedException();
        public override Task SendAllAsync(string methodName, object?[] args, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task SendAllExceptAsync(string methodName, object?[] args, IReadOnlyList<string> excludedConnectionIds, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task SendConnectionAsync(string connectionId, string methodName, object?[] args, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task SendConnectionsAsync(IReadOnlyList<string> connectionIds, string methodName, object?[] args, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task SendGroupsAsync(IReadOnlyList<string> groupNames, string methodName, object?[] args, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task SendGroupExceptAsync(string groupName, string methodName, object?[] args, IReadOnlyList<string> excludedConnectionIds, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task SendUserAsync(string userId, string methodName, object?[] args, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task SendUsersAsync(IReadOnlyList<string> userIds, string methodName, object?[] args, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task AddToGroupAsync(string connectionId, string groupName, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task RemoveFromGroupAsync(string connectionId, string groupName, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
