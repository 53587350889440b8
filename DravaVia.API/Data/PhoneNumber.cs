/*
 * Holds a phone number from JSON with its optional lookup details, linked contacts and editable
 * notification data. LoadContacts can fetch the contacts later and caches the list. ToString and
 * Avatar take display values from those contacts first, and fall back to the number or to the
 * notification data. SetLookupData sends the given lookup values directly, whereas
 * NotificationData.Save sends only the changed ones.
 */
namespace DravaVia.API.Data {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A received phone number, including detail information, contacts and last-seen data
    /// </summary>
    public class PhoneNumber : DravaViaDataObject {
        protected string _number;
        protected NumberDetails _details;
        /// <summary>
        /// Null means the contacts are not loaded yet; LoadContacts uses this as its cache test.
        /// </summary>
        protected List<Contact> _contacts;
        protected NumberNotificationData _notificationData;

        public string Number {
            get {
                return _number;
            }
        }
        public NumberDetails Details {
            get {
                return _details;
            }
        }

        public List<Contact> Contacts {
            get {
                return _contacts;
            }
        }

        public NumberNotificationData NotificationData {
            get {
                return _notificationData;
            }
        }

        public string Avatar {
            get {
                if (_contacts != null) {
                    foreach (var c in _contacts) {
                        // The first contact in list order with a non-empty avatar wins.
                        if (!String.IsNullOrEmpty(c.Avatar)) return c.Avatar;
                    }
                }
                // The constructor always creates NotificationData, so this fallback always has an
                // object to read.
                return NotificationData.Avatar;
            }
        }

        /// <summary>
        /// simple NULL reference for functions who don't like to use named NULL objects
        /// </summary>
        public static PhoneNumber NULL {
            get { return null; }
        }

        public PhoneNumber(DravaViaAPI api, JsonObject json) : base(api, json) {
            if (json != null) {
                _number = StringVal("number");
                if (Has("details")) {
                    _details = new NumberDetails(api, Child("details"));
                }
                if (Has("contacts")) {
                    _contacts = ListFromJson<Contact>(json["contacts"] as JsonArray);
                }
                if (Has("notificationData")) {
                    // The number passes itself as parent so that Save sends under this number.
                    _notificationData = new NumberNotificationData(api, Child("notificationData"), this);
                }
            }
            // Created empty whenever the JSON has no notification data, including for null json.
            if (_notificationData == null) {
                _notificationData = new NumberNotificationData(api, null, this);
            }
        }

        /// <summary>
        /// With no contacts, or none loaded, the result is the number; one contact gives its
        /// DisplayName, and three contacts give, for example, "123 [3]".
        /// </summary>
        public override string ToString() {
            if (Contacts == null) {
                return Number;
            }
            if (Contacts.Count == 0) {
                return Number;
            }
            if (Contacts.Count == 1) {
                return Contacts[0].DisplayName();
            }
            return Number + " [" + Contacts.Count + "]";
        }

        /// <summary>
        /// Loads and saves associated contacts.
        /// Writes local meh._contacts
        /// </summary>
        /// <param name="ready"></param>
        public void LoadContacts(DataReadyDelegate<List<Contact>> ready) {
            // Has already saved contacts?
            if (_contacts != null) {
                ready(_contacts);
            } else {
                // Nope, query server..
                api.CallApi("numbers/getContacts", DravaViaAPI.MkArgs("number", _number), (res) => {
                    // The fetched list replaces the cache, so later calls are answered without a
                    // server request.
                    _contacts = ListFromJson<Contact>(res["items"] as JsonArray);
                    ready(_contacts);
                });
            }
        }

        /// <summary>
        /// Shows this number in the default browser window
        /// </summary>
        public void ShowInBrowser() {
            api.OpenNumberInfo(this);
        }

        public void SetLookupData(string origin, System.Collections.Specialized.NameValueCollection data) {
            var args = DravaViaAPI.MkArgs("number", Number).Put("origin", origin);
            foreach (string key in data.Keys) {
                // Every given pair is sent without a comparison against current values, and
                // NotificationData is not updated locally.
                args.Put("data[" + key + "]", data[key]);
            }
            api.CallApi("numbers/setLookupData", args);
        }
    }
}
