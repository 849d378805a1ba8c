/*
 * These tests open the gateway, range test and counter pages on the shared app fixture's simulated
 * radio, press the page buttons, and then check two things: the rows the page shows and the writes
 * the fixture records for each device and characteristic. Log tests compare new rows against a
 * count taken beforehand, because the rows left from connecting are still on the page. The
 * diagnostic report test calls the gateway directly on the main loop and checks the blocks and
 * errors returned. Most tests end by clearing the log and going home, leaving the shared app on
 * the scan page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HivePlots;
using MivaRa.Devices;
using Xunit;
using Device = MivaRa.Devices.Device;

namespace MivaRa.Tests
{
    /// <summary>
    /// The gateway's diagnostic log, the range test log, the counter's channels and the
    /// diagnostic report, through the device pages on the simulated radio.
    /// </summary>
    [Collection("App")]
    public sealed class DiagnosticsTests
    {
        /// <summary>
        /// Ids compared against each recorded write's characteristic; Config is the same id the
        /// device page tests use for configuration version 1.
        /// </summary>
        static readonly Guid Diagnostics = Guid.Parse("4e78a369-43ec-459f-8678-5bcf8c7cdca2");
        static readonly Guid DiagnosticReport = Guid.Parse("0dad3faf-1e7a-49c9-9190-208b0146b69d");
        static readonly Guid Config = Guid.Parse("cb7ca5da-7182-4079-a80c-4a1d479b95a9");

        /// <summary>
        /// Injected by the "App" collection; xUnit shares one instance across the whole collection,
        /// so pages, logs and device states carry from one test to the next.
        /// </summary>
        readonly AppFixture _app;

        public DiagnosticsTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void GatewayLogStartsOnConnectRunsClearsAndSends()
        {
            _app.Open("gateway");
            // On connect: logging asked for (01 02), the "Connected" line, then the device's first entry.
            WaitForLog("=== Connected", "00:00:00:000  :  Gateway diagnostics ready");
            Assert.Equal(new byte[] { 1, 2 }, LastWrite("gateway", Diagnostics));

            // Run: an empty write; the entries it brings are timed from the log's first entry.
            var before = LogRows().Count;
            _app.Press("Run");
            _app.WaitUntil(() => LogRows().Count == before + 6, "the diagnostic entries show");
            Assert.Empty(LastWrite("gateway", Diagnostics));
            // Times are offsets from the log's first entry, the "ready" line at 00:00:00:000: "AT"
            // one second later shows as 00:00:01:000, its "OK" 250 ms after that.
            Assert.Equal(new[] { "00:00:01:000  >>  AT", "00:00:01:250  <<  OK", "00:00:02:000  >>  AT+CSQ", "00:00:02:500  <<  +CSQ: 18,0", "00:00:03:000  >>|  160301", "00:00:03:500  <<|  1603030031" },
                LogRows().Skip(before));

            // Clear empties the log and its time reference: the next run is timed from its own first entry.
            _app.Press("Clear");
            // Checked without waiting, so Clear takes effect within the button press.
            Assert.Empty(LogRows());
            _app.Press("Run");
            _app.WaitUntil(() => LogRows().Count == 6, "the diagnostic entries show");
            // The first entry now reads 00:00:00:000 instead of 00:00:01:000, which shows the time
            // reference was reset rather than kept from before the clear.
            Assert.Equal(new[] { "00:00:00:000  >>  AT", "00:00:00:250  <<  OK" }, LogRows().Take(2));

            // Shared() squeezes the rows' double spaces, e.g. "00:00:00:000  >>  AT" becomes
            // "00:00:00:000 >> AT"; the trailing "\n" requires a newline after the last entry.
            Assert.Contains($"[share] HiveGateway Diagnostic Log\n{Shared()}\n", AppFixture.Output(() => _app.Press("Send")));

            _app.Press("Clear");
            _app.GoHome();
        }

        [Fact]
        public void RangeTestLogRunsSendsAndClears()
        {
            _app.Open("rangetest");
            WaitForLog("=== Connected", "00:00:00:000  :  Range test ready");

            var before = LogRows().Count;
            _app.Press("Run test");
            _app.WaitUntil(() => LogRows().Count == before + 5, "the range test entries show");
            // The last two writes on the diagnostics characteristic are the 01 02 sent on connect
            // and the empty one sent by "Run test".
            Assert.Equal(new byte[][] { new byte[] { 1, 2 }, new byte[0] }, _app.Writes("rangetest").Where(w => w.Characteristic == Diagnostics).Select(w => w.Data).TakeLast(2));
            Assert.Equal(new[] { "00:00:01:000  >>  ping 1", "00:00:01:099  <<  pong 1 rssi -67", "00:00:02:000  >>  ping 2", "00:00:02:099  <<  pong 2 rssi -71", "00:00:02:500  :  2/2 answered" },
                LogRows().Skip(before));

            Assert.Contains($"[share] Range Test Log\n{Shared()}\n", AppFixture.Output(() => _app.Press("Send")));

            _app.Press("Clear");
            Assert.Empty(LogRows());
            _app.GoHome();
        }

        [Fact]
        public void CounterPageShowsTheTwelveChannelStatesAndPlotsOfPhotoDiagnostics()
        {
            _app.GoHome();
            _app.WaitUntil(() => _app.Device("counter") != null, "the counter shows");
            var counter = (HiveCounterDevice)_app.Device("counter");
            // Channel 0's x span counts the samples already held before the page opens, so the
            // wait below measures growth, not an absolute count.
            var samples = _app.Run(() => (int)(counter.ChannelPlot[0].XMax - counter.ChannelPlot[0].XMin + 1));

            // Three packets, sent 150 times over, arrive on subscribing; the last one's state bits are
            // 0x555AAA: A set on even channels (2A, 4A, ...), B on odd ones.
            _app.Open("counter");
            // 450 more samples: three packets each sent 150 times.
            _app.WaitUntil(() => counter.ChannelPlot[0].XMax - counter.ChannelPlot[0].XMin + 1 == samples + 450, "the photo diagnostics arrive");
            var rows = _app.Rows.Select(r => r.Text).ToList();
            var plots = _app.Find<PlotView>();
            for (var i = 0; i < 12; i++)
            {
                // For i = 0 (channel 1) this looks for "1A [LightGray]  1B [LimeGreen]"; IndexOf
                // gives -1 when the row is missing, which the next assert reports along with the
                // screen.
                var state = rows.IndexOf($"{i + 1}A [{(i % 2 == 1 ? "LimeGreen" : "LightGray")}]  {i + 1}B [{(i % 2 == 0 ? "LimeGreen" : "LightGray")}]");
                Assert.True(state >= 0, $"No state row for channel {i + 1}.\n{_app.Screen}");
                // The row after each state row ends with the newest A and B values, e.g. "last 10
                // / 100)" for channel 1.
                Assert.EndsWith($"last {10 + i} / {100 + i})", rows[state + 1]);

                // Each channel's plot holds every packet's A and B values, oldest first.
                var source = _app.Run(() => (IPlotLinearSource)plots[i].Source);
                // Reads the three newest x positions of each series (XMax-2..XMax); series[0] is A
                // and series[1] is B, in source order.
                var series = source.Series.Select(s => _app.Run(() => s.GetPoints(source.XMax - 2, source.XMax).Select(p => (int)p.Y).ToArray())).ToList();
                Assert.Equal(new[] { 30 + i, 20 + i, 10 + i }, series[0]);
                Assert.Equal(new[] { 80 + i, 90 + i, 100 + i }, series[1]);
            }
            _app.GoHome();
        }

        [Fact]
        public async Task DiagnosticReportIsTheBlocksUpToTheEmptyNotification()
        {
            var gateway = _app.Open("gateway");
            Assert.True(_app.Run(() => gateway.CanRetrieveDiagnostics()));

            // 0x05 comes back as the single byte written to the report characteristic, checked
            // below.
            var report = await _app.RunAsync(() => gateway.GetDiagnosticsAsync(0x05));
            Assert.Null(report.Error);
            Assert.Equal(new[] { new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, new byte[] { 0xA0, 0xA1, 0xA2, 0xA3 } }, report.Blocks);
            Assert.Equal(new byte[] { 5 }, LastWrite("gateway", DiagnosticReport));
            Assert.Equal(DeviceState.Connected, gateway.State);

            // The link drops during a download: the report ends, with an error.
            Task<DiagnosticReport> cut;
            try
            {
                // Starting the download and dropping the link in one main-loop turn cuts it off
                // before its blocks arrive.
                cut = _app.RunAsync(() =>
                {
                    var download = gateway.GetDiagnosticsAsync(0x05);
                    _app.Ble.SetInRange(gateway.BleDevice.Uuid, false);
                    return download;
                });
                // Passes only if the download ends within the fixture's timeout rather than
                // waiting for blocks forever.
                Assert.Same(cut, await Task.WhenAny(cut, Task.Delay(AppFixture.Timeout)));
            }
            finally
            {
                // Restoring range in finally keeps the gateway reachable for later tests even when
                // an assert above fails.
                _app.Ble.SetInRange(gateway.BleDevice.Uuid, true);
            }
            Assert.NotNull(cut.Result.Error);
            Assert.Empty(cut.Result.Blocks);

            // Not connected: no report.
            _app.GoHome();
            _app.WaitUntil(() => gateway.State == DeviceState.Disconnected, "the gateway disconnects");
            Assert.False(_app.Run(() => gateway.CanRetrieveDiagnostics()));
            // Once disconnected, the call yields null instead of a report carrying an Error.
            Assert.Null(await _app.RunAsync(() => gateway.GetDiagnosticsAsync(0x05)));
        }

        [Fact]
        public void LegacyValueOfFifteenBytesGetsTwoHeaderBytes()
        {
            var gateway = _app.Open("gateway");
            _app.WaitUntil(() => gateway.Configurable, "the gateway's configuration is read");
            // Counts writes on every characteristic, so WaitForWrites waits for exactly one more
            // of any kind.
            var count = _app.Writes("gateway").Count;

            _app.Enter("APN name", "apn.example.org");
            _app.WaitForWrites("gateway", count + 1);
            // "apn.example.org" is 15 bytes and gets the header 00 'a', whereas the 11-byte
            // "web.example" elsewhere gets only the key byte 0x61 ('a').
            Assert.Equal(new byte[] { 0, (byte)'a' }.Concat("apn.example.org"u8.ToArray()), LastWrite("gateway", Config));

            // Set back as the device has it.
            _app.WaitUntil(() => gateway.Configurable, "the write ends");
            _app.Enter("APN name", "internet.example");
            _app.WaitForWrites("gateway", count + 2);
            _app.GoHome();
        }

        /// <summary>
        /// Only rows bound to an ILogEntry count, which leaves out headers and buttons; a new list
        /// is built on each call.
        /// </summary>
        List<string> LogRows() => _app.Rows.Where(r => r.Cell.BindingContext is ILogEntry).Select(r => r.Text).ToList();

        /// <summary>The log as shared: its entries one a line, as the rows print them but with single spaces.</summary>
        string Shared() => string.Join("\n", LogRows().Select(r => r.Replace("  ", " ")));

        /// <summary>
        /// Compares only the trailing rows with the given lines, in order; earlier rows are
        /// ignored.
        /// </summary>
        void WaitForLog(params string[] last) => _app.WaitUntil(() => LogRows().TakeLast(last.Length).SequenceEqual(last), "the log ends with " + string.Join(", ", last));

        /// <summary>
        /// Last with a predicate throws when the device never wrote that characteristic.
        /// </summary>
        byte[] LastWrite(string device, Guid characteristic) => _app.Writes(device).Last(w => w.Characteristic == characteristic).Data;
    }
}
