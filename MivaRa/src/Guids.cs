/*
 * Static Guid values compared against identifiers found elsewhere in the program. They are parsed
 * in static field initializers, so every value is ready the first time any member of the class is
 * touched. A malformed literal would throw there as a TypeInitializationException. The fields are
 * static readonly rather than const because C# allows const only for primitive, string and enum
 * types. Guid equality compares values, so == against a Guid from any other source works. The two
 * summary comments label the groups that start at those fields.
 */
using System;

namespace MivaRa
{
	internal static class Guids
	{
		/// <summary>
		/// Device Information
		/// </summary>
		public static readonly Guid svcDevInfo = Guid.Parse( "0000180a-0000-1000-8000-00805f9b34fb" );

		public static readonly Guid chSystemId = Guid.Parse( "00002a23-0000-1000-8000-00805f9b34fb" );

		/// <summary>
		/// Hive Service
		/// </summary>
		public static readonly Guid svcHive = Guid.Parse( "0d01c3b8-eff2-44bc-9260-3256eb957268" );

		public static readonly Guid chConfig = Guid.Parse( "cb7ca5da-7182-4079-a80c-4a1d479b95a9" );

		public static readonly Guid chConfig2 = Guid.Parse( "e11b41bc-6a89-4cf2-828b-9e88b33994c1" );

		public static readonly Guid chStream = Guid.Parse( "513849eb-913d-4f80-8c44-3f0685533d6e" );

		public static readonly Guid chReplay = Guid.Parse( "c9535f9e-5caf-4bbf-a8b4-ebcbe513c440" );

		public static readonly Guid chDiagnostics = Guid.Parse( "4e78a369-43ec-459f-8678-5bcf8c7cdca2" );

		public static readonly Guid chDiagnosticReport = Guid.Parse( "0dad3faf-1e7a-49c9-9190-208b0146b69d" );

		public static readonly Guid chPhotoDiag = Guid.Parse( "ffa2a013-edb4-4cc0-8718-e0391753bbd8" );

		public static readonly Guid chEnviroConfig = Guid.Parse( "1576482b-21f4-4fd5-81e6-3f30c2bfd1c5" );

		public static readonly Guid svcOTA = Guid.Parse( "1d14d6ee-fd63-4fa1-bfa4-8f47b42119f0" );
		
		public static readonly Guid chOTAVersion = Guid.Parse( "0d77cc11-4ac1-49f2-bfa9-cd96ac7a92f8" );

		public static readonly Guid chOTAProduct = Guid.Parse( "2df5230a-15db-4960-81ff-587011d9a2bf" );

		public static readonly Guid chOTAData = Guid.Parse( "984227f3-34fc-4045-a5d0-2c581f81a153" );

		public static readonly Guid chOTAControl = Guid.Parse( "f7bf3564-fb6d-4e53-88a4-5e37e0326063" );

		public static readonly Guid prodGateway = Guid.Parse( "93664fe8-cfd1-4df8-b7db-81699fc17262" );
		
		public static readonly Guid prodInternalSensor = Guid.Parse( "ea518484-6b56-455e-9ff8-576884f7c8eb" );
		
		public static readonly Guid prodExternalSensor = Guid.Parse( "8061c028-ade7-491d-8caa-01271d912419" );
		
		public static readonly Guid prodVarroaKiller = Guid.Parse( "ec2b0356-0dea-4eab-9764-680979d93e31" );

		public static readonly Guid prodEnviroSensor = Guid.Parse( "abf5cc9f-aa8a-4460-8a57-51b4f08ca1dd" );

		public static readonly Guid prodCounter = Guid.Parse( "242090ed-347b-49aa-a6ea-6538edc73e87" );
	}
}
