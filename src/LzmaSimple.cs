using System.IO;
using SharpCompress.Compressors.LZMA;
namespace FFX2_Toolpack;

internal static class LzmaSimple
{
	// Decodes the LZMA stream that follows the 13-byte header; an outSize of -1 means the size is
	// unknown and the stream ends at its end marker. The decoding itself is SharpCompress's.
	public static void Decompress(Stream input, Stream output, long outSize, byte[] properties)
	{
		using LzmaStream lzmaStream = new LzmaStream(properties, input, -1L, outSize);
		lzmaStream.CopyTo(output);
	}
}
