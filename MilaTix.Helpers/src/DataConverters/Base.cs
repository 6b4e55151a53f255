using System;
using System.Text;

namespace DataConverters {
	public static class Base {
		/// <summary>
		/// Decodes a hexadecimal string into bytes. Either case is accepted and whitespace is ignored.
		/// An odd number of digits or a non-hex character throws a FormatException.
		/// </summary>
		public static byte[] Decode16(string hex) {
			var digits = new StringBuilder(hex.Length);
			foreach (var c in hex) {
				if (!char.IsWhiteSpace(c))
					digits.Append(c);
			}
			return Convert.FromHexString(digits.ToString());
		}

		/// <summary>
		/// Encodes bytes as upper-case hex, with one space between the bytes when spaced is set.
		/// </summary>
		public static string Encode16(this byte[] data, bool spaced = false) {
			ArgumentNullException.ThrowIfNull(data);
			var hex = Convert.ToHexString(data);
			if (!spaced)
				return hex;
			var sb = new StringBuilder(data.Length * 3);
			for (var i = 0; i < hex.Length; i += 2) {
				if (i > 0)
					sb.Append(' ');
				sb.Append(hex, i, 2);
			}
			return sb.ToString();
		}
	}
}
