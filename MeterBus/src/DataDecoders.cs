using System.Numerics;
using MeterBus.Types;

namespace MeterBus
{
    /// <summary>
    /// Provides methods for decoding and encoding various data formats used in M-Bus communication,
    /// including manufacturer codes, date/time values, and time-based conversions.
    /// </summary>
    /// <remarks>The DataDecoders class offers static utility methods to translate M-Bus specific data
    /// representations into standard .NET types and vice versa. All methods are
    /// thread-safe due to their stateless nature.</remarks>
    public static class DataDecoders
    {
        /// <summary>
        /// Decodes an M-Bus manufacturer code into a three-character ASCII string.
        /// </summary>
        /// <remarks>
        /// The M-Bus manufacturer code is a 15-bit value encoded into an integer. Each letter uses 5 bits,
        /// representing characters 'A' (1) through 'Z' (26). This method extracts and converts each character
        /// back to its ASCII representation.
        /// </remarks>
        /// <param name="input">The encoded manufacturer code as an integer.</param>
        /// <returns>
        /// A three-character ASCII string representing the manufacturer ID.
        /// </returns>
        /// <seealso cref="EncodeManufacturer(string)"/>
        public static string DecodeManufacturer(int input)
        {
            // Each 5-bit group gets 64 added, so 1..26 map to 'A'..'Z'. Bits above 14 are ignored.
            // Group values 0 and 27..31 give '@' and '['..'_' rather than letters. For example,
            // 0x443 splits into 1, 2, 3 and gives "ABC".
            return new string(new char[] {
                (char)(((input >> 10) & 0x1F) + 64),
                (char)(((input >> 5) & 0x1F) + 64),
                (char)((input & 0x1F) + 64),
            });
        }

        /// <summary>
        /// Encodes a 3-character manufacturer code into the M-Bus integer format.
        /// </summary>
        /// <remarks>
        /// Each character is packed into 5 bits, converting 3 ASCII uppercase letters
        /// into the packed integer format used in M-Bus headers.
        /// </remarks>
        /// <param name="input">A 3-character manufacturer code consisting of uppercase alphabetical letters (A-Z).</param>
        /// <returns>The encoded manufacturer code as an integer for use in M-Bus frames.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="input"/> is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="input"/> does not have a length of 3.</exception>
        /// <seealso cref="DecodeManufacturer(int)"/>
        public static int EncodeManufacturer(string input)
        {
            ArgumentNullException.ThrowIfNull(input);
            if (input.Length != 3)
            {
                throw new ArgumentException("Bad format of manufacturer string", nameof(input));
            }

            // Subtraction binds tighter than &, so each term is (char - 64) & 0x1F. Example: "ABC"
            // gives (1 << 10) + (2 << 5) + 3 = 1091 (0x443). The mask also accepts non-letters:
            // lowercase 'a' (97 - 64 = 33) masks to 1, the same as 'A'.
            return ((input[0] - 64 & 0x1F) << 10)
                    + ((input[1] - 64 & 0x1F) << 5)
                    + (input[2] - 64 & 0x1F);
        }

        /// <summary>
        /// Decodes a Type F M-Bus DateTime value from a byte span.
        /// </summary>
        /// <param name="input">A byte span containing at least 4 bytes in Type F format.</param>
        /// <returns>
        /// An EN13757DateTime instance representing the decoded date/time, or null if all bytes are zero.
        /// An invalid instance is returned when the invalid flag is set.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown when the input span contains fewer than 4 bytes.
        /// </exception>
        /// <remarks>
        /// Bit layout:
        /// - Byte 0: bits 5-0 → minutes; bit 7 → invalid flag (0 = valid)
        /// - Byte 1: bits 4-0 → hours; bits 6-5 → hundred year; bit 7 → offset flag
        /// - Byte 2: bits 4-0 → day; bits 7-5 → lower bits of year
        /// - Byte 3: bits 3-0 → month; bits 7-4 → upper bits of year
        /// </remarks>
        public static EN13757DateTime DecodeTypeF(ReadOnlySpan<byte> input)
        {
            if (input.Length < 4)
            {
                throw new ArgumentOutOfRangeException(nameof(input), "Input data too short for Type F decode");
            }

            // The all-zero check comes before the invalid flag is read, so four zero bytes give
            // null rather than an invalid instance. The null! only silences the nullable warning,
            // and callers must still check for null.
            if (input[0] == 0 && input[1] == 0 && input[2] == 0 && input[3] == 0)
            {
                return null!;
            }

            byte minute = (byte)(input[0] & 0x3F);
            byte hour = (byte)(input[1] & 0x1F);
            byte day = (byte)(input[2] & 0x1F);
            byte month = (byte)(input[3] & 0x0F);
            // Three bits from byte 2 go into bits 2-0 and four bits from byte 3 into bits 6-3,
            // giving 0..127. Example: byte 2 = 0xA0 and byte 3 = 0x30 give 5 | 24 = 29.
            byte year = (byte)((input[2] >> 5) | ((input[3] & 0xF0) >> 1));
            // Only bits 6-5 are kept, so the value is 0..3.
            byte hundredYear = (byte)((input[1] >> 5) & 0x03);
            bool valid = (input[0] & 0x80) == 0;
            bool offsetEnabled = (input[1] & 0x80) > 0;

            // Fields are extracted before this check but are discarded when the invalid bit is
            // set.
            if (!valid)
            {
                return new EN13757DateTime();
            }

            if (offsetEnabled)
            {
                return new EN13757DateTime(hundredYear, year, month, day, hour, minute, null, 1);
            }
            else
            {
                return new EN13757DateTime(hundredYear, year, month, day, hour, minute, null, null);
            }
        }

        /// <summary>
        /// Decodes a Type I (Time&amp;Date) M-Bus DateTime value from a byte span.
        /// </summary>
        /// <param name="input">A byte span containing at least 6 bytes in Type I format.</param>
        /// <returns>
        /// An EN13757DateTime instance representing the decoded date/time, or null if all bytes are zero.
        /// The returned value includes offset information when the offset bit is set.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown when the input span contains fewer than 6 bytes.
        /// </exception>
        /// <remarks>
        /// Bit layout:
        /// - Byte 0: bits 5-0 → seconds; bit 6 → offset flag
        /// - Byte 1: bits 5-0 → minutes; bit 7 → invalid flag (0 = valid)
        /// - Byte 2: bits 4-0 → hours
        /// - Byte 3: bits 4-0 → day; bits 7-5 → lower 3 bits of year
        /// - Byte 4: bits 3-0 → month; bits 7-4 → upper 4 bits of year
        /// - Byte 5: bits 7-6 → offset
        /// </remarks>
        public static EN13757DateTime DecodeTypeI(ReadOnlySpan<byte> input)
        {
            if (input.Length < 6)
            {
                throw new ArgumentOutOfRangeException(nameof(input), "Input data too short for Type I decode");
            }

            // All six bytes must be zero to get null. Any non-zero byte, including the offset byte
            // alone, falls through to decoding.
            if (input[0] == 0 && input[1] == 0 && input[2] == 0 && input[3] == 0 && input[4] == 0 && input[5] == 0)
            {
                return null!;
            }

            byte sec = (byte)(input[0] & 0x3F);
            byte minutes = (byte)(input[1] & 0x3F);
            byte hour = (byte)(input[2] & 0x1F);
            byte day = (byte)(input[3] & 0x1F);
            byte month = (byte)(input[4] & 0x0F);
            // This uses the same split as in Type G: bits 7-5 of byte 3 form bits 2-0 and bits 7-4
            // of byte 4 form bits 6-3, giving 0..127.
            byte year = (byte)((input[3] >> 5) | ((input[4] & 0xF0) >> 1));
            bool valid = (input[1] & 0x80) == 0;
            bool useDaylightSaving = (input[0] & 0x40) > 0;
            // Only the top two bits of byte 5 are used, so the offset is 0..3.
            int offset = input[5] >> 6;
            if ((input[1] & 0x40) > 0)
            {
                offset = -offset;
            }

            if (!valid)
            {
                return new EN13757DateTime();
            }
            else
            {
                // The offset is passed only when bit 6 of byte 0 is set, and is otherwise null
                // even if byte 5 is non-zero.
                if (useDaylightSaving)
                {
                    return new EN13757DateTime(0, year, month, day, hour, minutes, sec, offset);
                }
                else
                {
                    return new EN13757DateTime(0, year, month, day, hour, minutes, sec, null);
                }
            }
        }

        /// <summary>
        /// Decodes a Type J (Time Only) M-Bus DateTime value from a byte span.
        /// </summary>
        /// <param name="input">A byte span containing at least 3 bytes in Type J format.</param>
        /// <returns>
        /// An EN13757DateTime instance containing only time information (hours, minutes, seconds).
        /// An invalid instance is returned when all bytes are 0xFF.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown when the input span contains fewer than 3 bytes.
        /// </exception>
        /// <remarks>
        /// Bit layout:
        /// - Byte 0: bits 5-0 → seconds
        /// - Byte 1: bits 5-0 → minutes
        /// - Byte 2: bits 4-0 → hours
        /// </remarks>
        public static EN13757DateTime DecodeTypeJ(ReadOnlySpan<byte> input)
        {
            if (input.Length < 3)
            {
                throw new ArgumentOutOfRangeException(nameof(input), "Input data too short for Type J decode");
            }

            // Unlike Types F and I, there is no all-zero null case, so 00 00 00 decodes as
            // 00:00:00.
            if (input[0] == 0xFF && input[1] == 0xFF && input[2] == 0xFF)
            {
                return new EN13757DateTime();
            }

            byte sec = (byte)(input[0] & 0x3F);
            byte minutes = (byte)(input[1] & 0x3F);
            byte hour = (byte)(input[2] & 0x1F);
            return new EN13757DateTime(0, 127, 15, 0, hour, minutes, sec, null);
        }

        /// <summary>
        /// Decodes a Type G (Date) M-Bus DateTime value from a byte span.
        /// Type G represents a date-only value with no time, hour, minute, or second information.
        /// </summary>
        /// <param name="input">A byte span containing at least 2 bytes in Type G format.</param>
        /// <returns>
        /// An EN13757DateTime instance representing the decoded date. Contains only year, month, and day;
        /// time components (hour, minute, second) are not available. If date is 0xFFFF, returns an invalid instance.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown when the input span contains fewer than 2 bytes.
        /// </exception>
        /// <remarks>
        /// Type G format (2 bytes): Date-only value in bit-packed format.
        /// Bit layout:
        /// - Byte 0: bits 4-0 → day (0-31); bits 7-5 → lower 3 bits of year
        /// - Byte 1: bits 3-0 → month (0-15); bits 7-4 → upper 4 bits of year
        /// </remarks>
        public static EN13757DateTime DecodeTypeG(ReadOnlySpan<byte> input)
        {
            if (input.Length < 2)
            {
                throw new ArgumentOutOfRangeException(nameof(input), "Input data too short for Type G decode");
            }

            byte day = (byte)(input[0] & 0x1F);
            byte month = (byte)(input[1] & 0x0F);
            // Example: bytes 0x21, 0x1C give day 1, month 12, and year (0x21 >> 5) | (0x10 >> 1) =
            // 1 | 8 = 9.
            byte year = (byte)((input[0] >> 5) | ((input[1] & 0xF0) >> 1));
            // Only 0xFF in both bytes counts as invalid, and there is no null case. Two zero bytes
            // decode to year, month and day 0.
            if (input[0] != 0xFF || input[1] != 0xFF)
            {
                return new EN13757DateTime(year, month, day);
            }
            else
            {
                return new EN13757DateTime();
            }
        }

        /// <summary>
        /// Decodes a Type M DateTime value from a byte span representing seconds since an epoch.
        /// </summary>
        /// <param name="data">A byte span containing the Type M encoded data.</param>
        /// <param name="relation">The DateTime used as the base when the time field is -16.</param>
        /// <returns>
        /// A DateTime instance representing the decoded date/time. If the highest bit of
        /// the QualityAndRange byte is set, returns date/time relative to January 1, 1970 UTC.
        /// Otherwise, returns date/time relative to January 1, 2013 UTC.
        /// </returns>
        public static DateTime DecodeTypeM(ReadOnlySpan<byte> data, DateTime relation)
        {
            // The last byte holds the quality and range bits. An empty span throws from the
            // indexer, as no length check is made.
            byte qualityAndRange = data[data.Length - 1];

            // Bits 6-5 are masked and shifted first, so the code is always 0..3 and the default
            // arm below is never reached from here.
            double resolutionMul = ResolutionToMul((qualityAndRange & 0x60) >> 5);

            sbyte time = (sbyte)(qualityAndRange & 0x0F);

            // Bit 4 acts as the sign of a 5-bit two's-complement field, giving -16..15.
            if ((qualityAndRange & 0x10) > 0)
            {
                time -= 16;
            }

            DateTime dt;
            // Only -16 (bit 4 set, low nibble zero) selects the caller's base, which keeps that
            // value's Kind. Other values only lead to choosing between the two fixed bases.
            if (time == -16)
            {
                dt = relation;
            }
            else
            {
                if ((qualityAndRange & 0x80) > 0)
                {
                    // Original epoch
                    dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                }
                else
                {
                    // New epoch
                    dt = new DateTime(2013, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                }
            }

            // All bytes before the last are a signed little-endian count, so a set top bit in the
            // last count byte moves the result before the base. With only the trailing byte
            // present, the count is zero and the base is returned.
            BigInteger bi = new BigInteger(data[..(data.Length - 1)], isUnsigned: false, isBigEndian: false);

            // Example: data 10 00 20 gives resolution code 1 (1 s), time 0 and bit 7 clear, so the
            // base is 2013-01-01 UTC and the result is 16 seconds later. Counts beyond 2^53 lose
            // precision in the double conversion.
            double seconds = resolutionMul * (double)bi;

            // This throws ArgumentOutOfRangeException if the result falls outside the DateTime
            // range.
            return dt.AddSeconds(seconds);
        }

        /// <summary>
        /// Converts a Type M DateTime resolution code to its corresponding timestamp multiplier.
        /// </summary>
        /// <param name="resolution">The resolution code (0-3): 0=2 seconds, 1=1 second, 2=1/256 second, 3=1/65536 second.</param>
        /// <returns>The timestamp multiplier for the specified resolution.</returns>
        /// <exception cref="ArgumentException">The resolution code is outside the range 0-3.</exception>
        private static double ResolutionToMul(int resolution)
        {
            return resolution switch
            {
                0 => 2.0,
                1 => 1.0,
                2 => 1.0 / 256.0,
                3 => 1.0 / 65536.0,
                _ => throw new ArgumentException("Out of range", nameof(resolution)),
            };
        }
    }
}
