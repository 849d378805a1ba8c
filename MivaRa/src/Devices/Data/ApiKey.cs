/*
 * Wraps a device API key as raw bytes, giving it value equality and a nested serializer that
 * writes those bytes into a configuration buffer. A key is uninitialized when its bytes are null
 * or empty. The shared Uninitialized instance holds a null key.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Xamarin.Forms;
using Xamarin.Essentials;

using Newtonsoft.Json;

using MivaRa.Extensions;
using MivaRa.Devices.Data;

namespace MivaRa.Devices.Data
{
    [ConfigSerializer(typeof(ConfigSerializer))]
    public class ApiKey : IEquatable<ApiKey>
    {
        public static readonly ApiKey Uninitialized = new ApiKey();
        
        private ApiKey() { }

        public ApiKey(byte[] key) => Key = key;

        public ApiKey(string key)
        {
            // If the string cannot be parsed, the FormatException is swallowed and Key stays null,
            // so the object reports IsInitialized as false instead of throwing.
            try {
                Key = key.ToByteArray();
            } catch(System.FormatException) { }
        }

        public byte[] Key { get; }

        public bool IsInitialized => Key != null && Key.Length != 0;

        public string Description => IsInitialized ? Key.ToHexString() : "lblApiKeyUninitialized".Translate();

        public bool Equals(ApiKey other)
        {
            if (other == null)
                return false;

            // Null and zero-length keys both count as uninitialized, so any two such keys compare
            // equal; GetHashCode returns 0 for both to stay consistent.
            if (!IsInitialized)
                return !other.IsInitialized;

            return Key.ArrayEquals(other.Key);
        }

        public override bool Equals(object obj) => Equals(obj as ApiKey);

        public override int GetHashCode() => IsInitialized ? Key.GetArrayHashCode() : 0;

        class ConfigSerializer : IConfigSerializer
        {
            public int SerializedSize(object value)
            {
                // A null key writes zero bytes. Deserializing an empty span yields an empty-array
                // key, which is also uninitialized, so a round trip still compares equal.
                return ((ApiKey)value).Key?.Length ?? 0;
            }

            public void Serialize(object value, Span<byte> buffer)
            {
                if (((ApiKey)value).Key is byte[] key)
                    key.CopyTo(buffer);
            }

            public object Deserialize(ReadOnlySpan<byte> value)
            {
                return new ApiKey(value.ToArray());
            }
        }
    }
}
