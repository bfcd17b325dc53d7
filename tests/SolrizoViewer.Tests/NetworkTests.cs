using System.Collections.Generic;
using Xunit;

public class NetworkTests
{
    [Fact]
    public void AStreamAnnouncementGivesTheStreamToSelect()
    {
        // The addresses are given as raw bytes in wire order: group address, port, interface
        // address, netmask, a second port, a byte, then the name ended by a NUL. The second port
        // and the byte are not checked.
        byte[] data = CdpBytes.Join(new byte[] { 239, 255, 76, 67 }, (ushort)7667, new byte[] { 0, 0, 0, 0 },
            new byte[] { 255, 255, 255, 0 }, (ushort)7668, (byte)4, "external\0");
        CdpDataItem item = CdpBytes.Item(CdpStreamInformation.TYPE, data, CdpStreamInformation.SizeIsValid);

        var stream = new CdpStreamInformation(item.GetData());
        // As NetworkSelectionPopup.Update builds it from the announced fields.
        var network_info = new NetworkInformation(stream.mDestIp, stream.mDestPort, stream.mInterfaceIp, stream.mInterfaceNetmask);

        Assert.Equal("external", stream.mName);
        Assert.Equal("239.255.76.67", network_info.AddressStr);
        Assert.Equal((ushort)7667, network_info.Port);
        Assert.Equal("255.255.255.0", network_info.NetmaskStr);
        Assert.Equal("0.0.0.0", NetworkInformation.GetEquivalentInterface(network_info.InterfaceStr, network_info.NetmaskStr));
    }

    [Fact]
    public void ReceiversAreFoundByGroupPortAndInterface()
    {
        // NetworkManager.GetAddressId looks entries up by value.
        var addresses = new Dictionary<int, NetworkInformation> { [7] = new NetworkInformation("239.255.76.67", 7667, "0.0.0.0") };
        // Dictionary.ContainsValue compares with Equals, which looks at address, port and
        // interface only, so a separately built entry still matches.
        var same = new NetworkInformation("239.255.76.67", 7667, "0.0.0.0");

        Assert.True(addresses.ContainsValue(same));
        Assert.Equal("239.255.76.67", same.AddressStr);
        Assert.Equal("0.0.0.0", same.InterfaceStr);
        // Each of these three entries differs in exactly one compared field: the port, the group
        // address, then the interface.
        Assert.False(addresses.ContainsValue(new NetworkInformation("239.255.76.67", 7668, "0.0.0.0")));
        Assert.False(addresses.ContainsValue(new NetworkInformation("239.255.76.68", 7667, "0.0.0.0")));
        Assert.False(addresses.ContainsValue(new NetworkInformation("239.255.76.67", 7667, "127.0.0.1")));
    }

    [Theory]
    [InlineData("not an address")]
    [InlineData("10.0.0")]
    [InlineData("10.0.0.256")]
    public void TextThatIsNoAddressIsNeverAnAvailableInterface(string text)
    {
        Assert.Equal(0xFFFFFFFFu, NetworkInformation.ConvertStringToIPv4(text));
        Assert.False(NetworkInformation.InterfaceIsAvailable(NetworkInformation.ConvertStringToIPv4(text)));
        // 0xFFFFFFFF is the same in either byte order, so the interface text shows as
        // 255.255.255.255.
        Assert.Equal("255.255.255.255", new NetworkInformation(text, 7667, text).InterfaceStr);
    }

    [Fact]
    public void InterfacesAreMatchedToThoseOfThisMachine()
    {
        // 192<<24 | 168<<16 | 1<<8 | 2 is 0xC0A80102, with the first written octet in the high
        // byte.
        Assert.Equal(0xC0A80102u, NetworkInformation.ConvertStringToIPv4("192.168.1.2"));
        Assert.True(NetworkInformation.InterfaceIsAvailable(NetworkInformation.ConvertStringToIPv4("0.0.0.0")));
        Assert.True(NetworkInformation.InterfaceIsAvailable(NetworkInformation.INTERFACE__ANY_IPV4, 0xFFFFFFFF));
        // An announced interface in the loopback subnet is this machine's loopback address.
        var announced = new NetworkInformation("239.255.76.67", 7667, "127.0.0.2");
        // Announced values arrive in network order, so the netmask is converted to network order
        // before being passed on.
        uint netmask = NetworkInformation.GetNetworkOrderAddress(NetworkInformation.ConvertStringToIPv4("255.0.0.0"));
        Assert.True(NetworkInformation.InterfaceIsAvailable(announced.Interface, netmask));
        Assert.Equal("127.0.0.1", NetworkInformation.GetEquivalentInterface("127.0.0.2", "255.0.0.0"));
        Assert.Equal("127.0.0.2", NetworkInformation.GetEquivalentInterface("127.0.0.2", "255.255.255.255"));
    }
}
