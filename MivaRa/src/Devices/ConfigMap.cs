/*
 * Builds and caches, per type, the lookup tables from key names, key hashes and property names to
 * the keys and properties declared with ConfigKeyAttribute. A type's map starts from copies of its
 * base type's tables, which are built first through the same cache. It then adds the type's own
 * attributed properties, so building a derived map leaves the base map's tables and keys as they
 * were.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;

namespace MivaRa.Devices
{
    public class ConfigMap
    {
        private SortedDictionary<string, ConfigProperty> _propertyNameMap;
        private SortedDictionary<string, ConfigKey> _keyNameMap;
        private Dictionary<uint, ConfigKey> _fnvMap;
        private Dictionary<char, ConfigKey> _legacyMap;
        private static ConcurrentDictionary<Type, ConfigMap> s_cache = new ConcurrentDictionary<Type, ConfigMap>();


        public static ConfigMap Get(Type t)
        {
            // GetOrAdd may run CreateMap more than once when threads race on a new type, but only
            // one result is stored and returned to all callers.
            return s_cache.GetOrAdd(t, CreateMap);
        }

        private static ConfigMap CreateMap(Type t)
        {
            // Recursion stops at object itself and at types whose base is object. These get empty
            // tables to start from.
            if (t != typeof(object) && t.BaseType != typeof(object))
            {
                return new ConfigMap(t, Get(t.BaseType));
            }

            return new ConfigMap(t);
        }

        private ConfigMap(Type t, ConfigMap baseMap = null)
        {
            if (baseMap == null)
            {
                _propertyNameMap = new SortedDictionary<string, ConfigProperty>();
                _keyNameMap = new SortedDictionary<string, ConfigKey>();
                _fnvMap = new Dictionary<uint, ConfigKey>();
                _legacyMap = new Dictionary<char, ConfigKey>();
            }
            else
            {
                _propertyNameMap = new SortedDictionary<string, ConfigProperty>(baseMap._propertyNameMap);
                _keyNameMap = new SortedDictionary<string, ConfigKey>(baseMap._keyNameMap);
                _fnvMap = new Dictionary<uint, ConfigKey>(baseMap._fnvMap);
                _legacyMap = new Dictionary<char, ConfigKey>(baseMap._legacyMap);
            }

            foreach (var prop in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attr = prop.GetCustomAttribute<ConfigKeyAttribute>(false);
                if (attr != null)
                {
                    ConfigKey key;
                    // A name new to the map gets a fresh key. A name inherited from another type
                    // gets a copy for this type, so adding properties never touches the base map's
                    // key. A name this type already defined reuses its key, so several properties
                    // can share one key.
                    if (!_keyNameMap.TryGetValue(attr.Name, out key))
                    {
                        key = new ConfigKey(attr, t);
                    }
                    else if (key.DeclaringType != t)
                    {
                        key = new ConfigKey(attr, t, key);
                    }

                    _keyNameMap[attr.Name] = key;
                    _fnvMap[key.ID] = key;
                    char legacyId = attr.Legacy;
                    _fnvMap[legacyId] = key;

                    var p = new ConfigProperty(key, prop, attr);

                    key.AddProperty(p);
                    _propertyNameMap[prop.Name] = p;
                }
            }
        }

        public IEnumerable<ConfigProperty> Properties
        {
            get
            {
                // Keys come in the sorted order of their names, each followed by its properties in
                // the order they were added.
                return _keyNameMap.Values.SelectMany(k => k.Properties);
            }
        }

        public bool TryGet(string keyName, out ConfigKey ck)
        {
            return _keyNameMap.TryGetValue(keyName, out ck);
        }
        public bool TryGet(uint fnv, out ConfigKey ck)
        {
            return _fnvMap.TryGetValue(fnv, out ck);
        }
        public bool TryGetProperty(string name, out ConfigProperty cp)
        {
            return _propertyNameMap.TryGetValue(name, out cp);
        }
    }
}
