/*
 * Represents a user, but takes email, name and uid from the API object rather than from the JSON;
 * with a null API all three stay null.
 */
namespace DravaVia.API.Data
{
    public class User : DravaViaDataObject
    {
        private string _email;
        private string _name;
        protected string _uid;
        public string eMail { get { return _email; } }
        public string Name { get { return _name; } }
        public string Uid { get { return _uid; } }

        public User(DravaViaAPI api, JsonObject json) : base(api, json) {
            if (api != null)
            {
                this._email = api.UserEmail;
                this._name = api.UserName;
                this._uid = api.UserUid;
            }
        }

        /// <summary>
        /// Downloads the avatar for this uid into a file named user_&lt;uid&gt;.png, logs the path
        /// and then passes it to ready.
        /// </summary>
        public void LoadImage(FileReadyDelegate ready)
        {
            api.DownloadFile("downloads/getUserAvatar?uid=" + _uid, "user_" + _uid + ".png", (filepath) =>
            {
                api.RaiseLog("User.GetImage: " + filepath);
                ready(filepath);
            }, true);
        }

    }
}
