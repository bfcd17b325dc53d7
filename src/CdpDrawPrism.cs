/*
 * Decodes a prism drawing item laid out as a 50-byte ASCII name padded with NUL bytes, four color
 * bytes (red, green, blue, alpha), two 32-bit integer heights and then 32-bit integer x,y vertex
 * pairs. Every integer is divided by 1000 to give meters. GetColorObject scales the 0–255 color
 * bytes to the 0–1 range of a Godot Color.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BitConverter = System.BitConverter;
using Godot;

public class CdpDrawPrism
{
  const int NAME_SIZE = 50;
  public const int TYPE = 0x000080DD;
  public string mName;
  public byte mColorRed;
  public byte mColorGreen;
  public byte mColorBlue;
  public byte mColorAlpha;
  /// <summary>
  /// 50 + 4 + 4 + 4 + 24 = 86 bytes: name, color, two heights and three 8-byte vertices, so
  /// SizeIsValid asks for at least a triangle.
  /// </summary>
  public const int MIN_SIZE = NAME_SIZE + 4 + 4 + 4 + 8*3;
  // zMinHeight and zMaxHeight are in meters
  public float mZMin;
  public float mZMax;
  // vertices are in meters
  public List<Vector2> mVertices;

	public CdpDrawPrism()
	{
		mName = "";
		mColorRed = mColorGreen = mColorBlue = mColorAlpha = 255;
		mZMin = 0.0f;
		mZMax = 0.0f;
		mVertices = new List<Vector2>();
	}

	// Constructor
	public CdpDrawPrism(byte[] itemData)
	{
		ReplaceWithBufferContents(itemData);
	}

	public void ReplaceWithBufferContents(byte[] itemData)
	{
		// The fixed-width name field is cut at trailing NULs, so a 5-character name leaves no
		// padding in mName.
		mName = Encoding.ASCII.GetString(itemData, 0, NAME_SIZE).TrimEnd('\0');
		mColorRed = itemData[NAME_SIZE];
		mColorGreen = itemData[NAME_SIZE + 1];
		mColorBlue = itemData[NAME_SIZE + 2];
		mColorAlpha = itemData[NAME_SIZE + 3];
		mZMin = BitConverter.ToInt32(itemData, NAME_SIZE + 4) / 1000.0f;
		mZMax = BitConverter.ToInt32(itemData, NAME_SIZE + 8) / 1000.0f;
		mVertices = new List<Vector2>();
		// Vertices start at byte 62 and take 8 bytes each; an 86-byte item yields (86 − 62) / 8 =
		// 3 vertices.
		for (int i = NAME_SIZE + 12; i < itemData.Length; i += 8)
		{
			var x = BitConverter.ToInt32(itemData, i);
			var y = BitConverter.ToInt32(itemData, i + 4);
			mVertices.Add(new Vector2(x / 1000.0f, y / 1000.0f));
		}
	}

	public Color GetColorObject()
	{
		var r = mColorRed / 255.0f;
		var g = mColorGreen / 255.0f;
		var b = mColorBlue / 255.0f;
		var a = mColorAlpha / 255.0f;

		return new Color(r, g, b, a);
	}

  public static bool SizeIsValid(ushort dataSize, ushort versionType)
  {
      return dataSize >= MIN_SIZE;
  }
};
