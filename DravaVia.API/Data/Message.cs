/*
 * Represents a status message, either read from server JSON or built locally with Make and the
 * chained setters, and sends it with Save or Resolve. Links are kept as pairs of title and URL. A
 * static buffer shared by all Message instances records which type and role pairs were resolved.
 * Because of it, repeated Resolve calls for the same pair send one request until a Save for that
 * pair clears the entry.
 */
namespace DravaVia.API.Data {
    using System;
    using System.Collections.Specialized;
    using System.Collections.Generic;

    /// <summary>
    /// The main class for accessing server status messages: manages the saving and resolving of status messages.
    /// </summary>
    public class Message : DravaViaDataObject {
        private string _type;
        private string _role;
        private bool _sticky;
        private DateTime _created;
        private DateTime _hidden;
        private string _message;
        private string _details;
        private NameValueCollection _links;

        public string Type {
            get {
                return _type;
            }
        }

        public string Role {
            get {
                return _role;
            }
        }

        public bool Sticky {
            get {
                return _sticky;
            }
        }

        public DateTime Created {
            get {
                return _created;
            }
        }

        public DateTime Hidden {
            get {
                return _hidden;
            }
        }

        public string Msg {
            get {
                return _message;
            }
        }

        public string Details {
            get {
                return _details;
            }
        }

        public NameValueCollection Links {
            get {
                return _links;
            }
        }

        /// <summary>
        /// Keys are type + "_" + role; for example, type "x" and role "y" give "x_y".
        /// </summary>
        private static List<string> _resolveBuffer = new List<string>();

        public Message(DravaViaAPI api, JsonObject json) : base(api, json) {
            _links = new NameValueCollection();

            if (json != null) {
                _type = StringVal("type");
                _role = StringVal("role");
                // Only the exact string "1" counts as sticky.
                _sticky = StringVal("sticky") == "1";
                _created = DateTimeVal("created");
                _hidden = DateTimeVal("hidden");
                _message = StringVal("message");
                _details = StringVal("details");

                // Up to four links are read, from the keys link1 to link4.
                addLink("link1");
                addLink("link2");
                addLink("link3");
                addLink("link4");
            }
        }

        private void addLink(string name) {
            if (Has(name)) {
                // The value is split on '|': the first piece becomes the title key and the second
                // the URL, and any further pieces are ignored.
                string[] sp = (StringVal(name)).Split(new char[] { '|' });
                _links.Add(sp[0], sp[1]);
            }
        }

        /// <summary>
        /// Create a message to be saved
        /// Use setter callbacks to customize the message.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="role"></param>
        /// <returns></returns>
        public static Message Make(string type, string role) {
            // Null json skips all parsing, so only the empty links collection and the given type
            // and role are set.
            return new Message(DravaViaAPI.Instance, null) {
                _type = type,
                _role = role,
            };
        }

        public Message setMessage(string message) {
            _message = DravaViaAPI.GetString(message);
            return this;
        }

        public Message setDetails(string details) {
            _details = DravaViaAPI.GetString(details);
            return this;
        }

        public Message setSticky(bool on) {
            _sticky = on;
            return this;
        }

        public Message setLink(string title, string url) {
            _links.Put(DravaViaAPI.GetString(title), url);
            return this;
        }

        public void Save(string datasetUid = "") {
            // Every field is sent, including the dataset uid, which is empty by default.
            var args = DravaViaAPI.MkArgs("type", _type).Put("role", _role).Put("message", _message).Put("details", _details).Put("sticky", _sticky).Put("links", _links).Put("dataset_uid", datasetUid);

            api.CallApi("messages/add", args);

            // Remove a potentially resolved message for type-role-combination
            if (_resolveBuffer.Contains(_type + "_" + _role)) {
                _resolveBuffer.Remove(_type + "_" + _role);
            }
        }

        public void Resolve() {
            // If is resolved, already exit testing
            if (_resolveBuffer.Contains(_type + "_" + _role)) {
                return;
            }

            var args = DravaViaAPI.MkArgs("type", _type).Put("role", _role);
            api.CallApi("messages/resolve", args);
            // The pair is recorded as soon as the request is issued, without waiting for a
            // response.
            _resolveBuffer.Add(_type + "_" + _role);
        }
    }
}
