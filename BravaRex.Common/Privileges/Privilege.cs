namespace BravaRex.Common.Privileges
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Enables privileges of the process token while the object lives. Uses are counted per privilege, so nested and
    /// concurrent uses keep a privilege on until the last one ends, and one that was on before stays on. Where the
    /// Windows token API is missing (Mono on Linux) nothing is enabled and IsElevated is false.
    /// </summary>
    public sealed class Privilege : IDisposable
    {
        private const uint TokenAdjustPrivileges = 0x20;
        private const uint TokenQuery = 0x8;
        private const uint SePrivilegeEnabled = 0x2;

        private static readonly Dictionary<string, int> Uses = new Dictionary<string, int>();
        private static readonly HashSet<string> On = new HashSet<string>();
        private static readonly HashSet<string> TurnedOn = new HashSet<string>();

        private string[] names;

        private Privilege(string[] names)
        {
            this.names = names;
        }

        /// <summary>
        /// Gets a value indicating whether every privilege asked for is enabled.
        /// </summary>
        public bool IsElevated { get; private set; }

        public static Privilege ElevatePrivileges(string[] privilegeNames)
        {
            Privilege privilege = new Privilege(privilegeNames) { IsElevated = true };
            lock (Uses)
            {
                foreach (string name in privilegeNames)
                {
                    int uses;
                    Uses.TryGetValue(name, out uses);
                    bool wasOn;
                    if (uses == 0 && SetPrivilege(name, true, out wasOn))
                    {
                        On.Add(name);
                        if (!wasOn)
                        {
                            TurnedOn.Add(name);
                        }
                    }

                    Uses[name] = uses + 1;
                    privilege.IsElevated &= On.Contains(name);
                }
            }

            return privilege;
        }

        public void Dispose()
        {
            lock (Uses)
            {
                foreach (string name in this.names ?? new string[0])
                {
                    if (--Uses[name] == 0)
                    {
                        bool wasOn;
                        if (TurnedOn.Remove(name))
                        {
                            SetPrivilege(name, false, out wasOn);
                        }

                        On.Remove(name);
                    }
                }

                this.names = null;
            }
        }

        private static bool SetPrivilege(string name, bool enable, out bool wasOn)
        {
            wasOn = false;
            IntPtr token;
            try
            {
                if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out token))
                {
                    return false;
                }
            }
            catch (TypeLoadException)
            {
                return false;
            }

            try
            {
                TokenPrivileges state = new TokenPrivileges { Count = 1, Attributes = enable ? SePrivilegeEnabled : 0 };
                TokenPrivileges previous;
                uint length;

                // AdjustTokenPrivileges succeeds with ERROR_NOT_ALL_ASSIGNED where the account lacks the privilege
                if (!LookupPrivilegeValue(null, name, out state.Luid)
                    || !AdjustTokenPrivileges(token, false, ref state, (uint)Marshal.SizeOf(state), out previous, out length)
                    || Marshal.GetLastWin32Error() != 0)
                {
                    Log.LogWarning("Could not set privilege {0}", name);
                    return false;
                }

                // An unchanged privilege is not listed in the previous state
                wasOn = previous.Count == 0 ? enable : (previous.Attributes & SePrivilegeEnabled) != 0;
                return true;
            }
            finally
            {
                CloseHandle(token);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

        [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges newState, uint bufferLength, out TokenPrivileges previousState, out uint returnLength);

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public uint Count;
            public long Luid;
            public uint Attributes;
        }
    }

    /// <summary>
    /// IPrivilege over Privilege, for code that has it injected.
    /// </summary>
    public class ProcessPrivilege : IPrivilege
    {
        public IDisposable Elevate(string[] privileges)
        {
            return Privilege.ElevatePrivileges(privileges);
        }
    }
}
