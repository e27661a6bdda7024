using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Velveren.Core.Cloud;

/// <summary>DNS wire-format helpers and the multicast socket for mDNS (RFC 6762) browsing.</summary>
public static class AgentDiscovery
{
    /// <summary>A UDP socket joined to the mDNS group 224.0.0.251 on all interfaces.</summary>
    public static Socket Open()
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                new MulticastOption(IPAddress.Parse("224.0.0.251"), IPAddress.Any));
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>A name as DNS labels: "_smb._tcp.local" → 4 "_smb" 4 "_tcp" 5 "local" 0.</summary>
    public static void WriteName(Stream stream, string name)
    {
        foreach (var label in name.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bytes = Encoding.UTF8.GetBytes(label);
            stream.WriteByte((byte)Math.Min(bytes.Length, 63));
            stream.Write(bytes, 0, Math.Min(bytes.Length, 63));
        }
        stream.WriteByte(0);
    }

    public static void WriteUInt16(Stream stream, ushort value)
    {
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    /// <summary>Moves past a name (labels, ending in a zero byte or a compression pointer); false when it runs off the packet.</summary>
    public static bool SkipName(ReadOnlySpan<byte> packet, ref int offset)
    {
        while (offset < packet.Length)
        {
            int length = packet[offset];
            if (length == 0) { offset++; return true; }
            if ((length & 0xC0) == 0xC0)
            {
                offset += 2;
                return offset <= packet.Length;
            }
            offset += 1 + length;
        }
        return false;
    }

    /// <summary>
    /// Reads a name, following compression pointers (only backwards, so a loop cannot hang it),
    /// and moves <paramref name="offset"/> past it; null when the name is malformed.
    /// </summary>
    public static string? ReadName(ReadOnlySpan<byte> packet, ref int offset)
    {
        var labels = new List<string>();
        int position = offset;
        int? end = null;
        while (true)
        {
            if (position >= packet.Length) return null;
            int length = packet[position];
            if (length == 0)
            {
                end ??= position + 1;
                break;
            }
            if ((length & 0xC0) == 0xC0)
            {
                if (position + 1 >= packet.Length) return null;
                int target = BinaryPrimitives.ReadUInt16BigEndian(packet[position..]) & 0x3FFF;
                end ??= position + 2;
                if (target >= position) return null;
                position = target;
                continue;
            }
            if ((length & 0xC0) != 0 || position + 1 + length > packet.Length) return null;
            labels.Add(Encoding.UTF8.GetString(packet.Slice(position + 1, length)));
            position += 1 + length;
        }
        offset = end.Value;
        return string.Join('.', labels);
    }

    /// <summary>The first label of a name ("DiskStation._smb._tcp.local" → "DiskStation"); null when it is empty.</summary>
    public static string? FirstLabel(string name)
    {
        var first = name.Split('.')[0];
        return first.Length > 0 ? first : null;
    }
}
