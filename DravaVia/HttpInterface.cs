/*
 * Runs a small local HTTP server that reads a JSON body and query parameters, passes the URL path
 * and merged data to the onRequest callback, and writes the callback's JsonObject back as UTF-8
 * JSON with CORS headers. The constructor starts the listener and the request loop at once, so
 * until onRequest is set every request except OPTIONS gets a not_found reply. Stop, Dispose and
 * the finalizer all end the loop and close the listener.
 */
using DravaVia.API;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace DravaVia
{
    class HttpInterface : IDisposable
    {
        /// <summary>
        /// Stop clears this to end the request loop.
        /// </summary>
        private bool runServer = true;
        private HttpListener listener;
        private string serverPrefix;
        /// <summary>
        /// Receives the URL path and request data; returning null makes the reply not_found.
        /// </summary>
        public Func<string, JsonObject, JsonObject> onRequest = null;

        public HttpInterface(string ip = "127.0.0.1", uint port = 8321) {
            serverPrefix = $"http://{ip}:{port}/";
            listener = new HttpListener();
            listener.Prefixes.Add(serverPrefix);
            listener.Start();
            Console.WriteLine("Listening for connections on {0}", serverPrefix);
            // Not awaited: the loop keeps running after the constructor returns, resuming at each
            // await.
            HandleIncomingConnections();
        }

        ~HttpInterface() {
            Dispose();
        }

        public void Dispose() {
            this.Stop();
        }

        /// <summary>
        /// The null check lets Dispose and the finalizer both call this while closing the listener
        /// only once.
        /// </summary>
        public void Stop() {
            if (listener != null) {
                runServer = false;
                listener.Close();
                listener = null;
            }
        }

        async Task HandleIncomingConnections() {
            // Built once and reused for every reply from this loop.
            JsonObject notFoundResponse = ErrResponse("not_found");
            JsonObject okResponse = OkResponse("");

            while (runServer) {
                HttpListenerContext ctx = await listener.GetContextAsync();

                HttpListenerRequest req = ctx.Request;
                HttpListenerResponse resp = ctx.Response;
                try {
                    JsonObject reqData = new JsonObject();
                    using (StreamReader sr = new StreamReader(req.InputStream, req.ContentEncoding)) {
                        String bodyData = sr.ReadToEnd();
                        try {
                            // An empty body, or one that is not a JSON object, leaves reqData
                            // empty instead of failing the request.
                            if (bodyData != "") {
                                reqData = SimpleJson.DeserializeObject<JsonObject>(bodyData);
                            }
                        }
                        catch  {
                            reqData = new JsonObject();
                        }
                    }
                    // Query values fill only keys the body lacks: body {"a":1} with ?a=2&b=3 gives
                    // a=1 and b=3.
                    var params_ = Generics.QueryParameters(req.Url);
                    foreach (string k in params_.Keys) {
                        if (!reqData.ContainsKey(k))
                            reqData[k] = params_[k];
                    }
                    JsonObject resultData = null;
                    // Only the service's own pages may use this interface from a browser.
                    string serviceOrigin = DravaViaAPI.ApiUrl.Replace("/api/", "");
                    string origin = Generics.GetD(req.Headers, "Origin", serviceOrigin);
                    // Preflight OPTIONS requests get a plain success reply without the origin
                    // check or the callback.
                    if (req.HttpMethod.ToLower() == "options") {
                        resultData = okResponse;
                    } else if (onRequest != null && origin == serviceOrigin){
                        resultData = onRequest(req.Url.AbsolutePath, reqData);
                    }
                    // Covers a missing callback, a mismatched origin and a callback that returned
                    // null.
                    if (resultData == null) resultData = notFoundResponse;
                    byte[] encodedResponse = Encoding.UTF8.GetBytes(resultData.ToString());
                    resp.ContentType = "application/json";
                    resp.ContentEncoding = Encoding.UTF8;
                    resp.ContentLength64 = encodedResponse.Length;
                    resp.AddHeader("Access-Control-Allow-Origin", serviceOrigin);
                    resp.AddHeader("Access-Control-Allow-Headers", "*");
                    resp.AddHeader("Access-Control-Allow-Private-Network", "true");
                    await resp.OutputStream.WriteAsync(encodedResponse, 0, encodedResponse.Length);
                    resp.Close();
                } catch {
                    // A failed request or a client gone away ends this request, not the server.
                    resp.Abort();
                }
            }
        }

        /// <summary>
        /// The message key is added only when message is non-empty.
        /// </summary>
        public JsonObject OkResponse(string message = "") {
            var res = new JsonObject();
            res["success"]=true;
            if(message!="")
                res["message"]=message;
            return res;
        }
        public JsonObject ErrResponse(string code) {
            return new JsonObject()
            {
                ["success"] = false,
                ["code"] = code
            };
        }
    }
}
