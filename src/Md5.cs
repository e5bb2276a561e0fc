using System;
using System.Security.Cryptography;
using System.Text;

namespace Shell {
public static class Md5 {
	/// Lower-case hex MD5 of the UTF-8 bytes.
	public static string Sum(string str) {
		return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(str))).ToLower();
	}
}

} // namespace Shell
