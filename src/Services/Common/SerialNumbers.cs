using System.Security.Cryptography;

namespace DevCertManager.Services.Common;

internal static class SerialNumbers
{
    /// <summary>
    /// A random serial with the sign bit cleared and the lowest bit of the first byte set.
    /// </summary>
    /// <returns>The serial number, 16 bytes long.</returns>
    public static byte[] Create()
    {
        // 16 random bytes give 128 bits, within the 20-octet limit on serial numbers.
        var bytes = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit keeps the serial positive; setting the low bit of the first byte
        // keeps it non-zero and at full length — many tools reject negative or zero serials.
        bytes[0] &= 0b0111_1111;
        bytes[0] |= 0b0000_0001;
        return bytes;
    }
}
