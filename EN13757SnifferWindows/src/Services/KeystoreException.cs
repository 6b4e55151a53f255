/*
 * A serializable Exception subclass that adds no members; its constructors pass any message and
 * inner exception to the base class.
 */
using System;

namespace EN13757SnifferWindows.Services
{
	[Serializable]
	public class KeystoreException : Exception
	{
		public KeystoreException()
		{
		}

		public KeystoreException(string? message)
			: base(message)
		{
		}

		public KeystoreException(string? message, Exception? innerException)
			: base(message, innerException)
		{
		}
	}
}
