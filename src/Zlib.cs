using System.IO;
using Ionic.Zlib;

namespace Shell {
public static class Zlib {
	/// Inflates a zlib stream; count -1 reads to the end. Throws on data that is not zlib.
	public static byte[] Decompress(byte[] bytes, int offset, int count) {
		if (count == -1)
			count = bytes.Length - offset;
		using (var zs = new ZlibStream(new MemoryStream(bytes, offset, count), CompressionMode.Decompress))
		using (var ms = new MemoryStream()) {
			zs.CopyTo(ms);
			return ms.ToArray();
		}
	}
}

} // namespace Shell
