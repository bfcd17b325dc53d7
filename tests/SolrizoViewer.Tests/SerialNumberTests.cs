using Xunit;

public class SerialNumberTests
{
    [Fact]
    public void ASerialNumberIsWrittenAndFoundAsText()
    {
        Assert.Equal("12:34:5678", SerialNumber.ToString(0x12345678));
        Assert.Equal(0x12345678u, SerialNumber.FromString("12:34:5678"));
        Assert.Equal(0x0A0B000Cu, SerialNumber.FromString(SerialNumber.ToString(0x0A0B000C)));
        // Text that is no serial number finds no device.
        Assert.Equal(0u, SerialNumber.FromString("zz:zz:zzzz"));
    }
}
