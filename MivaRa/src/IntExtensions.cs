/*
 * Small int helpers for fluent conversions: mapping a sentinel value to null, add and multiply,
 * integer scaling, fixed-point to decimal, and seconds to TimeSpan.
 */
using System;

namespace MivaRa
{

	public static class IntExtensions
	{
		public static int? NullIf( this int value, int nullValue )
		{

			return value == nullValue ? ( int? )null : value;

		}


		public static int Add( this int value, int add )
		{

			return value + add;

		}


		public static int Mul( this int value, int mul )
		{
			return value * mul;
		}


		public static int Scale( this int value, int mul, int div )
		{

			// Multiplying before dividing means integer truncation happens only once: 7.Scale(3,
			// 2) = 21 / 2 = 10. A div of 0 throws DivideByZeroException.
			return value * mul / div;
		}

		public static decimal ToDecimal( this int value, byte decimals )
		{
			if ( value >= 0 ) {

				// The decimal constructor takes an unsigned magnitude, a sign flag and a scale.
				// Example: 1234 with 2 decimals gives 12.34, and -5 with 1 decimal gives -0.5. A
				// scale above 28 throws.
				return new decimal( value, 0, 0, false, decimals );

			}

			return new decimal( -value, 0, 0, true, decimals );

		}

		public static TimeSpan ToTimeSpanFromSeconds( this int value )
		{

			return TimeSpan.FromSeconds( value );

		}
	}
}
