using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Velveren.Core.Cloud;

/// <summary>
/// /24 LAN discovery: find a Velveren Vault agent and/or a NAS on the local network. Every candidate host
/// gets a quick TCP connect on the agent port, and anything that opens it has its /v1/hello read to
/// confirm Velveren really is behind it. NAS hosts are found on their management ports (SMB, SSH), and
/// their system is guessed from the host name.
/// </summary>
public static class SubnetScan
{
    /// <summary>The agent's default port.</summary>
    public const int AgentPort = 8080;

    /// <summary>Ports that mark a NAS: SMB and SSH.</summary>
    public static readonly int[] NasPorts = { 445, 22 };

    /// <summary>
    /// Every usable IPv4 in the address's network, the network, broadcast and own addresses skipped.
    /// Networks wider than /24 are narrowed to the address's own /24, so a wide subnet is never swept whole.
    /// Empty for an unparsable address or a prefix outside 8..30.
    /// </summary>
    public static IReadOnlyList<string> Hosts(string address, int prefix)
    {
        if (Parse(address) is not uint ip || prefix is < 8 or > 30)
        {
            return [];
        }
        // Clamping the prefix to at least 24 keeps a sweep at 254 hosts at most: a /16 address
        // still only probes its own /24.
        var bits = Math.Max(prefix, 24);
        // For bits 24 the mask is 0xFFFFFF00; for a /30 it is 0xFFFFFFFC, leaving two usable
        // hosts.
        var mask = ~((1u << (32 - bits)) - 1);
        var network = ip & mask;
        var broadcast = network | ~mask;
        var hosts = new List<string>();
        for (var host = network + 1; host < broadcast; host++)
        {
            // The machine's own address is left out so it never probes itself.
            if (host != ip)
            {
                hosts.Add(Format(host));
            }
        }
        return hosts;
    }

    /// <summary>True when the address is RFC1918 private: the only networks a scan is allowed to touch.</summary>
    public static bool IsScannableNetwork(string address)
    {
        if (Parse(address) is not uint ip)
        {
            return false;
        }
        // Host-order value: the top byte is the first octet, so 172.20.x.x gives first 172, second
        // 20.
        uint first = ip >> 24, second = (ip >> 16) & 0xFF;
        // Only 10/8, 172.16/12 and 192.168/16 pass; public, link-local and loopback addresses are
        // never scanned.
        return first == 10 || (first == 172 && second is >= 16 and <= 31) || (first == 192 && second == 168);
    }

    /// <summary>
    /// Scan every local private network the machine is attached to for agents and NAS devices.
    /// On cancellation, whatever was found so far is returned.
    /// </summary>
    public static async Task<(IReadOnlyList<DiscoveredAgent> Agents, IReadOnlyList<DiscoveredNas> Devices)> ScanAsync(
        Action<double>? progress = null, CancellationToken cancel = default)
    {
        var targets = Targets();
        var agents = new List<DiscoveredAgent>();
        var devices = new List<DiscoveredNas>();
        if (targets.Count == 0)
        {
            return (agents, devices);
        }
        var done = 0;
        var gate = new object();
        // At most 48 hosts are probed at once, bounding open sockets during a sweep.
        var limiter = new SemaphoreSlim(48);
        var probes = targets.Select(async host =>
        {
            // Cancellation while waiting throws before the try, so neither Release nor the
            // progress count runs for that host.
            await limiter.WaitAsync(cancel);
            try
            {
                var agentHit = await PortOpenAsync(host, AgentPort, cancel);
                // An agent port is only a candidate: confirm it before believing it.
                if (agentHit && await ConfirmAgentAsync(host) is { } agent)
                {
                    lock (gate) agents.Add(agent);
                }
                else
                {
                    // No agent port (or not a Velveren agent): a NAS answers its own management ports.
                    var nasHit = false;
                    foreach (var port in NasPorts)
                    {
                        // The first open NAS port is enough; remaining ports are not tried.
                        if (await PortOpenAsync(host, port, cancel)) { nasHit = true; break; }
                    }
                    if (nasHit)
                    {
                        var hostname = await ReverseDnsAsync(host);
                        // Without a PTR name the bare IP becomes the display name and the input to
                        // the system guess.
                        var name = hostname is null ? host : ShortName(hostname);
                        // The lists are filled from concurrent probes, so every add goes through
                        // the same lock.
                        lock (gate) devices.Add(new DiscoveredNas(name, host, NasSystemInfo.Guess(name)));
                    }
                }
            }
            finally
            {
                // Progress advances per finished host, reaching 1.0 when every target has
                // completed, hit or not.
                limiter.Release();
                var n = Interlocked.Increment(ref done);
                progress?.Invoke((double)n / targets.Count);
            }
        }).ToArray();
        try
        {
            // Cancellation surfaces here and is swallowed, so partial results are still returned.
            await Task.WhenAll(probes);
        }
        catch (OperationCanceledException)
        {
        }
        // Sorting by name gives a stable order regardless of which probe finished first.
        return (agents.OrderBy(a => a.Name).ToList(), devices.OrderBy(d => d.Name).ToList());
    }

    /// <summary>Ask an agent to prove it is Velveren: open port plus a /v1/hello that parses.</summary>
    private static async Task<DiscoveredAgent?> ConfirmAgentAsync(string host)
    {
        try
        {
            // The hello call has no cancellation token, so an in-flight confirmation runs to its
            // own completion after a cancel.
            var hello = await AgentPairingClient.HelloAsync($"https://{host}:{AgentPort}");
            var hostname = await ReverseDnsAsync(host);
            return new DiscoveredAgent(
                hostname is null ? "Velveren Vault" : ShortName(hostname),
                host, AgentPort, hello.Fingerprint, hello.Version, hello.PairingOpen);
        }
        catch (BackupException)
        {
            return null;
        }
    }

    /// <summary>Every candidate host over the machine's active private IPv4 networks, each listed once.</summary>
    private static IReadOnlyList<string> Targets()
    {
        // The set removes hosts shared by two interfaces on the same network; the list keeps
        // first-seen order.
        var set = new HashSet<string>();
        var list = new List<string>();
        NetworkInterface[] interfaces;
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            // Interfaces cannot be listed: nothing to scan.
            return list;
        }
        foreach (var nic in interfaces)
        {
            // Down and loopback interfaces contribute no targets.
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback)
            {
                continue;
            }
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }
                var ip = unicast.Address.ToString();
                if (!IsScannableNetwork(ip))
                {
                    continue;
                }
                // Each address yields at most its own /24, even on a wider subnet.
                foreach (var host in Hosts(ip, unicast.PrefixLength))
                {
                    if (set.Add(host))
                    {
                        list.Add(host);
                    }
                }
            }
        }
        return list;
    }

    /// <summary>Whether host:port accepts a TCP connection within the timeout.</summary>
    public static Task<bool> ProbeAsync(string host, int port, TimeSpan timeout, CancellationToken cancel = default)
        => PortOpenAsync(host, port, cancel, timeout);

    private static async Task<bool> PortOpenAsync(string host, int port, CancellationToken cancel, TimeSpan? timeout = null)
    {
        using var client = new TcpClient();
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // A probe without an explicit timeout gives up after 900 ms, which keeps a full /24 sweep
        // short.
        window.CancelAfter(timeout ?? TimeSpan.FromMilliseconds(900));
        try
        {
            await client.ConnectAsync(host, port, window.Token);
            return true;
        }
        catch (Exception exception) when (exception is System.Net.Sockets.SocketException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>PTR lookup, bounded to one second: resolvers can hang on hosts without records.</summary>
    private static async Task<string?> ReverseDnsAsync(string host)
    {
        try
        {
            var lookup = Dns.GetHostEntryAsync(host);
            // The lookup is not cancelled on timeout; it is just abandoned and its result ignored.
            if (await Task.WhenAny(lookup, Task.Delay(1000)) != lookup)
            {
                return null;
            }
            var name = (await lookup).HostName;
            // An empty host name is treated as no name.
            return name.Length == 0 ? null : name;
        }
        catch (Exception exception) when (exception is SocketException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>"nas01.home.local" becomes "nas01"; a name without dots is used as-is.</summary>
    private static string ShortName(string hostname)
    {
        var dot = hostname.IndexOf('.');
        // Everything from the first dot on is dropped.
        return dot >= 0 ? hostname[..dot] : hostname;
    }

    /// <summary>Dotted quad to host-order uint, null when it is not four 0-255 octets.</summary>
    private static uint? Parse(string address)
    {
        var parts = address.Split('.');
        if (parts.Length != 4)
        {
            return null;
        }
        uint value = 0;
        foreach (var part in parts)
        {
            // byte.TryParse limits each octet to 0..255; anything else rejects the whole address.
            if (!byte.TryParse(part, out var octet))
            {
                return null;
            }
            value = (value << 8) | octet;
        }
        return value;
    }

    private static string Format(uint value) =>
        $"{value >> 24}.{(value >> 16) & 0xFF}.{(value >> 8) & 0xFF}.{value & 0xFF}";
}
