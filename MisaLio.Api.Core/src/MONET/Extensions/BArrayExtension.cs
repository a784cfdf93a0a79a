/*
 * Byte-array helpers used by message parsing. Range copies a slice whose end is clamped to the
 * array length, and Split cuts an array into the non-empty runs between delimiter bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Extensions
{
    public static class BArrayExtension
    {
        public static byte[] Range(this byte[] original, int offset, int? length = default(int?))
        {
            List<byte> list = new List<byte>();

            // The end index is clamped: Range(new byte[5], 3, 10) copies indices 3 and 4 only. An
            // offset at or past the end gives an empty array.
            var n = length.HasValue ? Math.Min(original.Length, offset + length.Value) : original.Length;
            for (int i = offset; i < n; ++i)
            {
                list.Add(original[i]);
            }

            return list.ToArray();
        }

        public static byte[][] Split(this byte[] original, byte delimiter)
        {
            List<byte[]> split = new List<byte[]>();
            List<byte> temp = new List<byte>();

            for (int i = 0; i < original.Length; i++)
            {
                if (original[i] == delimiter)
                {
                    // Consecutive delimiters, or one at either end, produce no empty entries, so
                    // {1, D, D, 2} splits into {1} and {2}.
                    if (temp.Count > 0)
                    {
                        split.Add(temp.ToArray());
                        temp.Clear();
                    }
                }
                else
                {
                    temp.Add(original[i]);
                }
            }

            if (temp.Count > 0)
            {
                split.Add(temp.ToArray());
            }

            return split.ToArray();
        }
    }
}
