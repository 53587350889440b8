/*
 * Holds editable lookup data for a phone number as a map of strings, plus a snapshot of the values
 * last loaded or sent. The named properties read and write fixed keys in the map and read "" when
 * a key is unset. Save compares the map with the snapshot and sends only new or changed keys for
 * the parent's number. It then takes the map as the new snapshot.
 */
namespace DravaVia.API.Data {
    using System.Linq;
    using System.Collections.Generic;

    public class NumberNotificationData : DravaViaDataObject {
        /// <summary>
        /// Supplies the number used by Save; with no parent, Save does nothing.
        /// </summary>
        private PhoneNumber parent;
        private Dictionary<string, string> _saved = new Dictionary<string, string>();
        /// <summary>
        /// _data holds the current values and _saved the values last loaded or sent.
        /// </summary>
        private Dictionary<string, string> _data = new Dictionary<string, string>();

        public NumberNotificationData(DravaViaAPI api, JsonObject json, PhoneNumber parent) : base(api, json) {
            if (json != null) {
                foreach (var key in json.Keys) {
                    _data.Set(key, json[key].ToString());
                    _saved.Set(key, json[key].ToString());
                }
            }
            this.parent = parent;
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

        public string Name {
            get {
                return _data.Get("name", "");
            }
            set {
                _data["name"] = value;
            }
        }
        public string Address1 {
            get {
                return _data.Get("address1", "");
            }
            set {
                _data["address1"] = value;
            }
        }
        public string Address2 {
            get {
                return _data.Get("address2", "");
            }
            set {
                _data["address2"] = value;
            }
        }
        public string Zip {
            get {
                return _data.Get("zip", "");
            }
            set {
                _data["zip"] = value;
            }
        }
        public string City {
            get {
                return _data.Get("city", "");
            }
            set {
                _data["city"] = value;
            }
        }
        public string Country {
            get {
                return _data.Get("country", "");
            }
            set {
                _data["country"] = value;
            }
        }
        public string Description {
            get {
                return _data.Get("description", "");
            }
            set {
                _data["description"] = value;
            }
        }
        public string Avatar {
            get {
                return _data.Get("avatar", "");
            }
            set {
                _data["avatar"] = value;
            }
        }

        public string Get(string name, string default_value) {
            if (!_data.ContainsKey(name)) {
                return default_value;
            }
            return this[name];
        }

        /// <summary>
        /// Saves the updated notification data to the server
        /// </summary>
        public void Save(string origin) {
            if (parent == null) { return; }
            var args = DravaViaAPI.MkArgs("number", parent.Number).Put("origin", origin);

            foreach (var key in _data.Keys) {
                // A key counts as changed when it is missing from _saved or its value differs. For
                // example, saved {name: "A"} with data {name: "B", city: "C"} sends both
                // data[name] and data[city].
                if (!_saved.ContainsKey(key) || _saved.Get(key, "asdlfkhsalkdjfhksadfhksajdfhklsajdfhklsajdfhlaksjdfhlkasjdfh") != _data[key]) {
                    args["data[" + key + "]"] = _data[key];
                }
            }

            // The number and origin make two entries, so fewer than three means no key changed and
            // no request is sent.
            if (args.Count < 3) {
                return;
            }

            // What is sent becomes the saved state that the next Save compares with.
            api.CallApi("numbers/setLookupData", args);
            foreach (var key in _data.Keys) {
                _saved.Set(key, _data[key]);
            }
        }
    }
}
