using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Velveren.Core.Cloud;

/// <summary>Ein per mDNS gefundenes NAS.</summary>
public sealed record DiscoveredNas(string Name, string Host, NasSystem? Guess);

/// <summary>
/// Sucht SMB-/Web-/SSH-Hosts im Heimnetz per mDNS (RFC 6762) – Multicast auf
/// 224.0.0.251:5353. Rein lokal wie der Agent-Scan: UDP, nichts geht ins Internet.
/// Antworten sind fremde, selbstdeklarierte UDP-Pakete – manipuliert hiesse
/// höchstens, ein falsches "QNAP erkannt" anzuzeigen; das Eintragen eines
/// Fundes ist immer bloss ein Vorschlag, den der Benutzer bestätigt.
/// </summary>
public static class NasDiscovery
{
    static readonly IPAddress Group = IPAddress.Parse("224.0.0.251");
    const int MdnsPort = 5353;

    // DNS-Satztypen: PTR und SRV.
    const ushort TypePtr = 12;
    const ushort TypeSrv = 33;

    /// <summary>Eine Anfrage nach allen Diensttypen, die uns interessieren.</summary>
    public static byte[] Query()
    {
        var ms = new MemoryStream();
        // Header: ID 0 (mDNS), keine Flags, je Diensttyp eine Frage, 0 Antworten.
        ms.Write(new byte[] { 0, 0, 0, 0, 0, (byte)ServiceTypes.Length, 0, 0, 0, 0, 0, 0 });
        foreach (var type in ServiceTypes)
        {
            AgentDiscovery.WriteName(ms, type);
            AgentDiscovery.WriteUInt16(ms, TypePtr);
            AgentDiscovery.WriteUInt16(ms, 1); // Klasse IN
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Holt Antworten für <paramref name="timeout"/>, dedupliziert nach Host
    /// (ein NAS meldet sich mit mehreren Diensten).
    /// </summary>
    public static async Task<IReadOnlyList<DiscoveredNas>> BrowseAsync(TimeSpan timeout, CancellationToken cancel = default)
    {
        var found = new Dictionary<string, DiscoveredNas>();
        Socket socket;
        try { socket = AgentDiscovery.Open(); }
        catch (Exception e) when (e is SocketException or IOException) { return []; }

        using (socket)
        {
            var group = new IPEndPoint(Group, MdnsPort);
            try { await socket.SendToAsync(Query(), SocketFlags.None, group, cancel); }
            catch (SocketException) { return []; }

            // One buffer is reused per datagram; only the received length is passed to Parse.
            var buffer = new byte[9000];
            var deadline = DateTimeOffset.UtcNow + timeout;
            while (DateTimeOffset.UtcNow < deadline && !cancel.IsCancellationRequested)
            {
                // Each receive gets its own token that fires at the deadline, so a silent network
                // cannot block past the timeout.
                var remaining = deadline - DateTimeOffset.UtcNow;
                using var window = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                window.CancelAfter(remaining);
                SocketReceiveFromResult result;
                try
                {
                    result = await socket.ReceiveFromAsync(buffer, SocketFlags.None,
                        new IPEndPoint(IPAddress.Any, 0), window.Token);
                }
                catch (OperationCanceledException) { break; }
                catch (SocketException) { continue; }

                // An unknown sender becomes the empty string, which makes Parse return null.
                var sender = (result.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "";
                var nas = Parse(buffer.AsSpan(0, result.ReceivedBytes), sender);
                // Dasselbe NAS spricht per SMB, HTTP und SSH – zusammenfassen;
                // ein später gefundener Name-Hinweis ergänzt die Erkennung.
                if (nas is not null && (!found.TryGetValue(nas.Host, out var have) ||
                                        have.Guess is null && nas.Guess is not null))
                    found[nas.Host] = nas;
            }
        }
        return [.. found.Values.OrderBy(n => n.Name)];
    }

    /// <summary>Wertet ein Antwortpaket aus; <c>null</c>, sobald nichts Brauchbares drinsteckt.</summary>
    public static DiscoveredNas? Parse(ReadOnlySpan<byte> packet, string senderAddress)
    {
        if (packet.Length < 12 || senderAddress.Length == 0) return null;
        // The QR bit marks responses; queries, including our own looped back, are ignored.
        if ((BinaryPrimitives.ReadUInt16BigEndian(packet[2..]) & 0x8000) == 0) return null;
        int questions = BinaryPrimitives.ReadUInt16BigEndian(packet[4..]);
        // Answer, authority and additional sections share one record layout and are read as one
        // run.
        int records = BinaryPrimitives.ReadUInt16BigEndian(packet[6..])
                    + BinaryPrimitives.ReadUInt16BigEndian(packet[8..])
                    + BinaryPrimitives.ReadUInt16BigEndian(packet[10..]);

        int offset = 12;
        for (int i = 0; i < questions; i++) // Fragenteil: Name + Typ + Klasse
        {
            if (!AgentDiscovery.SkipName(packet, ref offset)) return null;
            // Skips the question's type and class.
            offset += 4;
            if (offset > packet.Length) return null;
        }

        string? ptr = null;     // Instanzname eines PTR-Eintrags
        string? target = null;  // SRV-Ziel (Host)
        for (int i = 0; i < records; i++)
        {
            var name = AgentDiscovery.ReadName(packet, ref offset);
            // The fixed part is type, class, TTL and data length, 10 bytes, with the length at
            // offset + 8.
            if (name is null || offset + 10 > packet.Length) return null;
            ushort type = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            ushort length = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 8)..]);
            offset += 10;
            if (offset + length > packet.Length) return null;
            int start = offset;
            // Offset moves past the data before it is parsed, so a bad name inside the data cannot
            // shift the next record.
            offset += length;

            switch (type)
            {
                case TypePtr when IsKnownService(name):
                    // The first PTR target wins. The whole packet is passed so compressed names
                    // can be followed.
                    ptr ??= AgentDiscovery.ReadName(packet, ref start);
                    break;
                case TypeSrv when EndsWithKnownService(name):
                    ptr ??= name; // Fallback: der Instanzname steht im Namen
                    if (length >= 6)
                    {
                        // SRV data starts with priority, weight and port, 6 bytes, before the
                        // target name.
                        int p = start + 6; // Priorität, Gewicht, Port vorneweg
                        target ??= AgentDiscovery.ReadName(packet, ref p);
                    }
                    break;
            }
        }
        if (ptr is null) return null; // keine bekannten Dienste
        var raw = AgentDiscovery.FirstLabel(ptr) ?? ptr;
        // The instance name is tried first; the SRV target host is only a fallback.
        var guess = NasSystemInfo.Guess(raw) ?? (target is null ? null : NasSystemInfo.Guess(target));
        return new DiscoveredNas(raw, senderAddress, guess);
    }

    internal static readonly string[] ServiceTypes = ["_smb._tcp.local", "_http._tcp.local", "_ssh._tcp.local"];

    static bool IsKnownService(string name) => ServiceTypes.Any(t => string.Equals(name, t, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The leading dot requires an instance label before the service type.
    /// </summary>
    static bool EndsWithKnownService(string name) => ServiceTypes.Any(t => name.EndsWith("." + t, StringComparison.OrdinalIgnoreCase));
}
