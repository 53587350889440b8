/*
 * Holds one contact parsed from a server JSON object and offers calls that read or change that
 * contact on the server. The constructor copies fields through the base class helpers, so missing
 * keys become empty strings and a missing numbers list stays null. DisplayName and DisplayAddress
 * build display text from those fields, falling back step by step. LoadNumbers and LoadImage fetch
 * extra data and hand it to a callback, while AssignNumber, SetAvatar and SetMetadata send changes
 * keyed by the contact's uid.
 */
namespace DravaVia.API.Data {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.IO;

    public class Contact : DravaViaDataObject {
        protected string _uid;
        protected string _name;
        protected string _company;
        /// <summary>
        /// Stays at the enum's default value when the JSON has no "type" key.
        /// </summary>
        protected ContactType _type;
        protected string _address1;
        protected string _address2;
        protected string _zip;
        protected string _city;
        protected string _country;
        /// <summary>
        /// Null means the numbers are not loaded yet; LoadNumbers uses this as its cache test.
        /// </summary>
        protected List<PhoneNumber> _numbers;
        protected bool _hasAvatar;
        protected string _avatar;

        #region Properties
        public string Uid {
            get {
                return _uid;
            }
        }

        public string Name {
            get {
                return _name;
            }
        }

        public string Company {
            get {
                return _company;
            }
        }

        public ContactType Type {
            get {
                return _type;
            }
        }

        public string Address1 {
            get {
                return _address1;
            }
        }

        public string Address2 {
            get {
                return _address2;
            }
        }

        public string Zip {
            get {
                return _zip;
            }
        }

        public string City {
            get {
                return _city;
            }
        }

        public string Country {
            get {
                return _country;
            }
        }

        public List<PhoneNumber> Numbers {
            get {
                return _numbers;
            }
        }

        public bool HasAvatar {
            get {
                return _hasAvatar;
            }
        }

        public string Avatar {
            get {
                return _avatar;
            }
        }
        #endregion




        /// <summary>
        /// With null json no field is read, so the strings stay null rather than empty; DisplayName
        /// copes with this because it tests with IsNullOrEmpty.
        /// </summary>
        public Contact(DravaViaAPI api, JsonObject json) : base(api, json) {
            if (json != null) {
                _uid = StringVal("uid");
                _name = StringVal("name");
                _company = StringVal("company");

                if (Has("type")) {
                    // The server value is upper-cased before it is matched against enum member
                    // names, so "company" maps to COMPANY; a value with no matching member makes
                    // Enum.Parse throw out of the constructor.
                    _type = (ContactType)Enum.Parse(typeof(ContactType), StringVal("type").ToUpper());
                }

                _address1 = StringVal("address1");
                _address2 = StringVal("address2");
                _zip = StringVal("zip");
                _city = StringVal("city");
                _country = StringVal("country");

                if (Has("numbers")) {
                    // Left null when the key is absent so LoadNumbers knows the numbers must still
                    // be fetched.
                    _numbers = ListFromJson<PhoneNumber>(json["numbers"] as JsonArray);
                }

                // Has returns false for a key that is present with a null value, so a null avatar
                // counts as no avatar.
                _hasAvatar = Has("avatar");
                if (_hasAvatar) {
                    _avatar = StringVal("avatar");
                }
            }
        }

        /// <summary>
        /// Returns the name of the contact singled out for easy display
        /// </summary>
        /// <returns></returns>
        public string DisplayName() {
            // For company-contacts check company
            if ((Type == ContactType.COMPANY || Type == ContactType.COMPANY_CONTACT) && !String.IsNullOrEmpty(Company)) {
                // For these two types a non-empty company wins even over a set name; for other
                // types the name comes first and the company is only the second choice.
                return Company;
            }

            // Normal contact logic
            if (!String.IsNullOrEmpty(Name)) {
                return Name;
            } else if (!String.IsNullOrEmpty(Company)) {
                return Company;
            } else {
                // Reached only when name and company are both empty; the address can still be
                // empty, and then the uid is the last fallback.
                string addr = DisplayAddress();
                if (!String.IsNullOrEmpty(addr)) {
                    return addr;
                }
            }
            // Uid can itself be null when the contact was built from null json.
            return Uid;
        }

        public string DisplayAddress() {
            // With an empty default, callers such as DisplayName get an empty string when no
            // address part is set.
            return DisplayAddress("");
        }
        public string DisplayAddress(string def) {
            List<string> l = new List<string>();
            if (!String.IsNullOrEmpty(_address1)) {
                l.Add(_address1);
            }
            if (!String.IsNullOrEmpty(_address2)) {
                l.Add(_address2);
            }
            // Zip and city are joined by a space and trimmed, so a lone zip "1010" gives "1010",
            // and when both are empty nothing is added.
            if (!String.IsNullOrEmpty((_zip + " " + _city).Trim())) {
                l.Add((_zip + " " + _city).Trim());
            }
            // Example: address1 "Main 1", an empty address2, zip "1010" and city "X" give "Main 1,
            // 1010 X".
            var t = String.Join(", ", l.ToArray());
            if (!String.IsNullOrEmpty(t)) {
                return t;
            }
            return def;
        }

        /// <summary>
        /// Loads and saves the image to a local file for use
        /// </summary>
        /// <param name="ready"></param>
        public void LoadImage(FileReadyDelegate ready) {
            // Both the server path and the local file name contain the uid; the callback logs the
            // returned path before it hands it to ready.
            api.DownloadFile("contacts/getImage?uid=" + _uid, "contact_" + _uid + ".png", (filepath) => {
                api.RaiseLog("GetImage: " + filepath);
                ready(filepath);
            }, true);
        }

        /// <summary>
        /// Loads all associated contact-numbers.
        /// Writes meh.Numbers
        /// </summary>
        /// <param name="ready"></param>
        public void LoadNumbers(DataReadyDelegate<List<PhoneNumber>> ready) {
            // Already have numbers?
            if (_numbers != null) {
                // The cached list is handed back as it is, so every caller gets the same list
                // object.
                ready(_numbers);
            } else { // Load numbers from API
                api.CallApi("contacts/getNumbers", DravaViaAPI.MkArgs("uid", _uid), (res) => {
                    // The fetched list replaces the cache, so later calls are answered without a
                    // server request.
                    _numbers = ListFromJson<PhoneNumber>(res["items"] as JsonArray);
                    ready(_numbers);
                });
            }
        }

        /// <summary>
        /// Shows the contact in the default browser
        /// </summary>
        public void ShowInBrowser() {
            api.OpenContact(this);
        }

        public void AssignNumber(string number, string role) {
            AssignNumber(number, role, null);
        }
        public void AssignNumber(string number, string role, DataReadyDelegate<PhoneNumber> onready) {
            // On an empty uid or number nothing is sent and onready is never called.
            if (String.IsNullOrEmpty(_uid) || String.IsNullOrEmpty(number)) return;
            api.CallApi("contacts/assignNumber", DravaViaAPI.MkArgs("uid", _uid).Put("number", number).Put("role", role), (res) => {
                // Without a callback the response is ignored, and a state of "err" also ends here
                // silently, so onready runs only for a successful response.
                if (onready == null) return;
                if (res.ContainsKey("state")) {
                    if ((res["state"]?.ToString() ?? "") == "err") return;
                }
                // The response object itself is parsed as the assigned number.
                onready(new PhoneNumber(api, res));
            });
        }

        public void SetAvatar(string filename, bool delete_after_upload = false) {
            // A missing file or an empty uid ends the call silently with no upload.
            if (!File.Exists(filename) || String.IsNullOrEmpty(_uid)) {
                return;
            }
            api.UploadFile("contacts/setimage?uid=" + _uid, filename, (result) => {
                // The delete runs inside the upload callback, so the file is kept until the upload
                // has returned.
                if (delete_after_upload) {
                    File.Delete(filename);
                }
            });
        }

        public void SetMetadata(string category, string name, string value) {
            // A missing category is created empty so that the indexer below can be used on it.
            if (!MetaData.ContainsKey(category)) {
                MetaData.Set(category, new MetaData(api, new JsonObject()));
            }
            // The MetaData indexer returns "" for an unknown name, so setting "" on a new name
            // counts as unchanged and nothing is sent.
            if (MetaData[category][name] == value) {
                return;
            }
            // The local copy is changed before the request is issued, and no response is awaited.
            MetaData[category][name] = value;

            var args = DravaViaAPI.MkArgs("uid", Uid)
                .Put("category", category)
                .Put("data[" + name + "]", value);

            api.CallApi("contacts/addmetadata", args);
        }
    }
}
