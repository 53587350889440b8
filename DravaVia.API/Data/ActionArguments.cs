namespace DravaVia.API.Data {
    /// <summary>
    /// The arguments that come with an action pushed by the server; ToString gives their JSON.
    /// </summary>
    public class ActionArguments : DravaViaDataObject {
        public ActionArguments(DravaViaAPI api, JsonObject json) : base(api, json) {
        }
    }
}
