/*
 * Checks that CdpPacket splits a datagram built by CdpBytes.Packet into its serial number,
 * sequence and items. It also checks that a datagram whose mark or version is wrong gives no
 * items, even on a packet refilled after a good datagram. Items whose data is missing or cut short
 * must report a length of zero, and version-one items must be read with a length that counts their
 * own four-byte header.
 */
using System.Linq;
using Xunit;

public class CdpPacketTests
{
    [Fact]
    public void ReadsTheSerialNumberSequenceAndEachItem()
    {
        byte[] datagram = CdpBytes.Packet(0x0A0B0C0D, 42,
            (309, new byte[] { 1, 2, 3 }),
            (319, new byte[] { 4, 5 }));

        var packet = new CdpPacket(datagram);

        Assert.Equal(0x0A0B0C0Du, packet.GetSerialNumber());
        Assert.Equal(42u, packet.GetSequence());
        var items = packet.GetDataItems();
        Assert.Equal(new ushort[] { 309, 319 }, items.Select(item => item.GetItemType()));
        Assert.Equal(new byte[] { 1, 2, 3 }, items[0].GetData());
        Assert.Equal(new byte[] { 4, 5 }, items[1].GetData());
    }

    [Fact]
    public void ADatagramWithAWrongMarkOrVersionGivesNoItemsEvenOnAReusedPacket()
    {
        byte[] good = CdpBytes.Packet(7, 1, (319, new byte[] { 1, 2, 3, 4 }));
        byte[] wrongMark = (byte[])good.Clone();
        // Flipping every bit of the first byte is enough to spoil the four-byte mark.
        wrongMark[0] ^= 0xFF;
        byte[] wrongVersion = (byte[])good.Clone();
        // The version text starts at offset 8, after the four-byte mark and four-byte sequence, so
        // byte 14 is the digit '2' of "CDP0002".
        wrongVersion[14] = (byte)'9';

        Assert.Empty(new CdpPacket(wrongMark).GetDataItems());
        Assert.Empty(new CdpPacket(wrongVersion).GetDataItems());

        // NetworkListener refills one packet for every datagram.
        var packet = new CdpPacket();
        // Each refused datagram is read into a packet that has just held one item, so any item
        // left over from the good datagram would fail the test.
        foreach (byte[] refused in new[] { wrongMark, wrongVersion })
        {
            packet.ReplaceWithBufferContents(good);
            Assert.Single(packet.GetDataItems());
            packet.ReplaceWithBufferContents(refused);
            Assert.Empty(packet.GetDataItems());
        }
    }

    [Fact]
    public void AnItemWithoutItsDataHasALengthOfZero()
    {
        var empty = new CdpPacket(CdpBytes.Packet(7, 1, (319, new byte[0]))).GetDataItems();
        byte[] overrun = CdpBytes.Packet(7, 1, (319, new byte[] { 1, 2, 3, 4 }));
        // Dropping the last byte leaves 3 data bytes under a declared length of 4.
        var cut_short = new CdpPacket(overrun[..^1]).GetDataItems();

        Assert.Equal((ushort)0, Assert.Single(empty).GetDataLength());
        Assert.Equal((ushort)0, Assert.Single(cut_short).GetDataLength());
    }

    [Fact]
    public void ReadsVersionOneItemsWhoseLengthIncludesTheirHeader()
    {
        byte[] datagram = CdpBytes.Packet(7, 1);
        // "CDP0001" is seven bytes, so the NUL at offset 15 from the version-two text stays in
        // place.
        System.Text.Encoding.ASCII.GetBytes("CDP0001").CopyTo(datagram, 8);
        // In version one the length comes before the type and counts the four-byte header: 6 is 4
        // plus the 2 data bytes of type 253, and 5 is 4 plus the 1 byte of type 319.
        datagram = CdpBytes.Join(datagram, (ushort)6, (ushort)253, new byte[] { 9, 8 }, (ushort)5, (ushort)319, new byte[] { 7 });

        var items = new CdpPacket(datagram).GetDataItems();

        Assert.Equal(new ushort[] { 253, 319 }, items.Select(item => item.GetItemType()));
        Assert.Equal(new byte[] { 9, 8 }, items[0].GetData());
        Assert.Equal(new byte[] { 7 }, items[1].GetData());
    }
}
