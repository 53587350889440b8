namespace DravaVia.API.Data {
    using System.Collections.Specialized;

    /// <summary>
    /// A call known to the server.
    /// </summary>
    public class Call : DravaViaDataObject {
        private string _uid;

        public string Uid {
            get {
                return _uid;
            }
        }

        /// <summary>
        /// The originate metadata (see DravaViaAPI.CreateOriginateMetadata) of a call that is
        /// being started; GetNotificationUrl passes it on.
        /// </summary>
        public NameValueCollection Origin { get; internal set; }

        public Call(DravaViaAPI api, JsonObject json) : base(api, json) {
            _uid = StringVal("uid");
        }
    }
}
