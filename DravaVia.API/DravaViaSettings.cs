using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;

namespace DravaVia.API
{
    /// <summary>
    /// The settings of one category on the server: "settings" for this client, "sources" and
    /// "addons" for one item each, named by idField = id. Values are kept here; a set is sent to
    /// the server as &lt;category&gt;/set.
    /// </summary>
    public class DravaViaSettings
    {
        private readonly string category;
        private readonly string id;
        private readonly string idField;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private DravaViaAPI? api;

        public event SignalDelegate? Loaded;
        public event SettingChangedDelegate? Changed;

        public DravaViaSettings(string category, string id, string idField)
        {
            this.category = category;
            this.id = id;
            this.idField = idField;
        }

        /// <summary>
        /// With load the values are fetched from &lt;category&gt;/get, then Loaded is raised; without,
        /// the caller sets them (SetAllValues).
        /// </summary>
        public void Init(DravaViaAPI api, bool load = false)
        {
            this.api = api;
            if (!load) return;
            api.CallApi(category + "/get", Args(), (res) =>
            {
                if (res == null || Generics.Get<string>(res, "state", "ok") != "ok") return;
                SetAllValues(Generics.Get<JsonObject?>(res, "settings", null));
                Loaded?.Invoke();
            }, false);
        }

        public void SetAllValues(JsonObject? json)
        {
            lock (values)
            {
                values.Clear();
                if (json == null) return;
                foreach (var name in json.Keys)
                    values[name] = json[name];
            }
        }

        public object? this[string name]
        {
            get
            {
                lock (values)
                    return values.Get(name, null);
            }
            set
            {
                var old = Store(name, value);
                api?.CallApi(category + "/set", Args().Put("name", name).Put("value", Sanitize(value)), false);
                Changed?.Invoke(name, old, value);
            }
        }

        public string AsString(string name, string default_value)
        {
            lock (values)
                return values.ContainsKey(name) ? Sanitize(values[name]) : default_value;
        }

        public bool AsBool(string name, bool default_value)
        {
            var value = AsString(name, "");
            if (value == "") return default_value;
            return value == "1" || value.ToLower() == "true";
        }

        public void RemotelyChangedValue(string name, object? oldValue, object? newValue)
        {
            Store(name, newValue);
            Changed?.Invoke(name, oldValue, newValue);
        }

        /// <summary>
        /// Run once after the first load: the server needs the client's country for number look-ups.
        /// </summary>
        public void EnsureEssentialValues()
        {
            if (AsString("country", "") == "")
                this["country"] = RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }

        /// <summary>
        /// The string that is sent for a value, as Generics.Put writes it: bools "1"/"0", dates
        /// ToDravaViaString, null "".
        /// </summary>
        public static string Sanitize(object? value)
        {
            return new NameValueCollection().Put("value", value)["value"] ?? "";
        }

        private object? Store(string name, object? value)
        {
            lock (values)
            {
                var old = values.Get(name, null);
                values[name] = value;
                return old;
            }
        }

        private NameValueCollection Args()
        {
            return id == "" ? DravaViaAPI.MkArgs() : DravaViaAPI.MkArgs(idField, id);
        }
    }
}
