using DravaVia.Global;
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace DravaVia
{
    /// <summary>
    /// One client per user: the first instance listens on a per-user named pipe and hands each later
    /// start's arguments to the form; a later start sends its arguments there and First is false.
    /// </summary>
    class SingleInstanceController
    {
        private readonly string pipeName = "DravaVia-" + Environment.UserName;

        public bool First { get; }

        public SingleInstanceController(AboutForm form, string[] args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    client.Connect(500);
                    using (var writer = new StreamWriter(client))
                        writer.Write(string.Join("\n", args));
                }
                First = false;
                return;
            }
            catch (TimeoutException)
            {
                First = true;
            }

            new Thread(() =>
            {
                while (true)
                {
                    using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1))
                    {
                        server.WaitForConnection();
                        var handedOver = new StreamReader(server).ReadToEnd().Split('\n');
                        Log.Write("Command line handed over: " + string.Join(" ", handedOver));
                        form.BeginInvoke(new Action(() => form.HandleCommandLine(new DravaViaCommandLine(handedOver))));
                    }
                }
            }) { IsBackground = true, Name = "SingleInstanceController" }.Start();
        }
    }
}
