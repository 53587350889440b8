/*
 * Base class for every data object, holding the API handle and the raw JSON the object was built
 * from. The internal constructor stores both, falling back to DravaViaAPI.Instance when api is
 * null, and then parses the shared "notes" and "metadata" keys. Subclass constructors then read
 * their own fields through the protected helpers, which return a fixed default (empty string,
 * MinValue or a given default) instead of throwing when a key is missing or null. ListFromJson
 * builds child objects through each type's (api, json) constructor, and this is how nested lists
 * such as numbers and contacts are filled.
 */
namespace DravaVia.API.Data {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// All data-objects represented by the Client implement this class.
    /// 
    /// Use T.Deserialize<T>(json) to get an instance of an object initialized with a JsonObject.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public abstract class DravaViaDataObject {
        protected DravaViaAPI api;
        protected JsonObject json;
        protected List<string> notes;
        protected Dictionary<string, MetaData> _metadata;

        public Dictionary<string, MetaData> MetaData {
            get {
                return _metadata;
            }
        }

        public List<string> Notes {
            get {
                return notes;
            }
        }

        /// <summary>
        /// Creates a new instance and fills its properties according to the given JsonObject  
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <returns></returns>
        public static T Deserialize<T>(JsonObject json) where T : DravaViaDataObject, new() {
            // Only api and json are assigned here; constructed does not run, so notes and metadata
            // are not parsed.
            var item = new T();
            item.api = DravaViaAPI.Instance;
            item.json = json;
            return item;
        }

        private DravaViaDataObject() {
        }

        /// <summary>
        /// Uses the given DravaViaAPI and JsonObject to populate values (called by the actual children)
        /// </summary>
        /// <param name="api"></param>
        /// <param name="json"></param>
        internal DravaViaDataObject(DravaViaAPI api, JsonObject json) {
            this.api = (api == null) ? DravaViaAPI.Instance : api;
            this.json = json;
            // The base constructor runs before the subclass constructor body, so MetaData and
            // Notes are ready when subclasses read their own fields.
            constructed();
        }

        /// <summary>
        /// Share function (basic properties)
        /// </summary>
        private void constructed() {
            // The metadata dictionary is created even for null json, so MetaData is never null
            // after this constructor, while notes stays null unless the key is present.
            _metadata = new Dictionary<string, MetaData>();
            if (json != null) {
                if (Has("notes")) {
                    JsonArray sja = json["notes"] as JsonArray;
                    notes = new List<string>();
                    foreach (object o in sja) {
                        if (o != null) {
                            // Null entries are skipped, and each other entry is stored through
                            // ToString.
                            notes.Add(o.ToString());
                        }
                    }
                }

                // Meta data
                var meta = Generics.Get<JsonObject>(json, "metadata", null);
                if (meta != null) {
                    foreach (var category in meta.Keys) {
                        // A category whose value is not a JSON object gives a MetaData built from
                        // null json, which holds no keys.
                        _metadata.Set(category, new MetaData(api, meta[category] as JsonObject));
                    }
                }
            }
        }

        public override string ToString() {
            if (json == null) {
                return "NULL";
            }
            return json.ToString();
        }

        /// <summary>
        /// Each element is passed to T's public (api, json) constructor, and an element that is not
        /// a JSON object arrives as null json. When a construction throws, the error is traced and
        /// that element is left out, so the result can be shorter than the input.
        /// </summary>
        protected List<T> ListFromJson<T>(JsonArray json) {
            List<T> values = new List<T>();
            foreach (object o in json) {
                try {
                    var o_json = o as JsonObject;
                    var val = Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public, null, new object[] { api, o_json }, null);
                    values.Add((T)val);
                } catch (Exception e) {
                    Trace.WriteLine("ListFromJson.Exception: " + e.Message + Environment.NewLine + e.StackTrace);
                }
            }
            return values;
        }

        protected bool Has(string key) {
            try {
                // Any exception, such as the one thrown when json is null, is swallowed and
                // treated as an absent key, so every helper below works on objects built from null
                // json.
                return (json.Keys != null && json.Keys.Contains(key) && json[key] != null);
            } catch { }
            return false;
        }

        protected JsonObject Child(string key) {
            if (!Has(key)) {
                return null;
            }
            return json[key] as JsonObject;
        }

        protected string StringVal(string key) {
            if (!Has(key)) {
                // Missing or null keys read as "" rather than null.
                return "";
            }
            return json[key]?.ToString() ?? "";
        }

        protected int IntVal(string key) {
            if (!Has(key)) {
                // int.MinValue marks a missing key; a value that is present but not an integer
                // makes int.Parse throw.
                return int.MinValue;
            }
            return int.Parse(json[key].ToString());
        }

        protected double DoubleVal(string key) {
            if (!Has(key)) {
                return double.MinValue;
            }
            // double.Parse follows the number format of the current culture.
            return double.Parse(json[key].ToString());
        }

        protected bool BoolVal(string key, bool default_value) {
            if (!Has(key)) {
                return default_value;
            }
            return Generics.Get<bool>(json, key, default_value);
        }

        protected DateTime DateTimeVal(string key) {
            if (!Has(key)) {
                return DateTime.MinValue;
            }
            try {
                // A value that cannot be parsed is traced and read as DateTime.MinValue, the same
                // result as a missing key.
                return DateTime.Parse(json[key].ToString());
            } catch {
                System.Diagnostics.Trace.WriteLine("Unable to parse DateTime for property " + key + ": " + json[key].ToString());
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Reads a string from the nested "nice" object; a missing "nice" object or a missing key
        /// gives "".
        /// </summary>
        public string GetNice(string key) {
            if (!Has("nice")) {
                return "";
            }
            if (!Child("nice").ContainsKey(key)) {
                return "";
            }
            return (Child("nice")[key]?.ToString() ?? "");
        }

        public MetaData GetMetadata(string category) {
            if (!MetaData.ContainsKey(category)) return null;
            return MetaData[category];
        }

        /// <summary>
        /// An unknown category and an unknown name both give default_value.
        /// </summary>
        public string GetMetadata(string category, string name, string default_value) {
            if (!MetaData.ContainsKey(category)) return default_value;
            return MetaData[category].Get(name, default_value);
        }
    }
}
