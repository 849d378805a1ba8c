/*
 * Tags a class with a sensor type built from two characters; a class may carry several, and
 * subclasses don't inherit them.
 */
using System;

namespace MivaRa.Devices
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
    internal class SensorTypeAttribute : Attribute
    {
        public SensorTypeAttribute(char cls, char type)
        {
            this.Type = new SensorType(cls, type);
        }

        public SensorType Type { get; set; }
    }
}
