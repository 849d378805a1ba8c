/*
 * Marks a public property as part of a named configuration key. It holds the property's byte
 * offset in the payload, an optional legacy byte ID and a default value.
 */
using System;

namespace MivaRa.Devices
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigKeyAttribute :Attribute
    {
        private string _name;
        private int _offset;
        private byte? _legacy;

        private object _default;

        public ConfigKeyAttribute(string name)
        {
            _name = name;
        }

        public string Name => _name;

        public int Offset { get => _offset; set => _offset = value; }

        public bool HasLegacyID => _legacy.HasValue;

        /// <summary>
        /// Exposes the legacy ID as a char and reads 0 when none is set. Setting it keeps only the
        /// char's low byte.
        /// </summary>
        public char Legacy { get => (char) (_legacy ?? 0); set => _legacy = (byte)value; }
        public byte? LegacyID { get => _legacy; set => _legacy = value; }
        public object Default { get => _default; set => _default = value; }

        public IConfigSerializer GetSerializer()
        {
            return null;
        }
    }
}
