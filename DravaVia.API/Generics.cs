/*
 * Extension helpers for tolerant get and set on dictionaries and JsonObject, for flattening nested
 * values into form-style NameValueCollection keys, for a fixed date text format, and for parsing a
 * Uri query into a dictionary. The JsonObject getters never throw to the caller. On a missing key
 * or a type mismatch they return the supplied default, and they report mismatches through
 * DravaViaAPI.Instance.RaiseLog when an instance exists. Put calls itself for nested JsonObject
 * and NameValueCollection values to build bracketed key paths, and it formats dates with
 * ToDravaViaString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;

namespace DravaVia.API 
{
    public static class Generics
    {
        /// <summary>
        /// Adds the key or overwrites its value, so a duplicate key does not throw the way
        /// Dictionary.Add would.
        /// </summary>
        public static void Set<TK, TV>(this Dictionary<TK, TV> dictionary, TK key, TV val) {
            if (dictionary.ContainsKey(key)) {
                dictionary[ key ] = val;
            } else {
                dictionary.Add(key, val);
            }
        }

        /// <summary>
        /// Returns def when the key is absent; a null key still throws from ContainsKey.
        /// </summary>
        public static TV Get<TK, TV>(this Dictionary<TK, TV> dictionary, TK key, TV def) {
            if (dictionary.ContainsKey(key)) {
                return dictionary[key];
            } else {
                return def;
            }
        }

        /// <summary>
        /// Creates a nested object under the given name and returns it
        /// </summary>
        public static JsonObject Set(this JsonObject obj, string name) {
            var value = new JsonObject();
            // Any value already stored under name is replaced by the new empty object.
            obj[name] = value;
            return value;
        }

        /// <summary>
        /// Sets a value under the given name and returns the object
        /// </summary>
        public static JsonObject Set(this JsonObject obj, string name, object value) {
            obj[name] = value;
            return obj;
        }

        /// <summary>
        /// Gets value of specified type from managed data or default value if error
        /// </summary>
        public static T Get<T> (this JsonObject obj, string name, T default_value) {
            try {
                if (!obj.ContainsKey(name)) {
                    return default_value;
                } else if (obj[name] is T) {
                    return (T)obj[name];
                } else {
                    // Mismatches under "param" are never logged, and mismatches under "settings"
                    // are silent only when the value's text is "[]".
                    if (DravaViaAPI.Instance != null && name != "param") {
                        if (name != "settings" || (obj[name]?.ToString() ?? "") != "[]") {
                            DravaViaAPI.Instance.RaiseLog("Cannot convert " + obj[name].GetType()?.ToString() + " to " + typeof(T)?.ToString() + ", Name=" + name + ", Value=" + obj[name]?.ToString());
                        }
                    }
                    return default_value;
                }
            } catch {}
            return default_value;
        }

        /// <summary>
        /// C# picks this overload over the generic one when the default is an int. It also accepts
        /// strings and longs whose text parses as an int: "42" gives 42, while the long 5000000000
        /// fails TryParse, is logged and yields default_value.
        /// </summary>
        public static int Get(this JsonObject obj, string name, int default_value) {
            try { 
                if (!obj.ContainsKey(name)) {
                    return default_value;
                } else if (obj[name] is int) {
                    return (int)obj[name];
                } else if ((obj[name] is String || obj[name] is int || obj[name] is long) && int.TryParse(obj[name].ToString(), out int val)) {
                    return val;
                } else {
                    if (DravaViaAPI.Instance != null && name != "param") {
                        if (name != "settings" || (obj[name]?.ToString() ?? "") != "[]") {
                            DravaViaAPI.Instance.RaiseLog("Cannot convert " + obj[name].GetType()?.ToString() + " to int, Name=" + name + ", Value=" + obj[name]?.ToString());
                        }
                    }
                }
            } catch (Exception e) {
                if (DravaViaAPI.Instance != null) {
                    DravaViaAPI.Instance.RaiseLog(e);
                }
            }
            return default_value;
        }
        
        /// <summary>
        /// Flattens nested objects into bracketed form keys, e.g. Put("a", {b:{c:1}}) gives
        /// "a[b][c]=1"; booleans become "1"/"0" and dates use ToDravaViaString.
        /// </summary>
        public static NameValueCollection Put(this NameValueCollection coll, string name, object value) 
        {
            // Turns a bracketed key into a nested path under root. For root "a" and key "x[y]",
            // Split gives "x","y","", Join gives "x][y][", the concatenation is "a[x][y][]", and
            // removing "[]" leaves "a[x][y]".
            Func<string, string, string> attr_name = (root, key) => {
                var sep = key.Split(new char[] {'[', ']'});
                var name = string.Join(@"][", sep);
                return (root + '[' + name + ']').Replace("[]", "");
            };

            // Nested objects recurse once per key with the extended name, so any depth ends in
            // plain scalar entries.
            if (value is JsonObject) {
                foreach (var k in (value as JsonObject).Keys) {
                    coll.Put(attr_name(name, k), (value as JsonObject)[k]);
                }
                return coll;
            } else if (value is NameValueCollection) {
                if (value != null) {
                    foreach (string k in (value as NameValueCollection).Keys) {
                        coll.Put(attr_name(name, k), (value as NameValueCollection)[k]);
                    }
                }
                return coll;
            } else if (value is bool) {
                value = (bool)value ? "1" : "0";
            } else if (value is DateTime) {
                value = ((DateTime)value).ToDravaViaString();
            }
            // Set replaces any earlier value under name instead of appending a second one, and
            // null is stored as an empty string.
            try {
                coll.Set(name, value?.ToString() ?? "");
            } catch {
                coll[name] = value?.ToString() ?? "";
            }
            return coll;
        }

        public static string GetD(this NameValueCollection coll, string name, string default_value) 
        {
            try
            {
                // Compares each key exactly and case-sensitively, so an absent key yields
                // default_value rather than null. A key holding several values returns them
                // comma-joined by Get, and any exception also yields default_value.
                foreach (var coll_key in coll.AllKeys)
                {
                    if (coll_key == name)
                    {
                        return coll.Get(name);
                    }
                }
                return default_value;
            }
            catch { }
            return default_value;
        }

        public static string ToDravaViaString(this DateTime self) {
            // Produces a four-digit year, 24-hour time to whole seconds and a numeric offset such
            // as +02:00, with no fractional seconds. The quoted separators stay literal whatever
            // the culture.
            return self.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz");
        }

        /// <summary>
        /// Keys and values are not URL-decoded, and a part with no '=' maps to an empty value.
        /// </summary>
        public static Dictionary<string, string> QueryParameters(this Uri uri) 
        {
            // A Uri with an empty Query gives an empty dictionary, so the split below never sees
            // an empty string.
            if (uri.Query.Length == 0) {             
                return new Dictionary<string, string>();
            }

            // Repeated keys are joined with commas, e.g. "?a=1&a=2" gives a="1,2"; "=" inside a
            // value, trailing or doubled ones too, is kept by rejoining the split parts.
            return uri.Query.TrimStart('?')
                            .Split(new[] { '&', ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(parameter => parameter.Split(new[] { '=' }))
                            .GroupBy(parts => parts[0], 
                                     parts => parts.Length > 2 ? string.Join("=", parts, 1, parts.Length - 1)
                                                               : parts.Length > 1 ? parts[1]
                                                                                  : "")
                            .ToDictionary(grouping => grouping.Key,
                                          grouping => string.Join(",", grouping));
        }        
    }
}
