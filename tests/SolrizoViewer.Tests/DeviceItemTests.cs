/*
 * Builds the bytes of each device item with CdpBytes.Join and passes them through CdpBytes.Item
 * with that type's SizeIsValid. It then decodes them with the item's class and checks the fields
 * read, as DeviceManager's handlers would see them. Several types come in versions whose fields
 * sit at different offsets, so the same values are laid out once per version. Position and
 * infrastructure items are also written back with ConvertToByteArray and must give the bytes they
 * were read from.
 */
using Godot;
using Xunit;

// The device items DeviceManager subscribes to, decoded as its handlers decode them.
public class DeviceItemTests
{
    [Fact]
    public void APositionItemGivesTheTagsCoordinatesInMetres()
    {
        // The wire coordinates are (2500, -1200, 3000) and the expected scene vector is (-1.2,
        // 3.0, 2.5). That means thousandths turned into metres, with scene x taken from wire y,
        // scene y from wire z and scene z from wire x. The fields after the coordinates are not
        // checked.
        byte[] data = CdpBytes.Join(0x12345678u, 99UL, 2500, -1200, 3000, (ushort)80, (byte)4, (byte)0, (ushort)1);
        CdpDataItem item = CdpBytes.Item(309, data, CdpDataPosition.SizeIsValid);

        var position = new CdpDataPosition(item.GetData(), item.GetItemType());

        Assert.Equal(0x12345678u, position.mSerialNumber);
        AssertNear(new Vector3(-1.2f, 3.0f, 2.5f), position.mCoordinates.ConvertToVector3());
        // A position item one byte shorter than its layout is refused by the size check.
        Assert.False(CdpDataPosition.SizeIsValid((ushort)(data.Length - 1), 309));

        // A V1 position is written back in the layout it was read from.
        byte[] v1_data = CdpBytes.Join(2500, -1200, 3000, (ushort)80, (byte)4, (byte)0, (ushort)1, (ushort)7, 1234u);
        // Type 256 lays the coordinates out first, with no serial number ahead of them, and adds
        // two trailing fields. ConvertToByteArray must rebuild exactly that layout.
        var v1 = new CdpDataPosition(CdpBytes.Item(256, v1_data, CdpDataPosition.SizeIsValid).GetData(), 256);
        Assert.Equal(v1_data, v1.ConvertToByteArray());
    }

    [Fact]
    public void AnInfrastructureItemGivesTheAnchorAndHandsItsCoordinatesOnUnchanged()
    {
        // The wire coordinates are the same as in the position test, so the same axis mapping
        // gives (-1.2, 3.0, 2.5).
        byte[] data = CdpBytes.Join(0x0A0B0C0Du, (byte)1, 2500, -1200, 3000, (byte)CdpDataInfrastructure.ROLE__ANCHOR, (byte)3, (byte)3);
        CdpDataItem item = CdpBytes.Item(311, data, CdpDataInfrastructure.SizeIsValid);

        var infrastructure = new CdpDataInfrastructure(item.GetData(), item.GetItemType());

        Assert.Equal(0x0A0B0C0Du, infrastructure.mSerialNumber);
        Assert.Equal(CdpDataInfrastructure.ROLE__ANCHOR, infrastructure.mRole);
        Assert.True(infrastructure.IsAnchorInfrastructure());
        AssertNear(new Vector3(-1.2f, 3.0f, 2.5f), infrastructure.mCoordinates.ConvertToVector3());
        // DeviceManager hands these bytes to Anchor.SetNewInfrastructureData.
        var handed_on = new CdpDataInfrastructure(infrastructure.ConvertToByteArray(), infrastructure.GetCdpTypeFromVersion());
        // Both the bytes written out and the coordinates of an item rebuilt from them must match,
        // because the rebuilt item is what the anchor receives.
        Assert.Equal(data, infrastructure.ConvertToByteArray());
        Assert.Equal(infrastructure.mCoordinates.ConvertToVector3(), handed_on.mCoordinates.ConvertToVector3());
    }

    /// <summary>
    /// Coordinates scaled from integers need not be bit-equal to the float literals, so vectors are
    /// compared approximately.
    /// </summary>
    private static void AssertNear(Vector3 expected, Vector3 actual)
    {
        Assert.True(expected.IsEqualApprox(actual), $"expected {expected}, got {actual}");
    }

    /// <summary>
    /// Each row gives an item type, a role byte and whether the item is drawn as an anchor. The
    /// version-four row takes its role from the NODE_TYPE constants instead of the ROLE ones.
    /// </summary>
    [Theory]
    [InlineData(CdpDataInfrastructure.TYPE_V5, CdpDataInfrastructure.ROLE__DEFAULT_TAG, false)]
    [InlineData(CdpDataInfrastructure.TYPE_V5, CdpDataInfrastructure.ROLE__ANCHOR, true)]
    [InlineData(CdpDataInfrastructure.TYPE_V5, CdpDataInfrastructure.ROLE__SEEDER, true)]
    [InlineData(CdpDataInfrastructure.TYPE_V4, CdpDataInfrastructure.NODE_TYPE__SEEDER, true)]
    public void OnlyAnchorsAndSeedersAreDrawnAsAnchors(ushort type, byte role, bool drawn)
    {
        // Only the role and the item type change between rows; the serial number, coordinates and
        // trailing bytes are fixed.
        byte[] data = CdpBytes.Join(1u, (byte)0, 0, 0, 0, role, (byte)2, (byte)2);

        Assert.Equal(drawn, new CdpDataInfrastructure(data, type).IsAnchorInfrastructure());
    }

    [Fact]
    public void ADeviceNameItemGivesTheSerialAndName()
    {
        // The name is sent without a terminator or length, so the test expects it to run to the
        // end of the data.
        CdpDataItem item = CdpBytes.Item(319, CdpBytes.Join(0x01020304u, "Forklift 7"), CdpDeviceName.SizeIsValid);

        var name = new CdpDeviceName(item.GetData());

        Assert.Equal(0x01020304u, name.mSerialNumber);
        Assert.Equal("Forklift 7", name.mName);
    }

    [Fact]
    public void DeviceColourItemsSetAndClearAColour()
    {
        // The colour bytes follow the serial number as R, G, B, A, each divided by 255: 255 gives
        // 1, 0 gives 0 and 51 gives 0.2.
        CdpDataItem colour_item = CdpBytes.Item(0x80C0, CdpBytes.Join(5u, (byte)255, (byte)0, (byte)51, (byte)255), CdpDeviceColor.SizeIsValid);
        var colour = new CdpDeviceColor(colour_item.GetData());
        Assert.Equal(5u, colour.mSerialNumber);
        Assert.Equal(new Color(1f, 0f, 0.2f, 1f), colour.GetColorObject());

        // The byte after the serial number is a flag: 0x00 clears the colour of that one serial.
        CdpDataItem clear_item = CdpBytes.Item(0x80DA, CdpBytes.Join(5u, (byte)0x00), CdpClearDeviceColor.SizeIsValid);
        var clear_one = new CdpClearDeviceColor(clear_item.GetData());
        Assert.Equal(5u, clear_one.mSerialNumber);
        Assert.False(clear_one.IsClearAll());
        // A flag of 0x80 asks for every colour to be cleared.
        Assert.True(new CdpClearDeviceColor(CdpBytes.Join(0u, (byte)0x80)).IsClearAll());
    }

    [Fact]
    public void DeviceStatusItemsGiveTheStatusAndFlagsOfEachVersion()
    {
        // These are the fields shared by every status version, 13 bytes in all: memory, flags,
        // time remaining, battery, temperature and processor.
        byte[] common = CdpBytes.Join(40u, 0x00010003u, (ushort)90, (byte)75, (byte)31, (byte)12);
        // Version three puts a serial number before the shared fields and three ushort counters
        // after them; the last counter is the widening factor.
        CdpDataItem v3_item = CdpBytes.Item(32980, CdpBytes.Join(0x0A0B0C0Du, common, (ushort)1, (ushort)2, (ushort)3), CdpDeviceStatus.SizeIsValid);

        var v3 = new CdpDeviceStatus(v3_item.GetData(), v3_item.GetItemType());

        Assert.Equal(0x0A0B0C0Du, v3.mSerialNumber);
        Assert.Equal(40u, v3.mMemory);
        Assert.Equal(0x00010003u, v3.mFlags);
        Assert.Equal((ushort)90, v3.mTimeRemaining);
        Assert.Equal((byte)75, v3.mBattery);
        Assert.Equal((byte)31, v3.mTemperature);
        Assert.Equal((byte)12, v3.mProcessor);
        Assert.Equal((ushort)3, v3.mMaxWideningFactorUsed);

        // V1 has no serial number and V2 no V3 counters: the same fields sit at other offsets.
        var v1 = new CdpDeviceStatus(CdpBytes.Item(296, common, CdpDeviceStatus.SizeIsValid).GetData(), 296);
        Assert.Equal(0x00010003u, v1.mFlags);
        Assert.Equal((byte)12, v1.mProcessor);
        var v2 = new CdpDeviceStatus(CdpBytes.Item(312, CdpBytes.Join(9u, common), CdpDeviceStatus.SizeIsValid).GetData(), 312);
        Assert.Equal(9u, v2.mSerialNumber);
        Assert.Equal(0x00010003u, v2.mFlags);
        // The 23-byte version-three data (4 + 13 + 6) is refused as version two, whose layout is
        // 17 bytes.
        Assert.False(CdpDeviceStatus.SizeIsValid((ushort)v3_item.GetDataLength(), 312));
    }

    [Fact]
    public void NodeStatusChangeItemsGiveTheSerialAndStatusOfEachVersion()
    {
        // Version one is a serial number and a status byte; version two puts an interface byte
        // between them.
        CdpDataItem v1_item = CdpBytes.Item(264, CdpBytes.Join(0x11u, (byte)CdpNodeStatusChange.STATUS__INACTIVE), CdpNodeStatusChange.SizeIsValid);
        var v1 = new CdpNodeStatusChange(v1_item.GetData(), v1_item.GetItemType());
        Assert.Equal(0x11u, v1.mSerialNumber);
        Assert.Equal((byte)CdpNodeStatusChange.STATUS__INACTIVE, v1.mStatus);

        CdpDataItem v2_item = CdpBytes.Item(269, CdpBytes.Join(0x22u, (byte)3, (byte)CdpNodeStatusChange.STATUS__INACTIVE), CdpNodeStatusChange.SizeIsValid);
        var v2 = new CdpNodeStatusChange(v2_item.GetData(), v2_item.GetItemType());
        Assert.Equal(0x22u, v2.mSerialNumber);
        Assert.Equal((byte)3, v2.mInterfaceID);
        Assert.Equal((byte)CdpNodeStatusChange.STATUS__INACTIVE, v2.mStatus);
    }

    [Fact]
    public void AnAnchorStatusArrayGivesEachWholeAnchorRecord()
    {
        // After the tag serial number and an eight-byte field come 8-byte anchor records: serial,
        // interface, status and quality. The 3 trailing bytes are fewer than a record, and the
        // test expects them to be left out, so the count stays 2.
        byte[] data = CdpBytes.Join(0x77u, 123UL,
            0x101u, (byte)0, (byte)CdpAnchorStatus.ANCHOR_STATUS__GOOD, (ushort)500,
            0x102u, (byte)1, (byte)CdpAnchorStatus.ANCHOR_STATUS__TIME_NOT_LOCKED, (ushort)20,
            new byte[] { 1, 2, 3 });
        CdpDataItem item = CdpBytes.Item(353, data, CdpAnchorStatusArray.SizeIsValid);

        var array = new CdpAnchorStatusArray(item.GetData(), item.GetItemType());

        Assert.Equal(0x77u, array.mTagSerialNumber);
        Assert.Equal(2, array.mArray.Count);
        Assert.Equal(0x102u, array.mArray[1].mSerialNumber);
        Assert.Equal((byte)CdpAnchorStatus.ANCHOR_STATUS__TIME_NOT_LOCKED, array.mArray[1].mStatus);
        Assert.Equal((ushort)20, array.mArray[1].mQuality);

        // Refilled with the next message, the array holds only that message's anchors.
        array.ReplaceWithBufferContents(CdpBytes.Join(0x78u, 124UL, 0x103u, (byte)0, (byte)CdpAnchorStatus.ANCHOR_STATUS__GOOD, (ushort)400));
        // The second message holds a single record, so the anchors from the first message must be
        // gone.
        Assert.Equal(0x103u, Assert.Single(array.mArray).mSerialNumber);
    }

    [Fact]
    public void DirectAnchorStatusItemsReadTheFieldsOfTheirVersion()
    {
        // Version 259 is only a serial number and a status byte, so quality is expected to stay 0.
        CdpDataItem v0_item = CdpBytes.Item(259, CdpBytes.Join(0x101u, (byte)2), CdpAnchorStatus.SizeIsValid);
        var v0 = new CdpAnchorStatus(v0_item.GetData(), v0_item.GetItemType(), 0);
        Assert.Equal(0x101u, v0.mSerialNumber);
        Assert.Equal((byte)2, v0.mStatus);
        Assert.Equal((ushort)0, v0.mQuality);

        // Version two adds an interface byte and three ushort values after the status: first path,
        // total path and quality, in that order.
        CdpDataItem v2_item = CdpBytes.Item(270, CdpBytes.Join(0x102u, (byte)1, (byte)3, (ushort)10, (ushort)12, (ushort)700), CdpAnchorStatus.SizeIsValid);
        var v2 = new CdpAnchorStatus(v2_item.GetData(), v2_item.GetItemType(), 0);
        Assert.Equal((byte)1, v2.mInterfaceID);
        Assert.Equal((byte)3, v2.mStatus);
        Assert.Equal((ushort)10, v2.mFirstPath);
        Assert.Equal((ushort)12, v2.mTotalPath);
        Assert.Equal((ushort)700, v2.mQuality);
    }
}
