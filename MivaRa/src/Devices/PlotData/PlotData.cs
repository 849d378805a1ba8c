/*
 * Keeps the newest samples of a struct type in a fixed-size ring buffer and exposes them to the
 * HivePlots library as plot sources and series. PlotData stores each sample under an
 * ever-increasing index. PlotSeries turns an X range into a PlotPoints view, which reads values
 * from the same buffer through a getter each time a point is accessed. PlotSource reports the
 * buffer's live index range as its X limits and forwards its Changed event to the data, so every
 * AddSample notifies subscribed plots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HivePlots;

namespace MivaRa.Devices.PlotData
{
    public class PlotData<TSample> where TSample : struct
    {
        private TSample[] _samples;
        private int _sampleCount;
        
        public PlotData(int capacity)
        {
            _samples = new TSample[capacity];
        }

        /// <summary>
        /// With capacity 100 and 250 samples added, MinIndex is 150 and MaxIndex is 249; before any
        /// sample is added, MinIndex is 0 and MaxIndex is -1, an empty range.
        /// </summary>
        public int MinIndex => Math.Max(0, _sampleCount - _samples.Length);

        public int MaxIndex => _sampleCount - 1;

        public event EventHandler Changed;

        public void AddSample(TSample sample)
        {
            // The counter restarts at zero before the increment could overflow, so indexes and
            // slots start over from slot 0.
            if (_sampleCount == int.MaxValue)
                _sampleCount = 0;
            
            // The slot is the absolute index modulo capacity: sample 249 in a 100-slot buffer
            // lands in slot 49 and overwrites sample 149.
            _samples[_sampleCount++ % _samples.Length] = sample;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the live array itself, so views built on it also see later samples that
        /// overwrite slots.
        /// </summary>
        internal TSample[] Data => _samples;

        public PlotSource<TSample> GetSource(params PlotSeries<TSample>[] series)
        {
            return new PlotSource<TSample>(this, series);
        }

        public PlotSeries<TSample> GetSeries(Func<TSample, float> getter, System.Drawing.Color color, float width = 2)
        {
            return new PlotSeries<TSample>(this, getter) { Color = color, Width = width};
        }
    }

    public class PlotPoints<TSample> : IList<PlotPoint> where TSample : struct
    {
        private TSample[] _array;
        private Func<TSample, float> _getter;
        private int _offset;
        private int _count;

        public PlotPoints(PlotData<TSample> source, Func<TSample, float> getter, int from, int to)
        {
            _array = source.Data;
            _getter = getter;
            
            // Starts no earlier than MinIndex, so slots already overwritten by newer samples are
            // never read as old ones.
            _offset = Math.Max(from, source.MinIndex);
            // Capped at MaxIndex + 1, since to is exclusive, so the newest sample is included;
            // an empty or inverted range gives zero.
            _count = Math.Max(0, Math.Min(to, source.MaxIndex + 1) - _offset);
        }

        public PlotPoint this[int index]
        {
            // X is the absolute sample index and the slot is taken modulo the array length: offset
            // 150 and index 3 give X 153 from slot 53. The value is read at access time.
            get => new PlotPoint(_offset + index, _getter(_array[(_offset + index) % _array.Length]));
            set => throw new InvalidOperationException();
        }

        public int Count => _count;

        public bool IsReadOnly => true;

        public void Add(PlotPoint item)
        {
            throw new InvalidOperationException();
        }

        public void Clear()
        {
            throw new InvalidOperationException();
        }

        public bool Contains(PlotPoint item)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Copies all Count points in order; the other mutating or searching members throw because
        /// the view is read-only.
        /// </summary>
        public void CopyTo(PlotPoint[] array, int arrayIndex)
        {
            for (int i = 0; i < _count; i++)
                array[arrayIndex++] = this[i];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<PlotPoint> GetEnumerator()
        {
            for (int i = 0; i < _count; i++)
                yield return this[i];
        }

        public int IndexOf(PlotPoint item)
        {
            throw new NotSupportedException();
        }

        public void Insert(int index, PlotPoint item)
        {
            throw new InvalidOperationException();
        }

        public bool Remove(PlotPoint item)
        {
            throw new InvalidOperationException();
        }

        public void RemoveAt(int index)
        {
            throw new InvalidOperationException();
        }
    }

    public class PlotSeries<TSample> : IPlotLinearSeries, IPlotLimitHint where TSample : struct
    {
        private PlotData<TSample> _source;
        private Func<TSample, float> _getter;

        public float Width { get; set; } = 1f;

        public float YMin { get; set; } = float.NaN;

        public float YMax { get; set; } = float.NaN;

        public PlotSeries(PlotData<TSample> source, Func<TSample, float> getter)
        {
            _source = source;
            _getter = getter;
        }

        public System.Drawing.Color Color { get; set; }

        public PlotSeries<TSample> WithLimitHint(float min, float max)
        {
            this.YMin = min;
            this.YMax = max;
            return this;
        }

        public IList<PlotPoint> GetPoints(float xMin, float xMax)
        {
            // xMin is truncated and xMax + 1 is the exclusive end, so xMin 10.7 and xMax 20.2
            // request samples 10 to 20 before clamping.
            return new PlotPoints<TSample>(_source, _getter, (int) xMin, (int) (xMax + 1));
        }
    }

    public class PlotSource<TSample> : IPlotLinearSource, IPlotLimitHint where TSample : struct
    {
        /// <summary>
        /// This single static array is the default grid set of every source until WithGrids
        /// replaces it.
        /// </summary>
        private static IPlotGrid[] s_grids = {
            new PlotGrid(10, 0.1f, System.Drawing.Color.FromArgb(64, System.Drawing.Color.Black)),
            new PlotGrid(100, 1f, System.Drawing.Color.FromArgb(128, System.Drawing.Color.Black)),
            new PlotGrid(600, 10f, System.Drawing.Color.FromArgb(192, System.Drawing.Color.Black))
        };

        private PlotData<TSample> _source;
        private PlotSeries<TSample>[] _series;
        
        public float YMin { get; set; } = float.NaN;

        public float YMax { get; set; } = float.NaN;

        public IList<IPlotGrid> Grids { get; set; } = s_grids;

        public PlotSource(PlotData<TSample> source, PlotSeries<TSample>[] series)
        {
            _source = source;
            _series = series;
        }

        public float XMin => _source.MinIndex;

        public float XMax => _source.MaxIndex;

        public PlotSource<TSample> WithLimitHint(float min, float max)
        {
            this.YMin = min;
            this.YMax = max;
            return this;
        }

        public PlotSource<TSample> WithGrids(params IPlotGrid[] grids)
        {
            this.Grids = grids;
            return this;
        }

        public IList<IPlotLinearSeries> Series => _series;

        /// <summary>
        /// Handlers are attached to the PlotData's own event, so they fire on each AddSample.
        /// </summary>
        public event EventHandler Changed
        {
            add => _source.Changed += value;
            remove => _source.Changed -= value;
        }
    }
}
