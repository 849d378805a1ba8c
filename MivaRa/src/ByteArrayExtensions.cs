/*
 * Adapts byte arrays to the span-based hex formatter. A null array is treated as empty, and a
 * requested range is clamped to the end of the array.
 */
using System;

namespace MivaRa
{
	public static class ByteArrayExtensions
	{

		public static string ToHexString( this byte[] data, bool upperCase = true, bool reverse = false, string separator = null )
		{
			if ( data == null ) {

				return "";

			}

			return data.AsSpan().ToHexString( upperCase, reverse, separator );
		}

		public static string ToHexString( this byte[] data, int start, int count, bool upperCase = true, bool reverse = false, string separator = null )
		{
			if ( data == null || start >= data.Length ) {

				return "";

			}

			// Example: with an array of length 4, start 1 and count 10, count shrinks to 3.
			if ( count > ( data.Length - start ) ) {

				count = data.Length - start;

			}

			return data.AsSpan().Slice( start, count ).ToHexString( upperCase, reverse, separator );
		}

	}
}
