/*
 * Abstracts a WebSocket client whose open, message, error and close handlers are plain properties,
 * so assigning one replaces any earlier handler; Close takes a numeric status code.
 */
using DravaVia.API.Internal.WebSocket;
using System;

namespace DravaVia.API
{
    public interface IWebSocketClient
    {
        Action<CloseEventArgs> OnClose { get; set; }
        Action<ErrorEventArgs> OnError { get; set; }
        Action<MessageEventArgs> OnMessage { get; set; }
        Action<EventArgs> OnOpen { get; set; }
        void SetProxy(string url);

        void Connect();

        void Close(ushort code);
        void Send(string message);
    }
}
