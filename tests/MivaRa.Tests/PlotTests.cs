using System.Linq;
using FormsPlatform;
using HivePlots;
using MivaRa.Devices;
using MivaRa.Devices.PlotData;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xunit;
using Color = System.Drawing.Color;
using Sample = MivaRa.Devices.HiveCounterDevice.PlotSample;

namespace MivaRa.Tests
{
    /// <summary>Job 16, HivePlots' PlotView drawing a counter channel's source, and the plot data window it reads.</summary>
    [Collection("App")]
    public sealed class PlotTests
    {
        static readonly SKColor Blue = new SKColor(0, 0, 255), Red = new SKColor(255, 0, 0);

        readonly AppFixture _app;

        public PlotTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void PlotViewDrawsTheSeriesOverTheGridsAndFollowsNewSamples()
        {
            // A channel source as the counter makes it (A blue, B red) on a ring of 100 that took 250
            // samples: indices 150..249, shown on 200 x 100 px ending at the newest, so the data fill
            // the right half. Y runs 9..21 (10 % margin): A = 10 on row 91, B = 20 on row 8.
            var data = new PlotData<Sample>(100);
            for (var i = 0; i < 250; i++)
                data.AddSample(new Sample(10, 20, false, false));
            var view = _app.Run(() =>
            {
                var plot = new PlotView { Source = data.GetSource(data.GetSeries(s => s.ValueA, Color.Blue), data.GetSeries(s => s.ValueB, Color.Red)) };
                Platform.Show(plot, new Rectangle(0, 0, 200, 100));
                return plot;
            });

            var image = _app.Run(() => Image(view));
            foreach (var x in new[] { 102, 150, 199 })
                Assert.Equal((Blue, Red), (image.GetPixel(x, 91), image.GetPixel(x, 8)));
            Assert.DoesNotContain(Pixels(image, 0, 100), p => p == Blue || p == Red);
            // The grids: translucent black lines, vertical ones every 10 px through the empty half.
            var gridColumns = Enumerable.Range(0, 100).Where(x => IsGrid(image.GetPixel(x, 50))).ToList();
            Assert.Equal(10, gridColumns.Count);
            Assert.All(gridColumns.Zip(gridColumns.Skip(1), (a, b) => b - a), step => Assert.Equal(10, step));
            Assert.True(IsGrid(image.GetPixel(50, 91)) || IsGrid(image.GetPixel(50, 92)), "no grid line under the A series");

            // A new sample (B = 30) redraws it: Y now runs 8..32, B's old level on row 50, the step up in the last column.
            _app.Run(() => data.AddSample(new Sample(10, 30, false, false)));
            image = _app.Run(() => Image(view));
            Assert.Equal((Red, Blue), (image.GetPixel(150, 50), image.GetPixel(150, 91)));
            Assert.Contains(Red, Enumerable.Range(10, 30).Select(y => image.GetPixel(199, y)));
        }

        [Fact]
        public void PlotPointsOfAWrappedRingRunFromTheOldestToTheNewestSample()
        {
            var data = new PlotData<Sample>(10);
            for (var i = 0; i < 25; i++)
                data.AddSample(new Sample((byte)i, 0, false, false));
            var series = data.GetSeries(s => s.ValueA, Color.Blue);
            var source = data.GetSource(series);
            Assert.Equal((15f, 24f), (source.XMin, source.XMax));

            var points = series.GetPoints(source.XMin, source.XMax);
            Assert.Equal(Enumerable.Range(15, 10).Select(i => (float)i), points.Select(p => p.X));
            Assert.Equal(Enumerable.Range(15, 10).Select(i => (float)i), points.Select(p => p.Y));

            // Windows past either end are cut to the samples held; an inverted one is empty.
            Assert.Equal(10, series.GetPoints(0, 100).Count);
            Assert.Equal(new[] { 24f }, series.GetPoints(24, 30).Select(p => p.Y));
            Assert.Empty(series.GetPoints(20, 18));
        }

        static SKBitmap Image(PlotView view) => SKBitmap.FromImage(view.Children.OfType<SKCanvasView>().Single().LastImage);

        static SKColor[] Pixels(SKBitmap image, int left, int right) =>
            Enumerable.Range(left, right - left).SelectMany(x => Enumerable.Range(0, image.Height).Select(y => image.GetPixel(x, y))).ToArray();

        static bool IsGrid(SKColor pixel) => pixel.Alpha > 0 && pixel.Alpha < 255 && pixel.Red == 0 && pixel.Green == 0 && pixel.Blue == 0;
    }
}
