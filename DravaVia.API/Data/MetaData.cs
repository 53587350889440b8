/*
 * Holds one metadata category as a map of strings built from a JSON object's keys, with each value
 * converted by ToString. The indexer reads "" for unknown names and writes only to this local map;
 * Contact.SetMetadata is the shown path that also sends a change to the server.
 */
namespace DravaVia.API.Data {
    using System.Linq;
    using System.Collections.Generic;

    public class MetaData : DravaViaDataObject {
        private Dictionary<string, string> _saved = new Dictionary<string, string>();
        private Dictionary<string, string> _data = new Dictionary<string, string>();

        public MetaData(DravaViaAPI api, JsonObject json) : base(api, json) {
            if (json != null) {
                foreach (var key in json.Keys) {
                    _data.Set(key, json[key].ToString());
                    _saved.Set(key, json[key].ToString());
                }
            }
        }

        public string[] Keys {
            get {
                return _data.Keys.ToArray();
            }
        }

        public string this[string index] {
            get {
                // Unknown names read as "", so Get is needed to tell an absent name apart from an
                // empty value.
                return _data.Get(index, "");
            }
            set {
                _data[index] = value;
            }
        }

        public string Get(string name, string default_value) {
            if (!_data.ContainsKey(name)) {
                return default_value;
            }
            return this[name];
        }
    }
}
