// Replacement for the LZ4 package's LZ4Codec (not served here): an adapter over
// K4os.Compression.LZ4, with only the members that PriraVio.IO.Compressor calls.
using K4os.Compression.LZ4;

namespace LZ4;

public static class LZ4Codec
{
    public static int MaximumOutputLength(int inputLength) => K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(inputLength);

    public static int Encode(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength) =>
        K4os.Compression.LZ4.LZ4Codec.Encode(input, inputOffset, inputLength, output, outputOffset, outputLength);

    public static int Decode(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength, bool knownOutputLength)
    {
        int length = K4os.Compression.LZ4.LZ4Codec.Decode(input, inputOffset, inputLength, output, outputOffset, outputLength);
        if (length < 0 || (knownOutputLength && length != outputLength))
            throw new ArgumentException("LZ4 block is corrupt");
        return length;
    }
}
