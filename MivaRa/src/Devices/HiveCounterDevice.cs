/*
 * Hive counter device that tracks twelve channels, each with two byte readings and two on/off
 * states. Once connected, it subscribes to a diagnostic characteristic if the device has one. Each
 * notification is split into twelve samples, which are stored in DiagnosticSample and appended to
 * each channel's plot history. A single property change is raised afterwards.
 */
using HivePlots;
using System;
using System.Threading.Tasks;

namespace MivaRa.Devices
{
    [SensorType('H', 'c')]
    public class HiveCounterDevice: SensorDevice
    {
        public class Plots
        {
            internal Devices.PlotData.PlotData<PlotSample>[] _plots = new Devices.PlotData.PlotData<PlotSample>[12];

            public Plots()
            {
                for (var x = 0; x < _plots.Length; x++)
                {
                    _plots[x] = new Devices.PlotData.PlotData<PlotSample>(30000);
                }
            }

            /// <summary>
            /// The channel's plot source, with its A and B value series.
            /// </summary>
            public Devices.PlotData.PlotSource<PlotSample> this[int channel]
            {
                get
                {
                    // Each read builds a new plot source over the channel's history, with series A
                    // in blue and series B in red. The channel must be 0 to 11.
                    var plot = _plots[channel];
                    return plot.GetSource(plot.GetSeries(s => s.ValueA, System.Drawing.Color.Blue), plot.GetSeries(s => s.ValueB, System.Drawing.Color.Red));
                }
            }
        }

        public readonly struct PlotSample
        {
            public readonly byte valA, valB;
            public readonly bool stateA, stateB;

            public PlotSample(byte valA, byte valB, bool stateA, bool stateB)
            {
                this.valA = valA;
                this.valB = valB;
                this.stateA = stateA;
                this.stateB = stateB;
            }

            public bool StateA { get { return stateA; } }
            public bool StateB { get { return stateB; } }
            public byte ValueA { get { return valA; } }
            public byte ValueB { get { return valB; } }
        }

        readonly Plots _plots = new Plots();

        readonly PlotSample[] _diagnosticSamples = new PlotSample[12];

        public Plots ChannelPlot { get { return _plots; } }
        public PlotSample[] DiagnosticSample { get { return _diagnosticSamples; } }


        protected override async Task HandleConnectedAsync()
        {
            if (TryGetCharacteristic(Guids.svcHive, Guids.chPhotoDiag, out var chPhotoDiag)) {
                // The empty handler ignores errors from the notification stream.
                chPhotoDiag.Notifications().Subscribe(UpdateDiagnostics, error => { });
            }
            await base.HandleConnectedAsync();
        }

        void UpdateDiagnostics(byte[] data)
        {
            for (int i = 0; i < 12; i += 1)
            {
                // Bytes 1 to 3 form a 24-bit little-endian mask. Bit i is channel i's A state, and
                // bit 12 + i is its B state.
                int stateBits = (data[1] | (data[2] << 8) | (data[3] << 16));

                // For channel 2, value A is data[6], value B is data[18], state A is bit 2 and
                // state B is bit 14. The payload needs at least 28 bytes.
                _diagnosticSamples[i] = new PlotSample(data[4 + i], data[16 + i], (stateBits & (1 << i)) != 0, (stateBits & ((1 << 12) << i)) != 0);
                _plots._plots[i].AddSample(_diagnosticSamples[i]);
            }
            // The same array is updated in place and reported once, after all twelve entries
            // change.
            FirePropertyChanged(nameof(DiagnosticSample));
        }
    }
}
