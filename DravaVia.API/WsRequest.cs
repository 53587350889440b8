using System.Threading;

namespace DravaVia.API
{
    /// <summary>
    /// A request sent over the API's websocket as {"request": {..., "id": N}}; the server's
    /// {"response": {"id": N, ...}} is handed to the callback (see Websocket_OnMessage).
    /// </summary>
    internal class WsRequest
    {
        private static int lastId = 0;
        private readonly JsonObject fields = new JsonObject();
        private ApiCallSuccessDelegate? callback;

        public static WsRequest Make()
        {
            return new WsRequest();
        }

        public WsRequest put(string name, object value)
        {
            fields[name] = value;
            return this;
        }

        public void Send(DravaViaAPI api, ApiCallSuccessDelegate? callback)
        {
            this.callback = callback;
            var id = Interlocked.Increment(ref lastId);
            fields["id"] = id;
            api._requests[id] = this;
            api.websocket.Send(new JsonObject { ["request"] = fields }.ToString());
        }

        public void Resolve(JsonObject response)
        {
            callback?.Invoke(response);
        }
    }
}
