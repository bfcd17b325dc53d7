/*
 * Checks the decoding of log message, draw prism and clear object items. Object names fill a fixed
 * 50-byte field padded with zero bytes, and prism heights and vertices arrive in thousandths that
 * are turned into metres.
 */
using System.Text;
using Godot;
using Xunit;

public class ObjectAndLogTests
{
    /// <summary>
    /// CopyTo throws when the name is longer than the 50-byte field.
    /// </summary>
    private static byte[] Name(string name)
    {
        byte[] field = new byte[50];
        Encoding.ASCII.GetBytes(name).CopyTo(field, 0);
        return field;
    }

    [Fact]
    public void ALogMessageGivesItsSeverityIdentifierAndText()
    {
        // The severity sits in the top 3 bits and the identifier in the low 13: 5<<13 is 0xA000,
        // giving 0xA123.
        ushort level_and_identifier = (ushort)((5 << 13) | 0x123);
        CdpDataItem item = CdpBytes.Item(253, CdpBytes.Join(level_and_identifier, "Anchor lost sync"), CdpLogMessage.SizeIsValid);

        var message = new CdpLogMessage(item.GetData());

        Assert.Equal(5, message.mSeverityLevel);
        Assert.Equal(0x123, message.mIdentifier);
        Assert.Equal("Anchor lost sync", message.mMessage);
    }

    [Fact]
    public void ADrawPrismItemGivesTheNameColourHeightsAndVerticesInMetres()
    {
        // After the name come R, G, B and A bytes, then the two heights 500 and 2500, which read
        // as 0.5 and 2.5 m. The vertex pairs (0,0), (4000,0) and (4000,-1500) read as metres.
        byte[] data = CdpBytes.Join(Name("loading bay"), (byte)0, (byte)255, (byte)0, (byte)128, 500, 2500,
            0, 0, 4000, 0, 4000, -1500);
        CdpDataItem item = CdpBytes.Item(0x80DD, data, CdpDrawPrism.SizeIsValid);

        var prism = new CdpDrawPrism(item.GetData());

        Assert.Equal("loading bay", prism.mName);
        Assert.Equal(new Color(0f, 1f, 0f, 128 / 255f), prism.GetColorObject());
        Assert.Equal(0.5f, prism.mZMin);
        Assert.Equal(2.5f, prism.mZMax);
        Assert.Equal(new[] { new Vector2(0, 0), new Vector2(4, 0), new Vector2(4, -1.5f) }, prism.mVertices);
        // A prism needs three vertices.
        Assert.False(CdpDrawPrism.SizeIsValid((ushort)(data.Length - 8), 0x80DD));
    }

    [Fact]
    public void AClearObjectItemGivesTheNameOfTheObject()
    {
        CdpDataItem item = CdpBytes.Item(0x80DE, Name("loading bay"), CdpClearObject.SizeIsValid);

        Assert.Equal("loading bay", new CdpClearObject(item.GetData()).mName);
        // 49 bytes is one short of the 50-byte name field.
        Assert.False(CdpClearObject.SizeIsValid(49, 0x80DE));
    }
}
