/*
 * Puts 16- and 32-bit values into a target platform's byte order, reversing their bytes only when
 * the platform string is one of the two listed.
 */
using System.Buffers.Binary;

namespace audAssetBuilderCommon
{
    public static class PlatformSpecific
    {
        public static ushort FixEndian(ushort value, string platform)
        {
            // The match is exact and case-sensitive, so any other string returns the value
            // unchanged.
            return platform == "PS3" || platform == "XBOX360" ? BinaryPrimitives.ReverseEndianness(value) : value;
        }

        public static uint FixEndian(uint value, string platform)
        {
            return platform == "PS3" || platform == "XBOX360" ? BinaryPrimitives.ReverseEndianness(value) : value;
        }
    }
}
