/*
 * Formats bytes as hexadecimal text, two digits per byte with the high nibble first. Options give
 * lower-case digits, reversed byte order, and a separator between bytes. The Span overload
 * forwards to the ReadOnlySpan one, which the byte-array helpers also call.
 */
using System;


namespace MivaRa
{
	public static class SpanExtensions
	{
		public static string ToHexString( this Span<byte> data, bool upperCase = true, bool reverse = false, string separator = null )
		{
			return ( ( ReadOnlySpan<byte> )data ).ToHexString( upperCase, reverse, separator );
		}

		public static string ToHexString( this ReadOnlySpan<byte> data, bool upperCase = true, bool reverse = false,
			string separator = null )
		{
			if ( data.Length == 0 ) {

				return "";

			}

			// For nibbles 10 to 15, adding 'A' - 10 gives 'A' to 'F'. Example: 0x3C gives high 3,
			// written as '3', and low 12, written as 12 + 55 = 'C'.
			var hexBase = ( upperCase ? 'A' : 'a' ) - 10;
			var separatorLength = separator?.Length ?? 0;

			// Each byte takes two chars, and each gap between bytes takes one separator. Example:
			// 3 bytes with ":" give 6 + 2 = 8 chars.
			var chars = new char[ data.Length * 2 + ( data.Length - 1 ) * separatorLength ];

			// In reverse, the walk starts at the last byte: {0x01, 0x02} gives "0201".
			var index = reverse ? ( data.Length - 1 ) : 0;
			var increment = reverse ? -1 : 1;

			var rIndex = 0;
			// Each pass writes an optional separator and then two digits, so rIndex ends exactly
			// at chars.Length after the last byte.
			while ( rIndex < chars.Length - 1 ) {

				// The separator goes only before the second and later bytes, never before the
				// first or after the last.
				if ( rIndex > 0 && separatorLength > 0 ) {

					separator.CopyTo( 0, chars, rIndex, separatorLength );
					rIndex += separatorLength;

				}

				var x = data[ index ];

				var high = x >> 4;
				var low = x & 0xf;

				chars[ rIndex ] = (char)( high + ( high >= 10 ? hexBase : '0' ) );
				chars[ rIndex + 1 ] = (char)( low + ( low >= 10 ? hexBase : '0' ) );

				rIndex += 2;
				index += increment;

			}

			return new string( chars );
		}
	}
}
