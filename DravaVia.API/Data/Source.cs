/*
 * Holds an inbound source read from JSON, with its settings kept in a DravaViaSettings object that
 * is seeded from the "settings" key. SetIdentifier and SetSettings send changes keyed by the
 * source's uid.
 */
namespace DravaVia.API.Data {
    using System.Collections.Generic;
    using System.Collections.Specialized;

    /// <summary>
    /// Inbound sources known by the system. 
    /// </summary>
    public class Source : DravaViaDataObject {
        private string _uid;
        private string _identifier;
        private string _label;
        private string _originalname;
        private DravaViaSettings _settings;
        private string _addonIdentifier;

        public string Uid {
            get {
                return _uid;
            }
        }

        public string Identifier {
            get {
                return _identifier;
            }
        }

        public string Label {
            get {
                return _label;
            }
        }

        public string OriginalName {
            get {
                return _originalname;
            }
        }

        public DravaViaSettings Settings {
            get {
                return _settings;
            }
        }

        public string AddonIdentifier {
            get {
                return _addonIdentifier;
            }
        }

        public bool Enabled {
            get {
                // Reads "enabled" from the settings, and gives false when it is unset.
                return Settings.AsBool("enabled", false);
            }
        }

        /// <summary>
        /// Builds a new Source from another source's api and JSON, running all the parsing again.
        /// </summary>
        public Source(Source root) : this(root.api, root.json) { }
        public Source(DravaViaAPI api, JsonObject json) : base(api, json) {
            _uid = StringVal("uid");
            _identifier = StringVal("identifier");
            _label = StringVal("label");
            _originalname = StringVal("original_name");
            _addonIdentifier = StringVal("addon_identifier");
            _settings = new DravaViaSettings("sources", _uid, "uid");
            if (Has("settings")) {
                _settings.SetAllValues(json["settings"] as JsonObject);
            }
        }

        public void SetIdentifier(string id) {
            api.CallApi("sources/setIdentifier", DravaViaAPI.MkArgs("uid", Uid).Put("new_identifier", id), (res) => {
                if (res.ContainsKey("state")) {
                    if ((res["state"]?.ToString() ?? "") == "err") return;
                }
                // The local identifier changes only after the server answers without a state of
                // "err".
                _identifier = id;
            });
        }

        public string SettingsUrl() {
            // A relative path built from the uid.
            return "lines/details/" + this.Uid;
        }

        /// <summary>
        /// Saves the source's settings to the server
        /// </summary>
        /// <param name="settings"></param>
        public void SetSettings(Dictionary<string, object> settings) {
            // Nothing is sent without an api, a uid and at least one setting.
            if (api == null || string.IsNullOrEmpty(Uid) || settings.Count == 0) return;
            NameValueCollection args = DravaViaAPI.MkArgs("uid", Uid);
            foreach (string name in settings.Keys) {
                string sanval = DravaViaSettings.Sanitize(settings[name]);
                // The default given to AsString is sanval plus "1", which can never equal sanval,
                // so whenever AsString falls back to its default the value counts as changed. For
                // example, sanval "5" compared with the default "51" is sent.
                if (sanval != Settings.AsString(name, sanval + "1")) {
                    args.Put("settings[" + name + "]", sanval);
                }
            }
            // args starts with the uid alone, so more than one entry means at least one setting
            // changed; the local Settings are not updated here.
            if (args.Count > 1) {
                api.CallApi("sources/setSettings", args);
            }
        }
    }
}
