/*
 * Binds one reflected property to a configuration key and picks the serializer that turns its
 * value into bytes at the key's payload offset and back. A serializer named by
 * ConfigSerializerAttribute wins. Otherwise byte arrays, strings and value types have built-in
 * serializers, and the value-type one is created once per type and cached. The copy constructor
 * lets a derived key reuse a property's reflection data and serializer.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System;

namespace MivaRa.Devices
{
    public class ConfigProperty
    {
        private static ConcurrentDictionary<Type, IConfigSerializer> s_valueTypeSerializers = new ConcurrentDictionary<Type, IConfigSerializer>();

        private ConfigKey _key;
        private PropertyInfo _property;
        private ConfigKeyAttribute _attribute;
        private IConfigSerializer _serializer;

        public ConfigProperty(ConfigKey key, PropertyInfo property, ConfigKeyAttribute attribute)
        {
            _key = key;
            _property = property;
            _attribute = attribute;

            var propType = property.PropertyType;

            // An attribute on the property takes precedence over one on the property's type.
            var serializerAttribute = property.GetCustomAttribute<ConfigSerializerAttribute>()
                ?? propType.GetCustomAttribute<ConfigSerializerAttribute>();

            if (serializerAttribute != null)
            {
                // Activator.CreateInstance needs a public parameterless constructor on the named
                // type, and a new instance is made for each property.
                _serializer = (IConfigSerializer)Activator.CreateInstance(serializerAttribute.Type);
            }
            else if (propType == typeof(byte[]))
            {
                _serializer = ByteArraySerializer.Instance;
            }
            else if (propType == typeof(string))
            {
                _serializer = StringSerializer.Instance;
            }
            else if (propType.IsValueType)
            {
                _serializer = GetValueTypeSerializer(propType);
            }
            else
            {
                // Any other reference type has no serializer, so building a ConfigMap for a type
                // with such an attributed property throws.
                throw new NotSupportedException();
            }
        }

        public ConfigProperty(ConfigKey key, ConfigProperty property)
        {
            _key = key;
            _property = property._property;
            _attribute = property._attribute;
            _serializer = property._serializer;
        }

        public ConfigKey Key => _key;

        public PropertyInfo Property => _property;

        public ConfigKeyAttribute Attribute => _attribute;

        public IConfigSerializer Serializer => _serializer;

        public string Name => _property.Name;

        private static IConfigSerializer GetValueTypeSerializer(Type t)
        {
            // Builds the generic serializer for the runtime type, e.g. ValueTypeSerializer<int>
            // for an int property.
            return s_valueTypeSerializers.GetOrAdd(t, a => (IConfigSerializer)Activator.CreateInstance(typeof(ValueTypeSerializer<>).MakeGenericType(a)));
        }

        private sealed class ByteArraySerializer : IConfigSerializer
        {
            public static readonly IConfigSerializer Instance = new ByteArraySerializer();

            public int SerializedSize(object value)
            {
                // A null array counts as zero bytes, and Serialize then writes nothing.
                return ((byte[])value)?.Length ?? 0;
            }

            public void Serialize(object value, Span<byte> buffer)
            {
                var bytes = ((byte[])value);
                if (bytes == null)
                {
                    return;
                }

                bytes.CopyTo(buffer);
            }

            public object Deserialize(ReadOnlySpan<byte> value)
            {
                // Takes every remaining byte, since Deserialize is given the span from the offset
                // to the end of the data.
                return value.ToArray();
            }
        }

        private sealed class StringSerializer : IConfigSerializer
        {
            public static readonly IConfigSerializer Instance = new StringSerializer();
            private Encoding _encoding = Encoding.UTF8;

            public int SerializedSize(object value)
            {
                // The size is the UTF-8 byte count, not the character count: "é" is one char but
                // two bytes.
                return _encoding.GetByteCount((string)value);
            }

            public void Serialize(object value, Span<byte> buffer)
            {
                _encoding.GetBytes((string)value).CopyTo(buffer);
            }

            public object Deserialize(ReadOnlySpan<byte> value)
            {
                return _encoding.GetString(value.ToArray());
            }
        }

        private sealed class ValueTypeSerializer<T> : IConfigSerializer where T : struct
        {
            public int SerializedSize(object value)
            {
                // The fixed marshalled size of T, e.g. 4 for int, whatever the value.
                return System.Runtime.InteropServices.Marshal.SizeOf<T>();
            }

            public void Serialize(object value, Span<byte> buffer)
            {
                T val = (T)value;
                // Writes T's raw in-memory bytes, so the byte order is the machine's own. A buffer
                // smaller than T throws.
                System.Runtime.InteropServices.MemoryMarshal.Write(buffer, ref val);
            }

            public object Deserialize(ReadOnlySpan<byte> value)
            {
                // Reinterprets the leading bytes as T. Fewer bytes than one T leave the cast span
                // empty, and indexing it throws.
                return System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(value)[0];
            }
        }
    }
}
