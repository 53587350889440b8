/*
 * Wraps a websocket-sharp WebSocket behind IWebSocketClient. The constructor subscribes to the
 * library's events once and re-raises each through the settable Action properties, copying the
 * event data into the API's own argument types so callers never touch websocket-sharp types. A
 * handler is read only when its event fires, so one left null just drops that event. The handlers
 * should therefore be set before Connect. The remaining methods pass straight through to the
 * socket.
 */
using System;
using System.Security.Authentication;

namespace DravaVia.API.Internal.WebSocket
{
    /// <summary>
    /// The API's websocket, over websocket-sharp. Connect opens it and raises OnOpen; websocket-sharp
    /// reads in the background and hands pings on as messages with IsPing.
    /// </summary>
    internal class WebSocketClient : IWebSocketClient
    {
        private readonly WebSocketSharp.WebSocket socket;

        public Action<CloseEventArgs> OnClose { get; set; }
        public Action<ErrorEventArgs> OnError { get; set; }
        public Action<MessageEventArgs> OnMessage { get; set; }
        public Action<EventArgs> OnOpen { get; set; }

        public WebSocketClient(string url)
        {
            // EmitOnPing makes websocket-sharp raise OnMessage for pings too, which is how IsPing
            // reaches OnMessage.
            socket = new WebSocketSharp.WebSocket(url) { EmitOnPing = true };
            // Only TLS 1.2 is enabled for wss connections.
            socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            socket.OnOpen += (sender, e) => OnOpen?.Invoke(e);
            socket.OnClose += (sender, e) => OnClose?.Invoke(new CloseEventArgs { Code = e.Code, Reason = e.Reason, WasClean = e.WasClean });
            socket.OnError += (sender, e) => OnError?.Invoke(new ErrorEventArgs { Exception = e.Exception, Message = e.Message });
            socket.OnMessage += (sender, e) => OnMessage?.Invoke(new MessageEventArgs { Data = e.Data, IsBinary = e.IsBinary, IsPing = e.IsPing, IsText = e.IsText, RawData = e.RawData });
        }

        public void SetProxy(string url)
        {
            // The null user name and password give a proxy without credentials.
            socket.SetProxy(url, null, null);
        }

        public void Connect()
        {
            socket.Connect();
        }

        public void Close(ushort code)
        {
            socket.Close(code);
        }

        public void Send(string message)
        {
            socket.Send(message);
        }
    }
}
