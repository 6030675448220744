namespace BravaRex.Common
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using BravaRex.Common.Privileges;

    /// <summary>
    /// Reboots Windows. Elsewhere (Mono on Linux) there is no such call and Reboot throws NotSupportedException.
    /// </summary>
    public class SystemMethods : ISystemMethods
    {
        // SHTDN_REASON_FLAG_PLANNED | SHTDN_REASON_MAJOR_APPLICATION | SHTDN_REASON_MINOR_RECONFIG
        private const uint ReasonPlannedReconfiguration = 0x80040004;

        public void Reboot()
        {
            Log.LogInformation("Rebooting the system");
            try
            {
                using (Privilege.ElevatePrivileges(new[] { "SeShutdownPrivilege" }))
                {
                    if (!InitiateSystemShutdownEx(null, null, 0, true, true, ReasonPlannedReconfiguration))
                    {
                        throw new Win32Exception();
                    }
                }
            }
            catch (TypeLoadException e)
            {
                throw new NotSupportedException("This system offers no reboot call", e);
            }
        }

        [DllImport("advapi32.dll", EntryPoint = "InitiateSystemShutdownExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InitiateSystemShutdownEx(string machineName, string message, uint timeout, bool forceAppsClosed, bool rebootAfterShutdown, uint reason);
    }
}
