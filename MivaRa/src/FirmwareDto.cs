/*
 * Carries a firmware Version together with an Automatic flag.
 */
using System;


namespace MivaRa
{
	public class FirmwareDto
	{

		public bool Automatic { get; set; }


		public Version Version { get; set; }

	}
}
