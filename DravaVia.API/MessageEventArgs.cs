using System;

namespace DravaVia.API
{
    /// <summary>
    /// One received socket message; Data holds the text form and RawData the received bytes,
    /// flagged by IsText, IsBinary or IsPing.
    /// </summary>
    public class MessageEventArgs : EventArgs {
        /// <summary>
        /// text message
        /// </summary>
        public string? Data { get; set; }
        /// <summary>
        /// is binary.
        /// </summary>
        public bool IsBinary { get; set; }

        /// <summary>
        /// is ping data
        /// </summary>
        public bool IsPing { get; set; }

        /// <summary>
        /// is text message.
        /// </summary>
        public bool IsText { get; set; }

        /// <summary>
        /// get the bytes received from the WebSocket connection.
        /// </summary>
        public byte[]? RawData { get; set; }
    }
}
