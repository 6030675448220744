using System;
using System.CodeDom.Compiler;
using System.ServiceProcess;
using System.Threading;
using BravaRex.HardwareServices;
using BravaRex.Common;

namespace BravaRex.HardwareServices.SystemSimulator
{
    /// <summary>
    /// Simulated version of the system methods, instead of rebooting, this will 
    /// unload the simulator driver and stop the service, allowing the next attempt
    /// to load from Intel(R) Extreme Tuning Utility to use the real driver.
    /// </summary>
    public class SimulatedSystemMethods : ISystemMethods
    {
        /// <summary>
        /// This must match the installed service name, or ServiceController fails when Stop is
        /// called.
        /// </summary>
        private const string ServiceIdentifier = "XTU3SERVICE";
        private bool rebooted = false;
        private object synchLock = new object();

        public SimulatedSystemMethods()
        {
        }

        public void Reboot()
        {
            lock (synchLock)
            {
                // The flag is set under the lock, so repeated or concurrent calls queue only one
                // stop. It is never reset, so this instance ignores every later call.
                if (!rebooted)
                {
                    rebooted = true;
                    // Kick off a background thread to safely terminate the service by causing it 
                    // to be stopped and removed, this will clean up the driver
                    ThreadPool.QueueUserWorkItem(x => this.StopServiceProc());
                }
            }
        }

        /// <summary>
        /// Causes the service to be stopped
        /// </summary>
        private void StopServiceProc()
        {
            // This runs on a pool thread, so exceptions must be caught here; an unhandled one
            // would end the process.
            try
            {
                // Wait long enough to send back the driver load request
                Thread.Sleep(3000);

                Log.LogInformation("Simulating System Reboot - Stopping Service");

                // Stop only requests the stop and does not wait for the service to finish
                // stopping.
                using (ServiceController controller = new ServiceController(ServiceIdentifier))
                {
                    controller.Stop();
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception caught while simulating system reboot");
            }
        }
    }
}
