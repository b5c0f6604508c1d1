// Stand-in for Snappy.NET's SnappyCodec (not served): the three members the engine calls,
// handed on to Snappier. Raw Snappy block format, as the engine's logs and backups use.
using System;

namespace Snappy
{
    public static class SnappyCodec
    {
        public static byte[] Compress(byte[] data)
        {
            return Snappier.Snappy.CompressToArray(data);
        }

        public static byte[] Uncompress(byte[] data)
        {
            return Snappier.Snappy.DecompressToArray(data);
        }

        public static bool Validate(byte[] data, int offset, int count)
        {
            try
            {
                ReadOnlySpan<byte> input = new ReadOnlySpan<byte>(data, offset, count);
                int length = Snappier.Snappy.GetUncompressedLength(input);
                return Snappier.Snappy.TryDecompress(input, new byte[length], out int written) && written == length;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
