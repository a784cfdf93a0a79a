using MisaLio.Api.Core.Services.Terminal.Common;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Message
{
    /// <summary>
    /// Converts FID values to and from their ASCII digit form on the wire.
    /// </summary>
    public static class GpeDataConverter
    {
        /// <summary>
        /// Writes the value as fixed-point digits with no decimal separator. With 2 digits, 12.5
        /// becomes "1250". Math.Round on a decimal rounds half to even, so 12.345 becomes "1234".
        /// With 0 digits only the integer is written.
        /// </summary>
        public static byte[] ToBytes(decimal value, int decimalDigits)
        {
            decimal exp = (decimal)Math.Pow(10, decimalDigits);
            var format = "{0}" + (decimalDigits > 0 ? "{1:" + "0".PadRight(decimalDigits, '0') + "}" : "");

            decimal rounded = Math.Round(value, decimalDigits);
            decimal integral = Math.Truncate(rounded);
            // The scaled fraction is always below 10^decimalDigits, so it fits in an int for small
            // digit counts.
            int fraction = (int)((rounded % 1) * exp);

            string asciiNumber = string.Format(format, integral, fraction);

            return Encoding.ASCII.GetBytes(asciiNumber);
        }

        public static byte[] ToBytes(Int16 value, int digits = 2, string format = "D")
        {
            return ToBytesFromInteger(value, digits, format);
        }

        public static byte[] ToBytes(Int32 value, int digits = 2, string format = "D")
        {
            return ToBytesFromInteger(value, digits, format);
        }

        public static byte[] ToBytes(Int64 value, int digits = 2, string format = "D")
        {
            return ToBytesFromInteger(value, digits, format);
        }

        public static byte[] ToBytes(string value)
        {
            return Encoding.ASCII.GetBytes(value);
        }

        /// <summary>
        /// Builds a format such as "{0:D2}", so 7 becomes "07". Values longer than the width are
        /// not cut.
        /// </summary>
        static byte[] ToBytesFromInteger(long value, int digits, string format)
        {
            var str = string.Format("{0:" + format + digits.ToString() + "}", value);
            return Encoding.ASCII.GetBytes(str);
        }

        /// <summary>
        /// Reverse of ToBytes(decimal). The last decimalDigits characters are the fraction, so
        /// "1250" with 2 digits reads as 12.50. A string shorter than that is all fraction: "5"
        /// reads as 0.05. With 0 digits there is no fraction.
        /// </summary>
        public static decimal ToDecimal(byte[] bytes, int decimalDigits)
        {
            decimal exp = (decimal)Math.Pow(10, decimalDigits);
            string value = Encoding.ASCII.GetString(bytes);

            // Max keeps the offset at zero when the string has fewer characters than
            // decimalDigits.
            int fractionalPos = Math.Max(0, value.Length - decimalDigits);
            decimal dec = decimalDigits > 0 ? decimal.Parse(value.Substring(fractionalPos)) / exp : decimal.Zero;
            decimal integral = (fractionalPos > 0 ? decimal.Parse(value.Substring(0, fractionalPos)) : decimal.Zero);

            return integral + dec;
        }

        public static Int16 ToInt16(byte[] bytes, NumberStyles styles = NumberStyles.Integer)
        {
            return Int16.Parse(Encoding.ASCII.GetString(bytes), styles);
        }

        public static Int32 ToInt32(byte[] bytes, NumberStyles styles = NumberStyles.Integer)
        {
            return Int32.Parse(Encoding.ASCII.GetString(bytes), styles);
        }

        public static Int64 ToInt64(byte[] bytes, NumberStyles styles = NumberStyles.Integer)
        {
            return Int64.Parse(Encoding.ASCII.GetString(bytes), styles);
        }

        /// <summary>
        /// With no encoding given, ASCII is used, which matches how every FID value is written.
        /// </summary>
        public static string ToString(byte[] bytes, Encoding encoding = null)
        {
            encoding = encoding ?? Encoding.ASCII;
            return encoding.GetString(bytes);
        }
    }
}
