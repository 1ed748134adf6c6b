/*
 * Runs the inventory check-in repeatedly on a background thread while the service is hosted.
 * OnStart sets the shared volatile flag and starts the loop, and OnStop clears it. The loop reads
 * that flag between runs and during each one-second wait step.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace DorleRio
{
    /// <summary>
    /// Windows Service that periodically runs the inventory check-in.
    /// </summary>
    public class AssetWindowsService : ServiceBase
    {
        private Thread _worker;
        private volatile bool _running;

        public AssetWindowsService()
        {
            ServiceName = "DorleRio";
        }

        protected override void OnStart(string[] args)
        {
            _running = true;
            _worker = new Thread(Loop) { IsBackground = true };
            _worker.Start();
        }

        protected override void OnStop()
        {
            _running = false;
        }

        /// <summary>
        /// Any exception from a run is logged and swallowed, so one failed check-in does not end
        /// the loop. The configuration is reloaded after every run.
        /// </summary>
        private void Loop()
        {
            while (_running)
            {
                try
                {
                    AssetRunner.RunOnce();
                }
                catch (Exception exc)
                {
                    AssetRunner.Log("Erro no loop: " + exc.Message);
                }

                // Read interval dynamically from fresh config in each cycle
                AssetConfig cfg = AssetRunner.LoadOrInitConfig();
                // Waiting in one-second steps lets a stop take effect within about a second. With
                // interval_sec at 300, the flag is checked 300 times per wait. A zero or negative
                // interval skips the wait entirely.
                for (int i = 0; _running && i < cfg.interval_sec; i++)
                {
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
