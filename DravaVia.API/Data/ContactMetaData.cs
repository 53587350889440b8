/*
 * Holds one category of a contact's metadata as string key/value pairs and sends only the changed
 * values to the API. The constructor copies each JSON entry into both a working dictionary and a
 * snapshot of saved values. The indexer edits the working copy, and Save compares the working copy
 * against the snapshot to build the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;

namespace DravaVia.API.Data {
    public class ContactMetaData : DravaViaDataObject {

        private string category;
        private Contact parent = null;

        private Dictionary<string, string> _saved = new Dictionary<string, string>();
        private Dictionary<string, string> _data = new Dictionary<string, string>();

        internal ContactMetaData(DravaViaAPI api, JsonObject json, string category, Contact parent) : base(api, json) {
            if (json != null) {
                foreach (string key in json.Keys) {
                    _data.Set(key, json[key].ToString());
                    _saved.Set(key, json[key].ToString());
                }
            }
            this.parent = parent;
            this.category = category;
        }

        public string[] Keys {
            get {
                return _data.Keys.ToArray();
            }
        }

        public string this[string index] {
            get {
                return _data.Get(index, "");
            }
            set {
                _data[index] = value;
            }
        }

        public string Get(string name, string default_value) {
            // Unlike the indexer, this separates a missing key from a stored value and returns the
            // caller's default for a missing key.
            if (!_data.ContainsKey(name)) return default_value;
            return this[name];
        }

        public void Save() {
            // Without a parent that has a uid, there is nothing to attach the metadata to, so Save
            // does nothing.
            if (this.parent == null || string.IsNullOrEmpty(this.parent.Uid)) return;
            NameValueCollection args = DravaViaAPI.MkArgs("uid", this.parent.Uid).Put("category",this.category);
            foreach (string k in _data.Keys) {
                // Keys whose working value equals the snapshot are skipped, so only new or changed
                // entries are sent; e.g. saved {a:1,b:2} and data {a:1,b:3,c:4} send data[b]=3 and
                // data[c]=4.
                if (_saved.ContainsKey(k) && _saved.Get(k,"asdlfkhsalkdjfhksadfhksajdfhklsajdfhklsajdfhlaksjdfhlkasjdfh") == _data[k]) continue;
                args["data["+k+"]"] = _data[k];
            }
            if (args.Count < 3) return; // 2 is uid&category
            api.CallApi("contacts/addmetadata", args, false);
        }

    }

}
