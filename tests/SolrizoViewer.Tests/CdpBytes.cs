using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

// Builds CDP datagrams and item payloads byte by byte, little-endian as on the wire.
static class CdpBytes
{
    public const uint MARK = 0x3230434C;

    // A CDP0002 datagram: mark, sequence, version string (7 bytes and a pad), serial, then each
    // item as type, data length, data.
    public static byte[] Packet(uint serial, uint sequence, params (ushort type, byte[] data)[] items)
    {
        var bytes = new List<byte>();
        bytes.AddRange(BitConverter.GetBytes(MARK));
        bytes.AddRange(BitConverter.GetBytes(sequence));
        bytes.AddRange(Encoding.ASCII.GetBytes("CDP0002\0"));
        bytes.AddRange(BitConverter.GetBytes(serial));
        foreach (var (type, data) in items)
        {
            bytes.AddRange(BitConverter.GetBytes(type));
            bytes.AddRange(BitConverter.GetBytes((ushort)data.Length));
            bytes.AddRange(data);
        }
        return bytes.ToArray();
    }

    // The one item of a datagram, read by CdpPacket and passed through the size check the
    // program registers for its type, as NetworkManager.AlertSubscribers does before any handler.
    public static CdpDataItem Item(ushort type, byte[] data, Func<ushort, ushort, bool> sizeCheck)
    {
        CdpDataItem item = new CdpPacket(Packet(1, 1, (type, data))).GetDataItems().Single();
        Xunit.Assert.True(sizeCheck(item.GetDataLength(), item.GetItemType()), "size check refused the item");
        return item;
    }

    // Concatenates the little-endian bytes of each value.
    public static byte[] Join(params object[] values)
    {
        var bytes = new List<byte>();
        foreach (var value in values)
        {
            bytes.AddRange(value switch
            {
                byte b => new[] { b },
                ushort us => BitConverter.GetBytes(us),
                int i => BitConverter.GetBytes(i),
                uint ui => BitConverter.GetBytes(ui),
                ulong ul => BitConverter.GetBytes(ul),
                string str => Encoding.ASCII.GetBytes(str),
                byte[] raw => raw,
                _ => throw new ArgumentException(value.GetType().Name),
            });
        }
        return bytes.ToArray();
    }
}
