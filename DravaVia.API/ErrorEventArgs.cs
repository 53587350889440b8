using System;

namespace DravaVia.API
{
    /// <summary>
    /// Error details for a socket connection; either field may be null.
    /// </summary>
    public class ErrorEventArgs : EventArgs {

        /// <summary>
        /// exception, if one is known
        /// </summary>
        public Exception? Exception { get; set; }

        /// <summary>
        /// error message
        /// </summary>
        public string? Message { get; set; }
    }
}
