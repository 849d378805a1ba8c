/*
 * Names the IConfigSerializer type that ConfigProperty instantiates for a property. The attribute
 * can sit on the property itself or on the property's type.
 */
using System.Collections.Concurrent;
using System;

namespace MivaRa.Devices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property)]
    public class ConfigSerializerAttribute : Attribute
    {
        private Type _type;

        public ConfigSerializerAttribute(Type type)
        {
            _type = type;
        }

        public Type Type => _type;
    }
}
