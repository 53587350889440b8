/*
 * Holds a note parsed from JSON, together with an optional Contact and Call built from its nested
 * objects. ShowInBrowser opens whichever of the two is present through the API.
 */
namespace DravaVia.API.Data {
    using System;

    /// <summary>
    /// Represents a last-seen call or note
    /// </summary>
    public class Note : DravaViaDataObject {
        private string _body;
        private string _title;
        private string _avatar;
        private string _creator;
        private DateTime _created;
        private DateTime _seen;
        private Contact _contact;
        private Call _call;

        public string Body {
            get {
                return _body;
            }
        }
        public string Title {
            get {
                return _title;
            }
        }
        public DateTime Created {
            get {
                return _created;
            }
        }
        public DateTime Seen {
            get {
                return _seen;
            }
        }
        public Contact Contact {
            get {
                return _contact;
            }
        }
        public Call Call {
            get {
                return _call;
            }
        }
        public string Avatar {
            get {
                return _avatar;
            }
        }
        public string Creator {
            get {
                return _creator;
            }
        }

        public Note(DravaViaAPI api, JsonObject json) : base(api, json) {
            if (json != null) {
                _body = StringVal("body");
                _title = StringVal("title");
                _created = DateTimeVal("created");
                _seen = DateTimeVal("seen");
                // Contact and call stay null when their keys are absent, and ShowInBrowser relies
                // on that.
                if (Has("contact")) {
                    _contact = new Contact(api, Child("contact"));
                }
                if (Has("call")) {
                    _call = new Call(api, Child("call"));
                }
                _creator = StringVal("creator");
                _avatar = StringVal("avatar");
            }
        }

        /// <summary>
        /// Shows the contact or call in the default browser window
        /// </summary>
        public void ShowInBrowser() {
            // A contact takes precedence over a call; when neither is set, nothing happens.
            if (_contact != null) {
                api.OpenContact(_contact);
            } else if (_call != null) {
                api.OpenCall(_call, false);
            }
        }
    }
}
