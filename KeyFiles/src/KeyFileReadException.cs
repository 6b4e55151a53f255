/*
 * Exception for key-file read errors that can carry a line number and show it in the message.
 */
using System;

namespace KeyFiles
{
    [Serializable]
    public class KeyFileReadException : Exception
    {

        private readonly int lineno;

        public KeyFileReadException() { }

        public KeyFileReadException(string message) : base(message) { }

        public KeyFileReadException(string message, int lineno) : base(message)
        {
            this.lineno = lineno;
        }

        public KeyFileReadException(string message, Exception innerException) : base(message, innerException) { }

        public override string Message => lineno > 0 ? $"Error on line {lineno}: {base.Message}" : base.Message;
    }
}
