/*
 * Byte-array helpers: Range copies a slice and Split breaks an array at a delimiter, and both
 * return new arrays.
 */
using System;
using System.Collections.Generic;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Extensions
{
	public static class GpeArrayExtension
	{
		public static byte[] Range(this byte[] original, int offset, int? length = null)
		{
			List<byte> result = new List<byte>();
			// The length is clipped at the array end: on a 5-byte array, Range(3, 10) returns 2
			// bytes, and an offset past the end returns an empty array.
			for (int i = offset; i < (length.HasValue ? Math.Min(original.Length, offset + length.Value) : original.Length); i++)
			{
				result.Add(original[i]);
			}
			return result.ToArray();
		}

		public static byte[][] Split(this byte[] original, byte delimiter)
		{
			List<byte[]> result = new List<byte[]>();
			List<byte> tmp = new List<byte>();
			for (int i = 0; i < original.Length; ++i)
			{
				if (original[i] == delimiter)
				{
					// Empty pieces are dropped, so splitting A,FS,FS,B yields two arrays and later
					// positions shift.
					if (tmp.Count > 0)
					{
						result.Add(tmp.ToArray());
						tmp.Clear();
					}
				}
				else
				{
					tmp.Add(original[i]);
				}
			}

			// last one
			if (tmp.Count > 0)
			{
				result.Add(tmp.ToArray());
			}
			return result.ToArray();
		}
	}
}
