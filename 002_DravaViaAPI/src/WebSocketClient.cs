using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DravaVia.API.Internal.WebSocket
{
    /// <summary>
    /// The API's websocket, over System.Net.WebSockets.ClientWebSocket. Connect opens it, raises
    /// OnOpen and reads in the background.
    /// </summary>
    internal class WebSocketClient : IWebSocketClient
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly Uri url;
        private bool closing = false;

        public Action<CloseEventArgs> OnClose { get; set; }
        public Action<ErrorEventArgs> OnError { get; set; }
        public Action<MessageEventArgs> OnMessage { get; set; }
        public Action<EventArgs> OnOpen { get; set; }

        public WebSocketClient(string url)
        {
            this.url = new Uri(url);
        }

        public void SetProxy(string url)
        {
            socket.Options.Proxy = new WebProxy(url);
        }

        public void Connect()
        {
            try
            {
                socket.ConnectAsync(url, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                OnError?.Invoke(new ErrorEventArgs { Exception = ex, Message = ex.Message });
                return;
            }
            OnOpen?.Invoke(EventArgs.Empty);
            Task.Run(Receive);
        }

        public void Send(string message)
        {
            lock (socket)
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Close(ushort code)
        {
            closing = true;
            if (socket.State == WebSocketState.Open)
                socket.CloseOutputAsync((WebSocketCloseStatus)code, "", CancellationToken.None).Wait(5000);
        }

        private async Task Receive()
        {
            var buffer = new byte[8192];
            try
            {
                while (true)
                {
                    var data = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                        data.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        var code = (ushort)(result.CloseStatus ?? WebSocketCloseStatus.Empty);
                        if (socket.State == WebSocketState.CloseReceived)
                            await socket.CloseOutputAsync(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                        OnClose?.Invoke(new CloseEventArgs { Code = code, Reason = result.CloseStatusDescription, WasClean = true });
                        return;
                    }

                    var text = result.MessageType == WebSocketMessageType.Text;
                    var bytes = data.ToArray();
                    OnMessage?.Invoke(new MessageEventArgs
                    {
                        Data = text ? Encoding.UTF8.GetString(bytes) : null,
                        IsText = text,
                        IsBinary = !text,
                        RawData = bytes
                    });
                }
            }
            catch (Exception ex)
            {
                if (closing) return;
                OnError?.Invoke(new ErrorEventArgs { Exception = ex, Message = ex.Message });
            }
        }
    }
}
