/*
 * Newtonsoft.Json converter that reads a version string into System.Version and turns undefined or
 * negative parts into zero. Writing is not supported and throws NotSupportedException.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;


namespace MivaRa
{
	public class VersionJsonConverter : JsonConverter<System.Version>
	{

		/// <inheritdoc />
		public override void WriteJson( JsonWriter writer, System.Version value,
			JsonSerializer serializer )
		{
			throw new System.NotSupportedException();
		}

		/// <inheritdoc />
		public override System.Version ReadJson( JsonReader reader, System.Type objectType, System.Version existingValue,
			bool hasExistingValue,
			JsonSerializer serializer )
		{
			// The token is loaded and read as a string, then parsed. A short string such as "1.2"
			// leaves Build and Revision at -1.
			var version = new System.Version( Newtonsoft.Json.Linq.JToken.Load( reader ).ToObject<string>() );

			return new System.Version( Pos( version.Major ), Pos( version.Minor ), Pos( version.Build ), 
				Pos( version.Revision ) );
		}

		static int Pos( int n ) {

			if ( n <= 0 ) {

				return 0;

			}

			return n;

		}


	}

}
