/*
 * Holds an add-on's identifier and avatar, read once by StringVal from the "identifier" and
 * "avatar" fields when constructed; the read-only properties only return them, so they never
 * change afterwards.
 */
namespace DravaVia.API.Data {
    /// <summary>
    /// An add-on as the server lists it.
    /// </summary>
    public class Addon : DravaViaDataObject {
        private string _identifier;
        private string _avatar;

        public string Identifier {
            get {
                return _identifier;
            }
        }

        public string Avatar {
            get {
                return _avatar;
            }
        }

        public Addon(DravaViaAPI api, JsonObject json) : base(api, json) {
            _identifier = StringVal("identifier");
            _avatar = StringVal("avatar");
        }
    }
}
