/*
 * Extension helpers for arrays: element-by-element equality, an order-sensitive hash, and copying
 * of sub-ranges. When a sub-range would have no elements, the copy helpers return one cached
 * zero-length array per element type instead of allocating a new one.
 */
using System;


namespace MivaRa
{
	public static class ArrayExtensions
	{

		/// <summary>
		/// Two null arrays count as equal, and a null paired with a non-null array does not.
		/// Otherwise the arrays must have the same length and each pair of elements must match
		/// through IEquatable&lt;T&gt;.Equals.
		/// </summary>
		public static bool ArrayEquals<T>( this T[] array, T[] other ) where T : IEquatable<T>
		{
			if ( array == null ) {

				return other == null;

			}

			if ( other == null ) {

				return false;

			}

			if ( array.Length != other.Length ) {

				return false;

			}

			for ( var i = 0 ; i < array.Length ; ++i ) {

				if ( !array[ i ].Equals( other[ i ] ) ) {

					return false;

				}

			}

			return true;
		}

		public static int GetArrayHashCode<T>( this T[] array )
		{
			var hash = 0;

			foreach ( var t in array ) {

				// Because ^ binds tighter than |, this evaluates as (hash << 5) | ((hash >>> 27) ^
				// element hash). Element order changes the result, and an empty array hashes to 0.
				hash = hash << 5 | hash >>> 27 ^ t.GetHashCode();

			}

			return hash;
		}

#pragma warning disable 1591
		/// <summary>
		/// Holds one shared zero-length array per T. A zero-length array has no slots to write, so
		/// handing the same instance to every caller cannot leak changes.
		/// </summary>
		private static class _Empty<T>
		{
			public static readonly T[] Instance = new T[ 0 ];
		}
#pragma warning restore 1591
		static private T[] Empty<T>()
		{
			return _Empty<T>.Instance;
		}

		public static T[] Sub<T>( this T[] array, int startIndex )
		{
			// A null or empty input is returned as the same instance, not copied.
			if ( array == null || array.Length == 0 ) {

				return array;
			}

			// Example: length 5 and startIndex 2 copy 3 elements. A startIndex of 5 or more yields
			// the shared empty array.
			var remainingLength = array.Length - startIndex;

			if ( remainingLength <= 0 ) {

				return Empty<T>();

			}

			var result = new T[ remainingLength ];

			Array.Copy( array, startIndex, result, 0, remainingLength );

			return result;
		}

		public static T[] Sub<T>( this T[] array, int startIndex, int length )
		{
			if ( array == null || array.Length == 0 ) {

				return array;
			}

			// The copy is clamped to the end of the array. Example: length 5, startIndex 3 and
			// length 10 give Min(2, 10) = 2 elements.
			var resultLength = Math.Min( array.Length - startIndex, length );

			if ( resultLength <= 0 ) {

				return Empty<T>();

			}

			var result = new T[ resultLength ];

			Array.Copy( array, startIndex, result, 0, resultLength );

			return result;

		}

	}
}
