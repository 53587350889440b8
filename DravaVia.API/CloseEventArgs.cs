using System;

namespace DravaVia.API
{
    /// <summary>
    /// Close details for a socket connection.
    /// </summary>
    public class CloseEventArgs : EventArgs {
        /// <summary>
        /// close code.
        /// </summary>
        public ushort Code { get; set; }

        /// <summary>
        /// close reason.
        /// </summary>
        public string? Reason { get; set; }

        /// <summary>
        /// clean close.
        /// </summary>
        public bool WasClean { get; set; }
    }
}
