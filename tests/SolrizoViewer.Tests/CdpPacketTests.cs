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
}
