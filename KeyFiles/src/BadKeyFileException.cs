/*
 * Exception type for key-file failures whose three constructors pass message and inner exception
 * straight to Exception.
 */
using System;

namespace KeyFiles
{
    [Serializable]
    public class BadKeyFileException : Exception
    {
        public BadKeyFileException()
        {
        }

        public BadKeyFileException(string message) : base(message)
        {
        }

        public BadKeyFileException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
