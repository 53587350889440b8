/*
 * Carries messages between two processes over a pair of pipe streams, one line of JSON text per
 * message. Init starts a background writer task and a background reader task. Outgoing text goes
 * through two queues, and the prioritized one, used for requests and replies, is drained before
 * the ordinary one, used for events and PING keep-alives. Request adds a pending IpcData to the
 * shared requests list and polls until the reader matches a reply by id and fills its response.
 * Incoming messages with an "event" field go to OnEvent, and unmatched messages with an id go to
 * OnRequest. Replies longer than MAX_PIPE_MESSAGE_SIZE are sent as chunk messages that the reader
 * joins back together.
 */
#pragma warning disable IDE1006

using System;
using System.Diagnostics;

using System.IO.Pipes;
using System.Security.Principal;

using System.Threading.Tasks;
using System.Threading;

using System.IO;
using System.Collections.Generic;

namespace DravaVia.API
{
    public class IpcData
    {
        #region Data structures
        public delegate void OnRequestDelegate( IpcData packet);
        public delegate void OnEventDelegate( string name, JsonObject data);
        #endregion Data structures

        #region Public properties

        /// <summary>
        /// Verbose debug logging
        /// </summary>
        public static bool verbose = false;

        /// <summary>
        /// Incoming request
        /// </summary>
        public JsonObject request = null;

        /// <summary>
        /// Outgoing response for request
        /// </summary>
        public JsonObject response = null;
        #endregion Public properties

        static ulong nid = 0;
        /// <summary>
        /// Requests waiting for a reply. The list is locked on itself both by callers of Request
        /// and by the reader task.
        /// </summary>
        static List<IpcData> requests = new List<IpcData>();

        static public event OnRequestDelegate OnRequest = null;
        static public event OnEventDelegate OnEvent = null;
        /// <summary>
        /// Set by either task when its stream fails. The writer loop stops on it, and only Init
        /// clears it.
        /// </summary>
        static public bool IsBroken = false;

        /// <summary>
        /// Creates a new Random on each call. The result is a random non-negative int as text, used
        /// both for request ids and for chunk ids.
        /// </summary>
        internal static string NextId => new Random().Next().ToString();

        /// <summary>
        /// Writes to the console in verbose mode and otherwise to the Trace listeners.
        /// </summary>
        static void Log(string msg)
        { 
            if (verbose)
            {
                Console.WriteLine( msg );
            }
            else
            {
                Trace.WriteLine( msg );
            }
        }

        /// <summary>
        /// The reader calls this for every message that has an id. The differing defaults "a" and
        /// "b" keep a pending request with no id from matching a reply with no id. On a match the
        /// entry is removed before response is set, and setting response ends the poll in Request.
        /// </summary>
        internal static bool TryMatchResponse(JsonObject json)
        {
            IpcData match = null;
            lock (requests) {
                foreach (var pending in requests) {
                    if (pending.request != null && pending.request.Get("id", "a") == json.Get("id", "b")) {
                        match = pending;
                        break;
                    }
                }
                if (match != null) {
                    requests.Remove( match );
                    match.response = json;
                }
            }
            return match != null;
        }

        const int MAX_PIPE_MESSAGE_SIZE = 5000;
        /// <summary>
        /// Copies the request's id onto json and sets is_response, so the peer's reader treats it
        /// as a reply. A 12000-character reply goes out as chunk messages carrying 5000, 5000 and
        /// 2000 characters, then one more with done set to true and empty data. All of them share
        /// one chunk id.
        /// </summary>
        public void Respond(JsonObject json) 
        {
            json["id"] = request.Get("id", "");
            json["is_response"] = true;
            response = json;

            var msg = response.ToString();
            if (msg.Length <= MAX_PIPE_MESSAGE_SIZE) {
                Send(msg, true);
            } else {
                var chunked = new JsonObject();
                chunked["chunk"] = NextId;
                chunked["done"] = false;
                while (msg.Length > 0) {
                    chunked["data"] = msg.Length > MAX_PIPE_MESSAGE_SIZE ? msg.Substring(0, MAX_PIPE_MESSAGE_SIZE) : msg;
                    msg = msg.Length > MAX_PIPE_MESSAGE_SIZE ? msg.Substring(MAX_PIPE_MESSAGE_SIZE) : "";
                    Send(chunked.ToString(), true);
                }
                chunked["done"] = true;
                chunked["data"] = "";
                Send(chunked.ToString(), true);
            }
        }

        public void RespondOk() {
            var resp = new JsonObject();
            resp["ok"] = true;
            Respond(resp);
        }

        /// <summary>
        /// The text goes under "err", the same key used for same_request_in_progress and for
        /// IpcResponseException codes.
        /// </summary>
        public void RespondErr(string message) {
            var resp = new JsonObject();
            resp["err"] = message;
            Respond(resp);
        }

        /// <summary>
        /// Make an IPC request for the opposite process and wait for the response
        /// </summary>
        public async static Task<JsonObject> Request(JsonObject request, int timeout_seconds)
        {
            // The new request's id is overwritten with each pending request's id in turn before
            // the texts are compared. This way an identical request still in flight is refused
            // instead of being sent twice, and a fresh id is assigned only after the loop.
            var packet = new IpcData() { request = request };
            lock (requests) {
                foreach (var i in requests) {
                    request["id"] = i.request!["id"];
                    if ((i.request?.ToString() ?? "") == request.ToString()) {
                        return new JsonObject() { ["err"] = "same_request_in_progress" };
                    }
                }
                request["id"] = NextId;
                requests.Add( packet );
            }
            // The packet is added to requests before the send, so even a fast reply finds it.
            Send( request.ToString(), true );

            // Polls every 10 ms until the reader fills response; on timeout an empty object is
            // returned, and the entry is removed from requests.
            return await Task.Run( () => {
                var timeout = DateTime.Now.AddSeconds( timeout_seconds );
                while (packet.response == null && DateTime.Now < timeout) {
                    Thread.Sleep( 10 );
                }
                if (packet.response == null) {
                    Log( "Request timed out: " + packet.request?.ToString() );
                    lock (requests) {
                        requests.Remove( packet );
                    }
                }
                // A timeout therefore shows up as an empty object with no "err" key.
                return packet.response != null ? packet.response : new JsonObject();
            });
        }

        #region Static Methods

        /// <summary>
        /// Created by Init and cancelled by Terminate.
        /// </summary>
        internal static CancellationTokenSource? cts;

        /// <summary>
        /// Init can be called again: it tears down the earlier channel first, and that also clears
        /// OnRequest and OnEvent. Handlers must therefore be attached after Init.
        /// </summary>
        public static void Init( PipeStream rec, PipeStream send )
        {
            if (cts != null) {
                Terminate();
            }

            cts = new CancellationTokenSource();
            IsBroken = false;
            receiver = rec;
            sender = send;
            reader = ReaderTask(receiver, cts.Token);
            writer = WriterTask(sender, cts.Token);

            // (When the client has connected to this process), this object is no longer needed
            if (receiver is AnonymousPipeServerStream)
            {
                (receiver as AnonymousPipeServerStream)!.DisposeLocalCopyOfClientHandle();
            }
            if (sender is AnonymousPipeServerStream)
            {
                (sender as AnonymousPipeServerStream)!.DisposeLocalCopyOfClientHandle();
            }
        }

        /// <summary>
        /// Requires an earlier Init because cts is dereferenced unconditionally. Disposing a task
        /// that is still running throws, and the empty catches absorb that.
        /// </summary>
        public static void Terminate()
        {
            cts!.Cancel();
            if (reader != null) {
                try {
                    reader.Dispose();
                } catch {}
            }
            if (writer != null) {
                try {
                    writer.Dispose();
                } catch {}
            }
            if (sender != null) {
                try {
                    sender.Close();
                    sender.Dispose();                
                } catch {}
            }
            if (receiver != null) {
                try {
                    receiver.Close();
                    receiver.Dispose();
                } catch {}
            }
            OnRequest = null;
            OnEvent = null;
        }


        /// <summary>
        /// Both queues are locked on themselves, by Send and by the writer.
        /// </summary>
        static Queue<string> sendQueue = new Queue<string>();
        static Queue<string> priorizedQueue = new Queue<string>();

        /// <summary>
        /// When both queues are empty the loop sleeps 50 ms. Otherwise it takes one message,
        /// prioritized first, writes it as a single line and flushes.
        /// </summary>
        static async Task WriterTask(PipeStream pipeSender, CancellationToken terminate) {
            try {
                var writer = new System.IO.StreamWriter(pipeSender);

                while (!terminate.IsCancellationRequested && !IsBroken) {
                    int count_priorized=0, count=0;
                    lock (priorizedQueue) {
                        count_priorized = priorizedQueue.Count;
                    }
                    lock( sendQueue ) {
                        count = sendQueue.Count;
                    }
                    if (count == 0 && count_priorized == 0) {
                        await Task.Delay( 50 );
                        continue;
                    }

                    string send = "";
                    if (count_priorized > 0) {
                        lock (priorizedQueue) {
                            send = priorizedQueue.Dequeue();
                        }
                    } else {
                        lock (sendQueue) {
                            send = sendQueue.Dequeue();
                        }
                    }                   

                    await writer.WriteLineAsync(send);
                    await writer.FlushAsync();
                    // Blocks until the other end has read the line, so only one message is in
                    // flight at a time. Mono has no pipe drain on Unix; there the flush suffices.
                    try { sender.WaitForPipeDrain(); } catch (PlatformNotSupportedException) { }
                }
            } catch (Exception f) {
                // Any write failure ends this loop and marks the channel broken.
                IsBroken = true;
                Log( "Stream exception in IPC.Writer " + f.Message );
            }
        }

        static async Task ReaderTask(PipeStream pipeReader, CancellationToken terminate) 
        {
            try {
                // Holds partial chunked messages keyed by chunk id; the dictionary is local to
                // this reader.
                var chunks = new Dictionary<string, string>();
                var reader = new System.IO.StreamReader(pipeReader);

                while (!terminate.IsCancellationRequested) {
                    string? rs = await reader.ReadLineAsync();
                    // A null line means the other end has closed. The throw reaches the outer
                    // catch, which sets IsBroken.
                    if (rs == null) {
                        throw new EndOfStreamException();
                    }
                    // When the first six characters repeat right after themselves, as in
                    // {"cmd"{"cmd":..., the first copy is dropped before parsing.
                    if (rs.StartsWith("{\"") && rs.Length >= 12) {
                        if (rs.Substring(0, 6) == rs.Substring(6, 6)) {
                            rs = rs.Substring( 6 );
                        }
                    }
                    try {
                        if (rs == "PING" || rs == "") {
                            continue;
                        }
                        var json = SimpleJson.DeserializeObject<JsonObject>( rs );
                        
                        // Chunk data is appended until a message with done set to true arrives,
                        // and then the joined text is parsed as the real message.
                        var chunk_id = json.Get("chunk", "");
                        if (chunk_id != "") {
                            if (chunks.ContainsKey( chunk_id )) {
                                chunks[chunk_id] += json.Get("data", "");
                            } else {
                                chunks.Add(chunk_id, json.Get("data", ""));
                            }

                            if (!json.Get("done", false)) {
                                continue;
                            } else {
                                json = SimpleJson.DeserializeObject<JsonObject>(chunks[chunk_id]);
                                chunks.Remove( chunk_id );
                            }
                        }

                        // Events are dispatched before any id handling, with data defaulting to an
                        // empty object, and they get no reply.
                        var event_name = json.Get("event", "");
                        if (event_name != "") {
                            if (OnEvent != null) {
                                OnEvent( event_name, json.Get("data", new JsonObject()) );
                            }
                            continue;
                        }

                        // Messages without an id are dropped, and a message that matches a pending
                        // Request completes it.
                        var id = json.Get("id", "");
                        if (id == "") {
                            continue;
                        } else if (TryMatchResponse( json )) {
                            continue;
                        }

                        var request = new IpcData() { request = json };
                        try {
                            // A reply with no pending request, for example after a timeout removed
                            // it, is only logged.
                            if (json.Get("is_response", false)) {
                                Log( "Unexpected Response received, ignoring " + json );
                                continue;
                            }
                            // Handlers run on the reader task, so a slow handler delays every
                            // later incoming message. An IpcResponseException thrown by a handler
                            // becomes an error reply; any other exception is logged by the
                            // enclosing catch.
                            OnRequest?.Invoke( request );
                        } catch (IpcResponseException e) {
                            request.Respond( e.AsResponse() );
                        }
                    }
                    catch (Exception e) {
                        // A parse or handler error affects only this line, and the loop continues.
                        Log( e.Message + " (" + e.Source + ")\n" + e.StackTrace + "\n" + rs );
                    }
                }
            } catch (Exception f) {
                IsBroken = true;
                Log( "Stream exception in IPC.Reader " + f.Message );
            }
        }

        /// <summary>
        /// PING goes on the ordinary queue, so it waits behind any prioritized traffic.
        /// </summary>
        public static void KeepAlive() {
            Send( "PING", false );
        }

        #endregion
        protected static PipeStream? receiver;
        protected static PipeStream? sender;
        protected static Task? reader;
        protected static Task? writer;

        /// <summary>
        /// Only enqueues the message; nothing reaches the pipe until the writer task from Init
        /// picks it up.
        /// </summary>
        protected static void Send( string message, bool priorized = false) {
            if (priorized) {
                lock( priorizedQueue ) {
                    priorizedQueue.Enqueue( message );
                }
            } else {
                lock( sendQueue ) {
                    sendQueue.Enqueue( message );
                }
            }
        }
    }

    public class IpcCommand : IpcData
    {
        #region Public Methods
        public IpcCommand( string cmd ) { 
            request = new JsonObject();
            request["cmd"] = cmd;
        }

        public IpcCommand Put(string name, object value) {
            // A DravaViaDataObject is round-tripped through its ToString text, so it is embedded
            // as a JSON object rather than a string.
            if (value is Data.DravaViaDataObject) { 
                value = SimpleJson.DeserializeObject<JsonObject>(value.ToString());
            }
            request[name] = value;
            return this;
        }

        public async Task<JsonObject> Send(int timeout_seconds) {
            return await IpcData.Request( request, timeout_seconds );
        }

        #endregion
    }

    public class IpcResponse
    {
        #region Public Methods
        /// <summary>
        /// Replaces any response already on the packet with an empty object. Put fills that object,
        /// and Send routes it through Respond, which adds the id and is_response.
        /// </summary>
        public IpcResponse(IpcData packet) {
            this.packet = packet;
            packet.response = new JsonObject();
        }

        public IpcResponse Put(string name, object value) {
            if (value is Data.DravaViaDataObject) { 
                value = SimpleJson.DeserializeObject<JsonObject>(value.ToString());
            }
            packet.response[name] = value;
            return this;
        }

        public void Send() {
            packet.Respond( packet.response );
        }

        #endregion
        private IpcData packet;
    }

    public class IpcEvent : IpcData
    {
        #region Public Methods

        public IpcEvent(string name) {
            this.name = name;
            data = new JsonObject(); 
        }

        public IpcEvent Put(string name, object value) {
            data[name] = value;
            return this;
        }

        public void Trigger() {
            // Sent on the ordinary queue as an object with "event" and "data" fields; the
            // receiving reader hands the data to OnEvent.
            Send( new JsonObject() { ["event"] = this.name, ["data"] = data }.ToString(), false );
        }

        #endregion
        private string name;
        private JsonObject data;
    }

    /// <summary>
    /// Exception useful for throwing custom error message for IPC request
    /// </summary>
    public class IpcResponseException: Exception
    {
        #region Public Methods
        /// <summary>
        /// When thrown from an OnRequest handler, the reader turns it into a reply holding Code
        /// under "err" and Message under "msg".
        /// </summary>
        public IpcResponseException(string code, string message = "") : base(message) {
            Code = code;
        }

        public JsonObject AsResponse() {
            return new JsonObject() { ["err"] = Code, ["msg"] = this.Message };
        }

        public string Code { get; }
        #endregion Public Methods
    }
}
