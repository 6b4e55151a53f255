using System;

namespace DataConverters {
	/// <summary>
	/// Thrown when a BCD coded value holds a nibble above 9.
	/// </summary>
	public class BcdDecodeException : FormatException {
		public BcdDecodeException() { }
		public BcdDecodeException(string message) : base(message) { }
		public BcdDecodeException(string message, Exception innerException) : base(message, innerException) { }
	}
}
