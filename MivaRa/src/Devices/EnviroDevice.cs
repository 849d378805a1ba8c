/*
 * Environmental sensor device with two integer interval settings. Each is tied by a ConfigKey
 * attribute to a configuration key, a one-character legacy key and a default of 0.
 */
namespace MivaRa.Devices
{
    [SensorType('E', 'x')]
    public class EnviroDevice: SensorDevice
    {
        [ConfigKey("enviro.audio.interval", Legacy = 's', Default = 0)]
        public int AudioInterval
        {
            get { return audioInterval; }
            // Setting an equal value returns early, so no change is raised. Otherwise observers
            // get the old and new values.
            set { if (audioInterval == value) { return; } var oldValue = AudioInterval; audioInterval = value; OnPropertyChanged(nameof(AudioInterval), oldValue, AudioInterval); }
        }
        int audioInterval = 0;

        [ConfigKey("enviro.co2.interval", Legacy = 'o', Default = 0)]
        public int Co2Interval
        {
            get { return co2Interval; }
            set { if (co2Interval == value) { return; } var oldValue = Co2Interval; co2Interval = value; OnPropertyChanged(nameof(Co2Interval), oldValue, Co2Interval); }
        }
        int co2Interval = 0;
    }
}
