/*
 * App-wide singleton that holds user preferences stored through Xamarin.Essentials Preferences.
 * Each setter returns early when the value is unchanged. Otherwise it calls OnPropertyChanged,
 * which saves the new value under the property's name and raises PropertyChanged. Per-device-type
 * display flags work with the DisplayAll master switch. Turning DisplayAll on snapshots the flags
 * and sets them all true, and turning it off restores the snapshot. Clearing any flag while
 * DisplayAll is on snapshots the flags and turns DisplayAll off. DeviceShouldBeDisplayed reads
 * these flags to filter devices.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using MivaRa.Devices;

using Xamarin.Essentials;
namespace MivaRa
{
	public sealed class Settings : INotifyPropertyChanged
	{

		// FIELDS

		private string _server = Preferences.Get( "Server", "main.selberen.com" );
		/// <summary>
		/// Each field loads its stored value or the given default. The key must equal the property
		/// name, because OnPropertyChanged saves under nameof(property).
		/// </summary>
		private int _displayedDevicesLimit = Preferences.Get( "DisplayedDevicesLimit", 10 );

		private bool _displayInternalSensors = Preferences.Get( "DisplayInternalSensors", true );
		private bool _displayExternalSensors = Preferences.Get( "DisplayExternalSensors", true );
		private bool _displayGateways = Preferences.Get( "DisplayGateways", true );
		private bool _displayVarroaKillers = Preferences.Get( "DisplayVarroaKillers", true );
		private bool _displayCounters = Preferences.Get( "DisplayCounters", true );
		private bool _displayEnviroSensors = Preferences.Get( "DisplayEnviroSensors", true );
		private bool _displayAll = Preferences.Get( "DisplayAll", true );

		private int _lastHeaterCycleDurationMinutes = Preferences.Get( "LastHeaterCycleDurationMinutes", 120 );
		private double _lastHeaterCycleTemperature = Preferences.Get( "LastHeaterCycleTemperature", 42.0 );
		private double _lastHeaterCycleTolerance = Preferences.Get( "LastHeaterCycleTolerance", 1.0 );

		/// <summary>
		/// Snapshot of the per-type flags in this order: counters, varroa killers, gateways,
		/// internal, external, enviro. SnapshotDisplayFlags and OnDisplayAllChanged must keep the same
		/// order. The first snapshot is of the loaded values, taken when Instance is created.
		/// </summary>
		private readonly bool[] _displayFlagsSnapshot = new bool[ 6 ];

		/// <summary>
		/// The private constructor makes this the only instance. It is built when the type is first
		/// used, after the instance field initializers have read Preferences, so the constructor's
		/// snapshot sees the loaded flags.
		/// </summary>
		public static readonly Settings Instance = new Settings();

		private Settings() { SnapshotDisplayFlags(); }

		// PROPERTIES

		public string Server
		{
			get => _server;
			set
			{
				// string.Equals is an ordinal comparison and accepts null on either side.
				if ( string.Equals( _server, value ) ) {

					return;

				}

				var old = Server;
				_server = value;
				OnPropertyChanged( nameof(Server), old, Server );
			}
		}

		public int DisplayedDevicesLimit
		{
			get => _displayedDevicesLimit;
			set
			{
				if ( _displayedDevicesLimit == value ) {

					return;

				}

				var old = DisplayedDevicesLimit;
				_displayedDevicesLimit = value;
				OnPropertyChanged( nameof(DisplayedDevicesLimit), old, DisplayedDevicesLimit );
			}
		}

		public bool DisplayInternalSensors
		{
			get => _displayInternalSensors;
			set
			{
				if ( _displayInternalSensors == value ) {

					return;

				}

				var old = DisplayInternalSensors;
				_displayInternalSensors = value;
				OnPropertyChanged( nameof(DisplayInternalSensors), old, DisplayInternalSensors );
			}
		}

		public bool DisplayExternalSensors
		{
			get => _displayExternalSensors;
			set
			{
				if ( _displayExternalSensors == value ) {

					return;

				}

				var old = DisplayExternalSensors;
				_displayExternalSensors = value;
				OnPropertyChanged( nameof(DisplayExternalSensors), old, DisplayExternalSensors );
			}
		}

		public bool DisplayGateways
		{
			get => _displayGateways;
			set
			{
				if ( _displayGateways == value ) {

					return;

				}

				var old = DisplayGateways;
				_displayGateways = value;
				OnPropertyChanged( nameof(DisplayGateways), old, DisplayGateways);
			}
		}

		public bool DisplayVarroaKillers
		{
			get => _displayVarroaKillers;
			set
			{
				if ( _displayVarroaKillers == value ) {

					return;

				}

				var old = DisplayVarroaKillers;
				_displayVarroaKillers = value;
				OnPropertyChanged( nameof(DisplayVarroaKillers), old, DisplayVarroaKillers );
			}
		}

		public bool DisplayCounters
		{
			get => _displayCounters;
			set
			{
				if ( _displayCounters == value ) {

					return;

				}

				var old = DisplayCounters;
				_displayCounters = value;
				OnPropertyChanged( nameof(DisplayCounters), old, DisplayCounters );
			}
		}

		public bool DisplayEnviroSensors
		{
			get => _displayEnviroSensors;
			set
			{
				if ( _displayEnviroSensors == value ) {

					return;

				}

				var old = DisplayEnviroSensors;
				_displayEnviroSensors = value;
				OnPropertyChanged( nameof(DisplayEnviroSensors), old, DisplayEnviroSensors);
			}
		}

		public bool DisplayAll
		{
			get => _displayAll;
			set
			{
				if ( _displayAll == value ) {

					return;

				}

				var old = DisplayAll;
				_displayAll = value;
				// _displayAll is assigned before this call on purpose. During restore, flag
				// setters reach DisplaySensorsChanged with false, which sees DisplayAll already
				// false and does nothing. If the assignment came later, it would re-snapshot the
				// forced-true flags and re-enter this setter.
				OnDisplayAllChanged();
				OnPropertyChanged( nameof(DisplayAll), old, DisplayAll);
			}
		}
		
		public int LastHeaterCycleDurationMinutes
		{
			get => _lastHeaterCycleDurationMinutes;
			set
			{
				if ( _lastHeaterCycleDurationMinutes == value ) {

					return;

				}

				var old = LastHeaterCycleDurationMinutes;
				_lastHeaterCycleDurationMinutes = value;
				OnPropertyChanged( nameof(LastHeaterCycleDurationMinutes), old, LastHeaterCycleDurationMinutes);
			}
		}


		public double LastHeaterCycleTemperature
		{
			get => _lastHeaterCycleTemperature;
			set
			{
				// The comparison is exact, so any difference in a double, however small, is saved
				// and raised as a change.
				if ( _lastHeaterCycleTemperature == value ) {

					return;

				}

				var old = LastHeaterCycleTemperature;
				_lastHeaterCycleTemperature = value;
				OnPropertyChanged( nameof(LastHeaterCycleTemperature), old, LastHeaterCycleTemperature );
			}
		}

		public double LastHeaterCycleTolerance
		{
			get => _lastHeaterCycleTolerance;
			set
			{
				if ( _lastHeaterCycleTolerance == value ) {

					return;

				}

				var old = LastHeaterCycleTolerance;
				_lastHeaterCycleTolerance = value;
				OnPropertyChanged( nameof(LastHeaterCycleTolerance), old, LastHeaterCycleTolerance );
			}
		}

		// EVENTS

		public event PropertyChangedEventHandler PropertyChanged;
		
		void OnPropertyChanged( string name, object before, object after )
		{

			// Persistence branches on the runtime type of the boxed new value. A type outside
			// these cases is not saved but still raises PropertyChanged.
			switch ( after ) {
			
			case bool value:
				
				Preferences.Set( name, value );

				// Every bool property other than DisplayAll is a display flag. Trace: DisplayAll
				// is on and DisplayGateways is set false. The value is saved, then the flags are
				// snapshotted with gateways false, then DisplayAll is set false. The restore
				// matches the current values, so those setters return early. DisplayAll raises its
				// event before the DisplayGateways event below.
				if ( name != nameof(DisplayAll) ) {
					
					DisplaySensorsChanged( value );
				
				}
				break;

			case int value:

				Preferences.Set( name, value );
				break;

			case long value:

				Preferences.Set( name, value );
				break;

			case float value:

				Preferences.Set( name, value );
				break;
			
			case double value:

				Preferences.Set( name, value );
				break;

			case string value:

				Preferences.Set( name, value );
				break;

			}

			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( name ) );

		}

		public bool DeviceShouldBeDisplayed( Device d )
		{

			// DisplayAll overrides every per-type flag.
			if ( DisplayAll ) {

				return true;

			}

			// Devices that are not SensorDevice, and sensor types not listed here, are hidden
			// whenever DisplayAll is off.
			if ( d is SensorDevice sd ) {

				if ( sd.Type == SensorType.Internal ) {

					return DisplayInternalSensors;

				}

				if ( sd.Type == SensorType.External ) {

					return DisplayExternalSensors;

				}

				if ( sd.Type == SensorType.Gateway ) {

					return DisplayGateways;

				}

				if ( sd.Type == SensorType.VarroaKiller ) {

					return DisplayVarroaKillers;

				}

				if ( sd.Type == SensorType.Counter ) {

					return DisplayCounters;

				}

				if ( sd.Type == SensorType.Environment ) {

					return DisplayEnviroSensors;

				}
			}

			return false;
		}

		void OnDisplayAllChanged()
		{

			if ( DisplayAll ) {

				// The snapshot is taken before forcing every flag true, so the user's earlier
				// selection can be restored when DisplayAll is turned off.
				SnapshotDisplayFlags();

				DisplayCounters = true;
				DisplayVarroaKillers = true;
				DisplayGateways = true;
				DisplayInternalSensors = true;
				DisplayExternalSensors = true;
				DisplayEnviroSensors = true;

			} else {

				// Indexes must match the order written by SnapshotDisplayFlags.
				DisplayCounters = _displayFlagsSnapshot[ 0 ];
				DisplayVarroaKillers = _displayFlagsSnapshot[ 1 ];
				DisplayGateways = _displayFlagsSnapshot[ 2 ];
				DisplayInternalSensors = _displayFlagsSnapshot[ 3 ];
				DisplayExternalSensors = _displayFlagsSnapshot[ 4 ];
				DisplayEnviroSensors = _displayFlagsSnapshot[ 5 ];

			}
		}

		void DisplaySensorsChanged( bool displayValue )
		{
			
			// Only a flag going false matters. Setting a flag true while DisplayAll is on changes
			// nothing, because all flags are already true.
			if ( DisplayAll && !displayValue ) {

				SnapshotDisplayFlags();
				DisplayAll = false;

			} 
			
		}

		/// <summary>
		/// Index order is counters, varroa killers, gateways, internal, external, enviro.
		/// OnDisplayAllChanged reads the same order.
		/// </summary>
		void SnapshotDisplayFlags()
		{

			_displayFlagsSnapshot[ 0 ] = DisplayCounters;
			_displayFlagsSnapshot[ 1 ] = DisplayVarroaKillers;
			_displayFlagsSnapshot[ 2 ] = DisplayGateways;
			_displayFlagsSnapshot[ 3 ] = DisplayInternalSensors;
			_displayFlagsSnapshot[ 4 ] = DisplayExternalSensors;
			_displayFlagsSnapshot[ 5 ] = DisplayEnviroSensors;

		}

	}

}
