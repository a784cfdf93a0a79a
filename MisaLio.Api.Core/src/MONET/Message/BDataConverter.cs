/*
 * Converts between numbers or text and the ASCII digit strings used as field contents. Decimals
 * become fixed-point digits with no separator, and integers become zero-padded decimal strings.
 * The readers parse those strings back into numbers. Each field class calls one writer in SetValue
 * and the matching reader in GetValue, so both sides must agree on the digit count.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message
{
    public static class BDataConverter
    {
        /// <summary>
        /// Writes a fixed-point number without a decimal separator. For example, 12.345 with 2
        /// digits rounds to 12.34 (Math.Round on decimal rounds to even) and becomes "1234". With 0
        /// digits only the integer is written.
        /// </summary>
        public static byte[] ToBytes(decimal value, int decimalDigits)
        {
            decimal multiplier = (decimal)Math.Pow(10, decimalDigits);
            // For 2 digits the pattern is "{0}{1:00}", so the fraction is left-padded. For
            // example, 12.05 gives integer 12 and fractional 5, written "1205".
            string pattern = "{0}" + (decimalDigits > 0 ? "{1:" + "0".PadRight(decimalDigits, '0') + "}" : "");

            decimal rounded = Math.Round(value, decimalDigits);
            decimal integer = Math.Truncate(rounded);
            int fractional = (int)(rounded % 1 * multiplier);

            string output = string.Format(pattern, integer, fractional);

            return Encoding.ASCII.GetBytes(output);
        }

        public static byte[] ToBytes(short value, int digits = 2, string format = "D")
        {
            return ToBytesFromInteger(value, digits, format);
        }

        public static byte[] ToBytes(int value, int digits = 2, string format = "D")
        {
            return ToBytesFromInteger(value, digits, format);
        }

        public static byte[] ToBytes(long value, int digits = 2, string format = "D")
        {
            return ToBytesFromInteger(value, digits, format);
        }

        public static byte[] ToBytes(string value)
        {
            // Encoding.ASCII replaces every character outside 0 to 127 with '?', so accented
            // letters do not survive this path.
            return Encoding.ASCII.GetBytes(value);
        }

        private static byte[] ToBytesFromInteger(long value, int digits, string format)
        {
            // With the defaults the format string is "{0:D2}", so 7 becomes "07". D sets only a
            // minimum width, so 123 with 2 digits is written in full as "123".
            var str = string.Format("{0:" + format + digits.ToString() + "}", value);
            return Encoding.ASCII.GetBytes(str);
        }

        /// <summary>
        /// The last decimalDigits characters are the fraction. For example, "1234" with 2 digits
        /// gives 12.34. A string no longer than decimalDigits is all fraction, so "5" gives 0.05.
        /// With 0 digits there is no fraction.
        /// </summary>
        public static decimal ToDecimal(byte[] bytes, int decimalDigits)
        {
            decimal divisor = (decimal)Math.Pow(10, decimalDigits);

            string str = Encoding.ASCII.GetString(bytes);

            // For an empty array with decimalDigits above zero, the fraction substring is empty
            // and decimal.Parse throws. With 0 digits an empty array gives zero.
            int index = Math.Max(0, str.Length - decimalDigits);

            decimal fractional = decimalDigits > 0 ? decimal.Parse(str.Substring(index)) / divisor : decimal.Zero;
            return (index > 0 ? decimal.Parse(str.Substring(0, index)) : decimal.Zero) + fractional;
        }

        public static short ToInt16(byte[] bytes, NumberStyles styles = NumberStyles.Integer)
        {
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 05"
            // parses as 5. Any other non-digit throws a FormatException, and so does an empty
            // array.
            return short.Parse(Encoding.ASCII.GetString(bytes), styles);
        }

        public static int ToInt32(byte[] bytes, NumberStyles styles = NumberStyles.Integer)
        {
            return int.Parse(Encoding.ASCII.GetString(bytes), styles);
        }

        public static long ToInt64(byte[] bytes, NumberStyles styles = NumberStyles.Integer)
        {
            return long.Parse(Encoding.ASCII.GetString(bytes), styles);
        }

        public static string ToString(byte[] bytes, Encoding encoding = null)
        {
            // A null encoding falls back to ASCII, which decodes bytes above 127 as '?'.
            return (encoding ?? Encoding.ASCII).GetString(bytes);
        }
    }
}
