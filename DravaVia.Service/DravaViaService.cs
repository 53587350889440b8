using DravaVia.Global;
using System.ServiceProcess;

namespace DravaVia.Service
{
    /// <summary>
    /// The Windows service: it writes its start and stop to the log that Program sets; no code
    /// names more work for it.
    /// </summary>
    internal class DravaViaService : ServiceBase
    {
        public DravaViaService()
        {
            ServiceName = Program.ServiceName;
        }

        protected override void OnStart(string[] args)
        {
            Log.Write("Service started");
        }

        protected override void OnStop()
        {
            Log.Write("Service stopped");
        }
    }
}
