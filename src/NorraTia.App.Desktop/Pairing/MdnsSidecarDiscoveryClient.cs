using System.Collections.Concurrent;
using Makaretu.Dns;
using NorraTia.RailCommand.Contracts;

namespace NorraTia.App.Desktop.Hosting.Pairing;

/// <summary>
/// Discovers sidecars on the LAN through mDNS-SD (<see cref="PairingContract.ServiceType"/>): asks for the
/// service's instances, then their SRV records, and lists every host:port that answered within the window.
/// </summary>
public sealed class MdnsSidecarDiscoveryClient : ISidecarDiscoveryClient
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(2);

    public async Task<IReadOnlyList<DiscoveredSidecar>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        var found = new ConcurrentDictionary<string, DiscoveredSidecar>();
        using var mdns = new MulticastService();
        using var discovery = new ServiceDiscovery(mdns);
        discovery.ServiceInstanceDiscovered += (_, e) => mdns.SendQuery(e.ServiceInstanceName, type: DnsType.SRV);
        mdns.AnswerReceived += (_, e) =>
        {
            var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
            foreach (var srv in records.OfType<SRVRecord>().Where(r => r.Name.ToString().EndsWith(PairingContract.ServiceTypeNoTrailingDot, StringComparison.OrdinalIgnoreCase)))
            {
                // The host's address when the answer carries it, else its .local name.
                var host = records.OfType<ARecord>().FirstOrDefault(a => a.Name == srv.Target)?.Address.ToString() ?? srv.Target.ToString();
                found[srv.Name.ToString()] = new DiscoveredSidecar(host, srv.Port);
            }
        };
        mdns.Start();
        discovery.QueryServiceInstances(PairingContract.ServiceLabel);
        try
        {
            await Task.Delay(Window, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            mdns.Stop();
        }
        return found.Values.ToList();
    }
}
