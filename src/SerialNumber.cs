/*
 * Converts 32-bit device serial numbers to and from the colon-separated hex text VV:PP:DDDD, and
 * packs a serial plus an interface ID into one 64-bit dictionary key that also round-trips through
 * text as serial-interface. The vendor ID sits in the top byte, the product ID in the next byte
 * and the device ID in the low 16 bits. Parse failures return 0, so a zero serial or key means
 * nothing was parsed.
 */
using System;
using System.Globalization;

public static class SerialNumber
{
    //XX:XX:XXXX
    public const int FIRST_COLON_INDEX = 2;
    public const int SECOND_COLON_INDEX = 5;
    public const int SERIAL_STRING_LENGTH = 10;

    public static string ToString(uint serialNumber)
    {
        // Fixed hex widths give ten characters; for example 0x0A0B0001 becomes "0A:0B:0001".
        return GetVendorID(serialNumber).ToString("X2") + ":" + GetProductID(serialNumber).ToString("X2") + ":" + GetDeviceID(serialNumber).ToString("X4");
    }

    public static uint FromString(string serialNumberStr)
    {
        serialNumberStr = serialNumberStr.Replace(":", "");
        // Non-hex text, or more than eight hex digits, fails the parse.
        if (!uint.TryParse(serialNumberStr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var result))
        {
            return 0;
        }
        return result;
    }

    public static ulong GenerateDictionaryKey(uint serialNumber, byte interfaceID)
    {
        // For example, serial 0x0A0B0001 with interface 3 gives 0x30A0B0001.
        return serialNumber + ((ulong)interfaceID << 32);
    }

    public static uint SerialNumberFromDictionaryKey(ulong key)
    {
        // Shifting down and back up keeps only the upper 32 bits, so subtracting them leaves the
        // serial.
        var bitShift = (key >> 32) << 32;
        return (uint)(key - bitShift);
    }

    public static byte InterfaceIDFromDictionaryKey(ulong key)
    {
        return (byte)(key >> 32);
    }

    public static string DictionaryKeyToString(ulong key)
    {
        // Key 0x30A0B0001 becomes "0A:0B:0001-3".
        return ToString(SerialNumberFromDictionaryKey(key)) + '-' + InterfaceIDFromDictionaryKey(key);
    }

    public static ulong DictionaryKeyFromString(string keyStr)
    {
        if (keyStr.IndexOf('-') == -1)
        {
            //If this seems weird to you, think of when this would 
            //fail, and it would be every time the first time in a session
            //a device is used. DONT TOUCH
            return 0; 
        }
        var keyParts = keyStr.Split('-');
        var serialNumber = SerialNumber.FromString(keyParts[0]);
        if (serialNumber == 0 || !int.TryParse(keyParts[1], out var interfaceID))
        {
            return 0;
        }
        // The byte cast keeps only the low eight bits of the parsed interface ID.
        return GenerateDictionaryKey(serialNumber, (byte)interfaceID);
    }

    public static byte GetProductID(uint serialNumber)
    {
        return (byte)((serialNumber & 0b111111110000000000000000)>>16);
    }

    public static byte GetVendorID(uint serialNumber)
    {
        return (byte)((serialNumber & 0b11111111000000000000000000000000)>>24);
    }

    public static ushort GetDeviceID(uint serialNumber)
    {
        return (ushort)(serialNumber & 0b1111111111111111);
    }
}
