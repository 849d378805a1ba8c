using System;
using System.Linq;
using MivaRa.Devices;
using MivaRa.Devices.Data;
using Xunit;

namespace MivaRa.Tests
{
    /// <summary>The device model, on adverts and notifications made here: decoding, devices, configuration.</summary>
    [Collection("App")]
    public sealed class DeviceModelTests
    {
        readonly AppFixture _app;

        public DeviceModelTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void AnAdvertOfEachSensorTypeMakesItsDeviceAndDecodesItsReadings()
        {
            // Gateway: 2900 mV + 1 V, pressure -50 (signed), bad PIN, roaming, GPRS error, 228/01, -80 dBm.
            var gateway = Assert.IsType<GatewayData>(Decode("FF FF 2A 47 05 00 54 EB FC 6C E4 04 00 B0", SensorType.Gateway, "GatewayDevice", "Gateway"));
            Assert.Equal((3.900m, 72, 995.0m), (gateway.Voltage, gateway.VoltagePercentage, gateway.Pressure));
            Assert.Equal((GatewayData.InitStatus.OK, GatewayData.SimStatus.BadPin, GatewayData.GsmStatus.Roaming, GatewayData.TcpStatus.GprsError),
                (gateway.Init, gateway.Sim, gateway.Gsm, gateway.Tcp));
            Assert.Equal(("228/01", -80, 50), (gateway.GsmNetwork, gateway.GsmRssi, gateway.GsmRssiPercentage));

            var scale = Assert.IsType<SensorDataExternal>(Decode("FF FF 48 65 05 00 F0 00 00 00 80 80 B9 40 08 6A FF FE FF FF", SensorType.External, "HiveExternalSensorDevice", "External sensor"));
            Assert.Equal((3.503m, 50, 50.1m, 18.5m, 1013.2m), (scale.Voltage, scale.VoltagePercentage, scale.Humidity, scale.Temperature, scale.Pressure));
            Assert.Equal((-1.50m, -2), (scale.Weight, scale.RawWeight));

            // Enviro: CO2 and ADC "no value"; a short packet has the 2.5-3.5 V scale and no gas readings.
            var enviro = Assert.IsType<EnviroData>(Decode("FF FF 45 78 05 00 FF FD FD 2C 01 FF 87 00 00 00 00 00 00 00", SensorType.Environment, "EnviroDevice", "Environment sensor"));
            Assert.Equal((3.500m, (int?)null, (int?)300, (int?)null, (int?)33), (enviro.Voltage, enviro.CO2, enviro.TVOC, enviro.CCS811ADC, enviro.CCS811Current));
            var shortEnviro = (EnviroData)AdvertisementData.Parse(Hex("FF FF 45 78 05 00 80 01 02")).SensorData;
            Assert.Equal((3.001m, (int?)null, (int?)null), (shortEnviro.Voltage, shortEnviro.CO2, shortEnviro.TVOC));
        }

        [Fact]
        public void SensorDataBitFieldsAreLittleEndianSignExtendedAndZeroPastTheEnd()
        {
            var data = SensorData.Create<SensorData>(new byte[] { 0x3C, 0xFA });

            Assert.Equal(0xA3, data.Unsigned(4, 8));
            Assert.Equal(-93, data.Signed(4, 8));
            Assert.Equal(-4, data.Signed(0, 4));
            Assert.Equal(1, data.Signed(5, 4));
            Assert.Equal(0x0F, data.Unsigned(12, 8));
            Assert.Equal(0xFA3C, data.Time);

            // A gateway advert cut after the voltage reads zeros past it: no network, no GSM RSSI.
            var cut = (GatewayData)AdvertisementData.Parse(Hex("FF FF 2A 47 05 00 54 4B")).SensorData;
            Assert.Equal(((decimal?)3.900m, (string)null, (int?)null), (cut.Voltage, cut.GsmNetwork, cut.GsmRssi));
        }

        [Fact]
        public void AdvertsWithoutMarkerOrHeaderAreRejectedAndAKeyAdvertKeepsTheOldReading()
        {
            Assert.Null(AdvertisementData.Parse(null));
            Assert.Null(AdvertisementData.Parse(Hex("FF FF 48 69 05")));
            Assert.Null(AdvertisementData.Parse(Hex("FF FE 48 69 05 00 78")));
            var bare = AdvertisementData.Parse(Hex("FF FF 5A 71 34 12"));
            Assert.Equal((new SensorType('Z', 'q'), (ushort)0x1234, 0), (bare.Type, bare.Age, bare.Payload.Length));
            Assert.Null(bare.SensorData);
            Assert.Equal("Unknown sensor (Zq)", bare.Type.Name);

            // Age 0xFFFF: the payload is a key, not a reading, so the device keeps its reading.
            var old = AdvertisementData.Parse(Hex("FF FF 48 69 05 00 78 00 00 00 80")).SensorData;
            var key = AdvertisementData.Parse(Hex("FF FF 48 69 FF FF 01 02 03 04"));
            Assert.True(key.IsKey);
            Assert.Null(key.SensorData);
            Assert.Same(old, old + key.SensorData);
            var next = AdvertisementData.Parse(Hex("FF FF 48 69 06 00 79 00 00 00 81")).SensorData;
            Assert.Same(next, old + next);
        }

        [Fact]
        public void WarningsListHasTheTextsOfTheTrueWarnings()
        {
            // Gateway at 3.5 V, every modem status failing.
            var gateway = AdvertisementData.Parse(Hex("FF FF 2A 47 05 00 C4 49 08 FD E4 04 00 B0")).SensorData;
            Assert.True(gateway.WarningsList.Any);
            Assert.Equal(new[] { "Low battery", "No connection to the server", "No mobile network", "SIM card problem", "Wrong or missing SIM PIN", "Modem did not start" }.OrderBy(t => t),
                gateway.WarningsList.OrderBy(t => t));

            // A healthy gateway, and one without a voltage reading, warn of nothing.
            Assert.False(AdvertisementData.Parse(Hex("FF FF 2A 47 05 00 54 4B 08 00 E4 04 00 B9")).SensorData.WarningsList.Any);
            Assert.Empty(AdvertisementData.Parse(Hex("FF FF 2A 47 05 00 00 40 08 00 E4 04 00 B9")).SensorData.WarningsList);

            // A scale with a flat battery and a negative weight.
            var scale = AdvertisementData.Parse(Hex("FF FF 48 65 05 00 F0 00 00 00 00 80 B9 40 08 6A FF")).SensorData;
            Assert.Equal(new[] { "Low battery", "Negative weight: calibrate the scale" }.OrderBy(t => t), scale.WarningsList.OrderBy(t => t));
        }

        [Fact]
        public void ConfigNotificationsSetPropertiesAndPropertyChangesSerialise()
        {
            var enviro = new EnviroDevice();
            var map = enviro.ConfigMap;
            Assert.Equal(new[] { "AudioInterval", "Co2Interval", "ApiKey" }, map.Properties.Select(p => p.Name).Distinct());

            // Version 2 finds the key by the hash of its name.
            Assert.True(map.TryGet("enviro.co2.interval", out var co2));
            Assert.True(map.TryGet(co2.ID, out var byHash));
            Assert.Same(co2, byHash);

            // The key inherited from SensorDevice, with the serializer of its type.
            Assert.True(map.TryGetProperty(nameof(SensorDevice.ApiKey), out var apiKey));
            Assert.Equal("sensor.apiKey", apiKey.Key.Name);
            enviro.ApiKey = new ApiKey(new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, apiKey.Key.Serialize(enviro));
            apiKey.Key.Deserialize(enviro, new byte[0]);
            Assert.Equal(ApiKey.Uninitialized, enviro.ApiKey);
            Assert.Empty(apiKey.Key.Serialize(enviro));
        }

        /// <summary>Parses the advert, checks its type, makes its device as a scan does (class name and title) and returns its reading.</summary>
        SensorData Decode(string advert, SensorType type, string deviceClass, string title)
        {
            var data = AdvertisementData.Parse(Hex(advert));
            Assert.Equal((type, (ushort)5, false), (data.Type, data.Age, data.IsKey));
            var device = _app.Run(() => data.Type.CreateDevice());
            Assert.Equal((deviceClass, type, title), (device.GetType().Name, device.Type, device.Title));
            return data.SensorData;
        }

        static byte[] Hex(string hex) => hex.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
    }
}
