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
    /// <summary>HivePlots' PlotView drawing a counter channel's source and scrolling with its overlay, and the plot data window it reads.</summary>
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

            // A series without two points in the window is left out; the series after it are drawn.
            var none = new PlotData<Sample>(100);
            _app.Run(() => view.Source = new PlotSource<Sample>(data, new[] { none.GetSeries(s => s.ValueB, Color.Red), data.GetSeries(s => s.ValueA, Color.Blue) }));
            image = _app.Run(() => Image(view));
            Assert.Contains(Blue, Pixels(image, 100, 200));
        }

        [Fact]
        public void PlotViewScrollsBackThroughTheOverlayKeepsThePlaceAndFollowsAgainAtTheRightEnd()
        {
            // A = 0 with spikes (A = 10) at 150 and 280, one sample a pixel on 100 px: following shows
            // 199..299, the spike at 280 in column 81.
            var data = new PlotData<Sample>(1000);
            Add(data, 0, 300, 150, 280);
            var (view, overlay) = _app.Run(() =>
            {
                var plot = new PlotView();
                Platform.Show(plot, new Rectangle(0, 0, 100, 100));
                plot.Source = data.GetSource(data.GetSeries(s => s.ValueA, Color.Blue));
                return (plot, plot.Children.OfType<ScrollView>().Single());
            });
            Assert.Equal(new[] { 280 - 199 }, Spikes(view));
            // A new sample moves it on to 200..300: the scroll view's own jump, made a turn later, is no drag.
            Add(data, 300, 301);
            Assert.Equal(new[] { 280 - 200 }, Spikes(view));

            // The user drags back 100 px: 100..200. New samples (a spike at 305) leave the window there; the
            // scroll view takes their width once the drag is committed (1 s after its last event).
            _app.Run(() => Platform.Scroll(overlay, overlay.ScrollX - 100, 0));
            Assert.Equal(new[] { 150 - 100 }, Spikes(view));
            Add(data, 301, 310, 305);
            _app.WaitUntil(() => overlay.ContentSize.Width == 309, "the drag is committed");
            Assert.Equal(new[] { 150 - 100 }, Spikes(view));

            // Dragged to the right end it follows again: 209..309, then 219..319.
            _app.Run(() => Platform.Scroll(overlay, overlay.ContentSize.Width - 100, 0));
            Assert.Equal(new[] { 280 - 209, 305 - 209 }, Spikes(view));
            Add(data, 310, 320);
            Assert.Equal(new[] { 280 - 219, 305 - 219 }, Spikes(view));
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

        /// <summary>Adds the samples from..to-1 on the main loop, A = 10 at the spikes and 0 elsewhere.</summary>
        void Add(PlotData<Sample> data, int from, int to, params int[] spikes) =>
            _app.Run(() => { for (var i = from; i < to; i++) data.AddSample(new Sample((byte)(spikes.Contains(i) ? 10 : 0), 0, false, false)); });

        /// <summary>The columns of the spikes drawn (the right one of the two blue columns of each spike's rise, at row 20).</summary>
        int[] Spikes(PlotView view)
        {
            var image = _app.Run(() => Image(view));
            return Enumerable.Range(1, image.Width - 1).Where(x => image.GetPixel(x - 1, 20) == Blue && image.GetPixel(x, 20) == Blue).ToArray();
        }

        static SKBitmap Image(PlotView view) => SKBitmap.FromImage(view.Children.OfType<SKCanvasView>().Single().LastImage);

        static SKColor[] Pixels(SKBitmap image, int left, int right) =>
            Enumerable.Range(left, right - left).SelectMany(x => Enumerable.Range(0, image.Height).Select(y => image.GetPixel(x, y))).ToArray();

        static bool IsGrid(SKColor pixel) => pixel.Alpha > 0 && pixel.Alpha < 255 && pixel.Red == 0 && pixel.Green == 0 && pixel.Blue == 0;
    }
}
