using BitConverter = System.BitConverter;
using Godot;

/// <summary>
/// The payload is exactly 8 bytes: a 4-byte serial number, then red, green, blue and alpha at one
/// byte each.
/// </summary>
public class CdpDeviceColor
{
    // Each CDP data element is given a "type", a value unique to that element.
    // The type value lets a packet handler identify the type value and handle
    // accordingly.
    public const int TYPE = 0x000080C0;
	//
	// Member Data Variables
	//
	// The following variables are the elements that compose the device color
	// CDP packet
	// mSerialNumber is the serial number of the device.
	public uint mSerialNumber;
	// mColorRed is the 8 bit Red value of the device color
	public byte mColorRed;
	// mColorGreen is the 8 bit Green value of the device color
	public byte mColorGreen;
	// mColorBlue is the 8 bit Blue value of the device color
	public byte mColorBlue;
	// mColorAlpha is the 8 bit Alpha value of the device color
	public byte mColorAlpha;

	// SIZE is the sum of the sizes in bytes of the member variables above.
	private const ushort SIZE = 8;

    public CdpDeviceColor(byte[] itemData)
	{
		ReplaceWithBufferContents(itemData);
	}

	// The default constructor
	public CdpDeviceColor()
	{
		mSerialNumber = 0;
		// With no data, the color is opaque white.
		mColorRed = mColorGreen = mColorBlue = mColorAlpha = 255;
	}

	// This function replaces the data item with the data in the buffer.
	// This is used by for the constructor by converting the data in the buffer
	// to CDP data.
	public void ReplaceWithBufferContents(byte[] itemData)
	{
		// The serial number parameter
		mSerialNumber = BitConverter.ToUInt32(itemData, 0);
		// The red value of the color
		mColorRed = itemData[4];
		// The green value of the color
		mColorGreen = itemData[5];
		// The blue value of the color
		mColorBlue = itemData[6];
		// The alpha value of the color
		mColorAlpha = itemData[7];
	}

	/// <summary>
	/// Checks whether the data size is valid for this item.
	/// </summary>
	// The versionType is not used but is required.
	public static bool SizeIsValid(ushort dataSize, ushort versionType)
	{
		// Only an exact 8-byte payload is valid, and ReplaceWithBufferContents reads bytes 0 to 7
		// without checking.
		return dataSize == SIZE;
	}

    public Color GetColorObject()
	{
		// Each channel is scaled from 0–255 to 0–1, so 128 becomes about 0.502.
		var r = mColorRed / 255.0f;
		var g = mColorGreen / 255.0f;
		var b = mColorBlue / 255.0f;
		var a = mColorAlpha / 255.0f;

		return new Color(r, g, b, a);
	}
};
