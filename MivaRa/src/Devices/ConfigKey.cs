/*
 * Groups the properties bound to one configuration key, packs their values into one byte payload
 * at each property's attribute offset, and reads them back. ConfigMap creates the keys while
 * scanning a type and adds properties one at a time. A key for a derived type starts from copies
 * of its parent key's properties.
 */
using System.Collections.Generic;
using System;

namespace MivaRa.Devices
{
    public class ConfigKey
    {
        private ConfigKeyAttribute _attribute;
        private Type _declaringType;
        private uint _id;
        private ConfigProperty[] _properties = Array.Empty<ConfigProperty>();

        public ConfigKey(ConfigKeyAttribute attribute, Type declaringType, ConfigKey parent = null)
        {
            _attribute = attribute;
            _id = Extensions.StringExtensions.FNV1a(attribute.Name);
            _declaringType = declaringType;

            if (parent != null)
            {
                // Each inherited property is rebound to this key, so later appends to this key
                // leave the parent's array as it was.
                _properties = Array.ConvertAll(parent._properties, p => new ConfigProperty(this, p));
            }
        }

        /// <summary>
        /// Builds a key with no declaring type and no properties.
        /// </summary>
        public ConfigKey(string name, byte? legacyId = default) : this(new ConfigKeyAttribute(name) { LegacyID = legacyId }, null) { }

        public Type DeclaringType => _declaringType;

        public IEnumerable<ConfigProperty> Properties => _properties;

        public string Name => _attribute.Name;

        public uint ID => _id;

        public byte? LegacyID => _attribute.LegacyID;

        public byte[] Serialize(object target)
        {
            var values = Array.ConvertAll(_properties, p => p.Property.GetValue(target));

            var size = new int[_properties.Length];
            var len = 0;
            for (var i = 0; i < _properties.Length; i++)
            {
                size[i] = _properties[i].Serializer.SerializedSize(values[i]);
                // The payload length is the furthest end of any property. An int at offset 0 and a
                // 2-byte string at offset 4 give max(4, 6) = 6.
                len = Math.Max(len, _properties[i].Attribute.Offset + size[i]);
            }

            var payload = new byte[len];
            for (var i = 0; i < _properties.Length; i++)
            {
                _properties[i].Serializer.Serialize(values[i], payload.AsSpan(_properties[i].Attribute.Offset, size[i]));
            }

            return payload;
        }

        public void Deserialize(object target, byte[] data)
        {
            foreach (var p in _properties)
            {
                // Each value is read from its offset to the end of data, so the serializer decides
                // how many bytes it uses. Data shorter than an offset makes AsSpan throw.
                var value = p.Serializer.Deserialize(data.AsSpan(p.Attribute.Offset));
                p.Property.SetValue(target, value);
            }
        }

        internal void AddProperty(ConfigProperty property)
        {
            // Appends by copying into a new array, so an array already handed out by Properties
            // keeps its old contents.
            var arr = new ConfigProperty[_properties.Length + 1];
            _properties.CopyTo(arr, 0);
            arr[_properties.Length] = property;
            _properties = arr;
        }
    }
}
