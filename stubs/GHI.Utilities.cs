// Stand-in for GHI's GHI.Utilities library on the board: the one member that this program calls.
using System;
using System.Buffers.Binary;

namespace GHI.Utilities
{
    public static class Arrays
    {
        // The Int32 stored least significant byte first at the offset.
        public static int ExtractInt32(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(data, offset, 4));
        }
    }
}
