namespace BravaRex.Common.Privileges
{
    using System;

    /// <summary>
    /// Elevates the process's privileges for the lifetime of the returned object.
    /// </summary>
    public interface IPrivilege
    {
        IDisposable Elevate(string[] privileges);
    }
}
