/*
 * Base for ZeroMQ client handlers that share an API reference and a TCP endpoint built from host
 * and port. This class never assigns sock, so a subclass must create it before Start connects it.
 * Stop then disconnects and closes the socket.
 */
using System;
using ZeroMQ;

namespace DravaVia.API
{
    abstract class ZmqHandlerBase
    {
        protected DravaViaAPI api;
        protected ZmqSocket sock;
        protected string host;
        protected int port;

        internal ZmqHandlerBase(DravaViaAPI api, string host, int port)
        {
            this.api = api;
            this.host = host;
            this.port = port;
        }

        /// <summary>
        /// Inits ZMQ Stuff as a Client.
        /// </summary>
        internal abstract void ReInit();

        protected string Endpoint { get { return "tcp://" + host + ":" + port; } }

        internal void Start()
        {
            sock.Connect(Endpoint);
        }
        internal void Stop()
        {
            // Each step is caught on its own, so a failed disconnect still lets Close run, and
            // Stop never throws.
            try
            {
                sock.Disconnect(Endpoint);
            }
            catch (Exception)
            {
                // nothin'
            }
            try
            {
                sock.Close();
            }
            catch
            {
                // nothing
            }
        }
    }
}
