/*
 * Converts 32-bit unsigned values between little- and big-endian order for a reader and writer
 * built on BinaryReader and BinaryWriter, which are little-endian themselves. Only ReadUInt32 and
 * Write(uint) are overridden, so every other value keeps the base little-endian order.
 */
using System.IO;

namespace pHM.DVBLib.Common
{
    public static class EndianSwap
    {
        public static uint SwapByteOrder(uint value)
        {
            // Each byte is shifted into its mirrored position and masked: 0x01020304 becomes
            // 0x04030201.
            return (value >> 24) | ((value >> 8) & 0x0000FF00) | ((value << 8) & 0x00FF0000) | (value << 24);
        }
    }

    /// <summary>
    /// Reads big-endian values unless isLittleEndian is set.
    /// </summary>
    public class BinaryReaderEndian : BinaryReader
    {
        private readonly bool isLittleEndian;

        public BinaryReaderEndian(Stream input, bool isLittleEndian) : base(input)
        {
            this.isLittleEndian = isLittleEndian;
        }

        public override uint ReadUInt32()
        {
            uint value = base.ReadUInt32();
            // The base read is little-endian, so the swap is what yields big-endian: bytes 01 02
            // 03 04 read as 0x01020304.
            return isLittleEndian ? value : EndianSwap.SwapByteOrder(value);
        }
    }

    /// <summary>
    /// Writes big-endian values unless isLittleEndian is set.
    /// </summary>
    public class BinaryWriterEndian : BinaryWriter
    {
        private readonly bool isLittleEndian;

        public BinaryWriterEndian(Stream output, bool isLittleEndian) : base(output)
        {
            this.isLittleEndian = isLittleEndian;
        }

        public override void Write(uint value)
        {
            // Swapping before the little-endian base write puts the high byte first.
            base.Write(isLittleEndian ? value : EndianSwap.SwapByteOrder(value));
        }
    }
}
