/*
 * Identifies a sensor kind by two bytes, a class and a type, and resolves the factories for that
 * kind's device object, payload data, list cell and detail page. The FactoriesProvider singleton
 * builds its table once, by reflection over the assembly that holds SensorDevice. It reads
 * SensorTypeAttribute on each type and binds generic creation methods to that type. Every factory
 * lookup goes through GetFactories. The struct also maps kinds to default product Guids and maps
 * Bluetooth local names to kinds.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using MivaRa.Devices.Data;
using MivaRa.Extensions;
using System.Reflection;

namespace MivaRa.Devices
{
    public readonly struct SensorType : IEquatable<SensorType>
    {
        public static readonly SensorType Gateway = new SensorType('*', 'G');
        public static readonly SensorType External = new SensorType('H', 'e');
        public static readonly SensorType Internal = new SensorType('H', 'i');
        public static readonly SensorType VarroaKiller = new SensorType('H', 'h');
        public static readonly SensorType Counter = new SensorType('H', 'c');
        public static readonly SensorType Environment = new SensorType('E', 'x');

        private readonly byte _cls;
        private readonly byte _type;

        public SensorType(byte cls, byte type)
        {
            _cls = cls;
            _type = type;
        }

        public SensorType(char cls, char type)
        {
            _cls = (byte)cls;
            _type = (byte)type;
        }

        public char Class => (char)_cls;

        public char Type => (char)_type;

        #region eq

        public bool Equals(SensorType other)
        {
            return _cls == other._cls && _type == other._type;
        }

        public override bool Equals(object obj) => obj is SensorType st ? Equals(st) : false;

        /// <summary>
        /// Packs the class into the high byte and the type into the low byte, so distinct pairs
        /// never collide; for example, 'H' (0x48) and 'i' (0x69) give 0x4869.
        /// </summary>
        public override int GetHashCode() => (_cls << 8) | _type;

        public static bool operator ==(SensorType a, SensorType b) => a.Equals(b);

        public static bool operator !=(SensorType a, SensorType b) => !a.Equals(b);

        public override string ToString()
        {
            return ToString(_cls) + ToString(_type);
        }

        private string ToString(byte b)
        {
            // Printable ASCII from '!' to '~' is shown as is, and any other byte is shown as two
            // hex digits in angle brackets; for example, byte 0x05 becomes "<05>", and Gateway
            // prints as "*G".
            return b >= 0x21 && b <= 0x7E ? ((char)b).ToString() : $"<{b:X2}>";
        }

        #endregion

        #region Factories

        public SensorDevice CreateDevice()
        {
            // DeviceFactory defaults to SensorDevice.Create<SensorDevice>, so even unregistered
            // kinds get a device. Data and page factories may be unset, so those calls return
            // null.
            return GetFactories().DeviceFactory(this);
        }

        public SensorData CreateData(byte[] payload)
        {
            return GetFactories().DataFactory?.Invoke(payload);
        }

        public DataTemplate DataTemplate => GetFactories().DataTemplate;

        public Page CreatePage()
        {
            return GetFactories().PageFactory?.Invoke();
        }

        /// <summary>
        /// Looks up a key such as "sensorTypeHi" for Internal. When that translation comes back
        /// null, it formats "sensorTypeUnknown" with the two-character code instead.
        /// </summary>
        public string Name => TranslateExtension.Translate($"sensorType{ToString()}", null) ?? string.Format(TranslateExtension.Translate("sensorTypeUnknown"), ToString());

        delegate SensorDevice DeviceFactory(SensorType type);
        delegate SensorData DataFactory(byte[] payload);
        delegate View CellFactory();
        delegate Page PageFactory();

        /// <summary>
        /// Holds one entry per SensorType. The provider constructor fills these fields, and a later
        /// attributed type targeting the same kind and base class overwrites an earlier one.
        /// </summary>
        sealed class Factories
        {
            public DeviceFactory DeviceFactory = SensorDevice.Create<SensorDevice>;
            public DataFactory DataFactory;
            public DataTemplate DataTemplate;
            public PageFactory PageFactory;
        }

        sealed class FactoriesProvider
        {
            public static readonly FactoriesProvider Instance = new FactoriesProvider();

            private Dictionary<SensorType, Factories> map = new Dictionary<SensorType, Factories>();

            private FactoriesProvider()
            {
                // These are open generic method definitions, closed later per discovered type in
                // CreateDelegate.
                var deviceTemplate = typeof(SensorDevice).GetMethod(nameof(SensorDevice.Create));
                var dataTemplate = typeof(SensorData).GetMethod(nameof(SensorData.Create));
                var viewTemplate = typeof(FactoriesProvider).GetMethod(nameof(CreateView));
                var pageTemplate = typeof(FactoriesProvider).GetMethod(nameof(CreatePage));

                foreach (var t in typeof(SensorDevice).Assembly.GetTypes())
                {
                    var attributes = t.GetCustomAttributes(typeof(SensorTypeAttribute), false);
                    if (attributes.Length == 0)
                        continue;

                    // One type may carry several SensorTypeAttribute instances, so its factory is
                    // registered under every kind it lists. Get creates entries as needed.
                    var factories = Array.ConvertAll(attributes, o => Get(((SensorTypeAttribute)o).Type));

                    // Each base-class check is independent. Because GetTypes gives no guaranteed
                    // order, the type enumerated last wins when two of them collide.
                    if (t.IsSubclassOf(typeof(SensorDevice)))
                    {
                        var factory = CreateDelegate<DeviceFactory>(deviceTemplate, t);
                        foreach (var f in factories)
                            f.DeviceFactory = factory;
                    }

                    if (t.IsSubclassOf(typeof(SensorData)))
                    {
                        var factory = CreateDelegate<DataFactory>(dataTemplate, t);
                        foreach (var f in factories)
                            f.DataFactory = factory;
                    }

                    if (t.IsSubclassOf(typeof(View)))
                    {
                        var view = CreateDelegate<CellFactory>(viewTemplate, t);
                        // The template calls the view factory once per cell, so each list row gets
                        // its own view instance inside a new ViewCell.
                        var tpl = new DataTemplate(() => new ViewCell { View = view() });
                        foreach (var f in factories)
                            f.DataTemplate = tpl;
                    }

                    if (t.IsSubclassOf(typeof(Page)))
                    {
                        var factory = CreateDelegate<PageFactory>(pageTemplate, t);
                        foreach (var f in factories)
                            f.PageFactory = factory;
                    }
                }
            }

            public static View CreateView<T>() where T : View, new() => new T();

            public static Page CreatePage<T>() where T : Page, new() => new T();

            /// <summary>
            /// MakeGenericMethod throws if the type breaks the template's constraints, for example
            /// a View without a public parameterless constructor.
            /// </summary>
            private static T CreateDelegate<T>(MethodInfo methodTemplate, Type t) where T : class
            {
                var method = methodTemplate.MakeGenericMethod(t);
                return Delegate.CreateDelegate(typeof(T), method) as T;
            }

            public Factories Get(SensorType type)
            {
                // On a miss, Get stores a new empty Factories entry, so constructor registrations
                // and later lookups share the same instance. Unknown kinds also end up in the map.
                return map.TryGetValue(type, out var value) ? value : (map[type] = new Factories());
            }
        }

        private Factories GetFactories() => FactoriesProvider.Instance.Get(this);

        #endregion

        #region products

        private static readonly Dictionary<SensorType, Guid> s_guids = new Dictionary<SensorType, Guid>
        {
            [Gateway] = Guids.prodGateway,
            [External] = Guids.prodExternalSensor,
            [Internal] = Guids.prodInternalSensor,
            [VarroaKiller] = Guids.prodVarroaKiller,
            [Counter] = Guids.prodCounter,
            [Environment] = Guids.prodEnviroSensor
        };

        /// <summary>
        /// Returns Guid.Empty for any kind outside the six predefined ones.
        /// </summary>
        public Guid DefaultProduct => s_guids.TryGetValue(this, out var ret) ? ret : Guid.Empty;

        #endregion

        #region bt broadcast

        private static readonly Dictionary<string, SensorType> s_localNameMap = new Dictionary<string, SensorType>
        {
            ["Hive Heart OTA"] = SensorType.Internal,
            ["Hive Scale OTA"] = SensorType.External,
        };

        public static SensorType? FromLocalName(string name)
        {
            // Only the two exact, case-sensitive OTA names map to a kind. Any other name returns
            // null, while a null name makes the dictionary lookup throw.
            return s_localNameMap.TryGetValue(name, out var ret) ? (SensorType?) ret : null;
        }

        #endregion
    }
}
