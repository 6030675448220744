/*
 * Sends mailbox commands by writing a serialized 64-bit command to MSR 0x150 through the injected
 * MSR service and reading the 64-bit result back from the same register. SubmitMailboxCommand
 * brackets that write and read with WaitForReadyBusyBit, which lazily starts a background thread
 * that polls bit 63 of the register and hands the Ready/Busy state to the waiter through Monitor
 * Pulse and Wait on this instance. The instance itself is the one lock shared by submission, the
 * graphics notification, the wait and the poller; Monitor.Wait releases it fully even when it is
 * held re-entrantly, which is what lets the poller run during a submission. WriteMailbox also
 * sends the command to the driver through DeviceIoControl for an operating-point write, and public
 * calls report failure as DriverAccessException.
 */
using System;
using System.Linq;
using System.Text;
using BravaRex.Common;
using System.Threading;
using BravaRex.Common.Privileges;

namespace BravaRex.HardwareServices
{
    public class OcMailboxService : IOcMailboxService
    {
        /// <summary>
        /// Passed to DriverHelpers.CreateCode to build the control code for the graphics
        /// notification call.
        /// </summary>
        private const uint OcMailBoxIoctl = 0x917;
        /// <summary>
        /// MSR address used for the command write, the result read and the ready/busy poll alike.
        /// </summary>
        private const uint OcMailBoxAddress = 0x150;
        /// <summary>
        /// Milliseconds for each Monitor.Wait in WaitForReadyBusyBit; with up to two waits, one
        /// wait for readiness can take about 10 seconds, and each submission waits twice.
        /// </summary>
        private const int ReadyBusyBitWaitTimeout = 5000;
        /// <summary>
        /// Milliseconds the poller sleeps between consecutive register reads.
        /// </summary>
        private const int ReadyBusyPollThreadSleepDuration = 40;

        /// <summary>
        /// Used only by NotifyGraphicsChangeToDriver for its DeviceIoControl call.
        /// </summary>
        private IDriverWrapper biosDriver;
        private IMsrService msrService;

        /// <summary>
        /// Last state stored by the poller; read and written only inside lock(this). Its default
        /// value is Ready, because Ready is 0.
        /// </summary>
        private ReadyBusyBit readyBusyBit;

        /// <summary>
        /// Created on the first wait and set back to null when the poller ends on an exception, so
        /// the next wait starts a fresh thread.
        /// </summary>
        private Thread readyBusyBitPollThread;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="driver">Driver context.  Must not be null.</param>
        /// <param name="service">Ref service.  Must not be null.</param>
        public OcMailboxService(IDriverWrapper driver, IMsrService service)
        {
            biosDriver = driver;
            msrService = service;
        }

        /// <summary>
        /// Reads the mailbox command requested.  Will place a lock until the read is complete.
        /// </summary>
        public uint ReadMailbox(MailboxData command)
        {
            // Stays NotReady unless SubmitMailboxCommand hands back a result.
            MailboxReturn mrValue = new MailboxReturn { Data = 0, CompletionCode = (byte) MailboxCompletionCode.NotReady };

            Log.LogInformation("Reading mailbox command {0}, Param1 {1}, Param2 {2} ", command.Command, command.Param1, command.Param2);

            try
            {
                string[] requiredPrivileges = new[] { "SeSystemEnvironmentPrivilege" };
                Log.LogInformation("About to elevate privileges prior to MSR Write");

                using (Privilege privilege = Privilege.ElevatePrivileges(requiredPrivileges))
                {
                    // Serializes the command struct and takes its first 8 bytes as the 64-bit
                    // value written to the MSR; BitConverter reads them in the machine's byte
                    // order.
                    ulong rawSubmitCommand = BitConverter.ToUInt64(StructSerializer.RawSerialize(command), 0);
                    mrValue = SubmitMailboxCommand(rawSubmitCommand);
                    // SubmitMailboxCommand logs and swallows its own errors and returns either the
                    // NotReady default or the failing code, so this check is what turns a failed
                    // read into an exception.
                    if (mrValue.CompletionCode != (uint)MailboxCompletionCode.Pass)
                    {
                        throw new DriverAccessException("OC_MAILBOX read did not complete successfully");
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, including the one thrown just above, is logged and rewrapped, so
                // callers get a DriverAccessException with the cause as inner exception.
                Log.LogError(e, string.Format("Exception reading OC_MAILBOX Command {0}, Param1 {1}, Param2 {2} ", command.Command, command.Param1, command.Param2));
                throw new DriverAccessException(
                    string.Format("Exception reading OC_MAILBOX from driver Command {0}, Param1 {1}, Param2 {2} ", command.Command, command.Param1, command.Param2), e);
            }

            // Only the data word is returned; by this point the completion code is Pass.
            return mrValue.Data;
        }

        /// <summary>
        /// Writes the requested command. Will place a lock until the read is complete.
        /// </summary>
        /// <param name="command">Command to write. Must not be null</param>
        /// <returns>The response code.</returns>
        public uint WriteMailbox(MailboxData command)
        {
            MailboxReturn mrValue = new MailboxReturn { Data = 0, CompletionCode = (byte)MailboxCompletionCode.NotReady };
            Log.LogInformation("OC_MAILBOX Write for Command {0}, Param1 {1}, Param2 {2}, Value {3} ", command.Command, command.Param1, command.Param2, command.Data);

            try
            {
                ulong rawSubmitCommand = BitConverter.ToUInt64(StructSerializer.RawSerialize(command), 0);

                // Unlike ReadMailbox, a non-Pass result does not throw here; the completion code
                // is handed back to the caller at the end.
                mrValue = SubmitMailboxCommand(rawSubmitCommand);

                // Tell graphics driver to dynamically change frequency
                if (command.Command == (uint)OcMailBoxCommand.GetSetOperatingPointCommand && command.Param1 == (uint)OcMailBoxSubCommands.WriteOcMailBoxCr)
                {
                    Log.LogInformation("Notifying graphics driver of GT domain change via IOCTL call");
                    // Runs after the mailbox submission whatever its completion code, and only for
                    // the operating-point command with the write sub-command; the returned
                    // MailboxReturn is discarded.
                    NotifyGraphicsChangeToDriver(command);
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, string.Format("Exception writing to OC_MAILBOX from driver. Command {0}, Param1 {1}, Param2 {2} ", command.Command, command.Param1, command.Param2));
                
                throw new DriverAccessException(string.Format("Exception writing to OC_MAILBOX from driver. Command {0}, Param1 {1}, Param2 {2} ", command.Command, command.Param1, command.Param2), e);
            }

            // For example, this is the NotReady default when submission failed before the result
            // was read.
            return mrValue.CompletionCode;
        }

        /// <summary>
        /// Performs one mailbox transaction under lock(this): wait for Ready, write the command,
        /// wait for Ready, read and deserialize the result. Any exception inside is logged and
        /// swallowed, so callers decide from the completion code alone.
        /// </summary>
        private MailboxReturn SubmitMailboxCommand(ulong command)
        {
            MailboxReturn mrReturn = new MailboxReturn { Data = 0, CompletionCode = (byte)MailboxCompletionCode.NotReady };

            // Holding the lock across both waits keeps another submission from writing between
            // this write and this read, while the waits still release it to the poller.
            lock (this)
            {
                try
                {
                    string[] requiredPrivileges = new[] { "SeSystemEnvironmentPrivilege" };
                    Log.LogInformation("About to elevate privileges prior to MSR Write");

                    using (Privilege privilege = Privilege.ElevatePrivileges(requiredPrivileges))
                    {
                        Log.LogInformation("Waiting for ready bit");
                        // Blocks until the poller reports bit 63 clear, or throws after both timed
                        // waits, which the catch below turns into the NotReady default.
                        WaitForReadyBusyBit();

                        Log.LogInformation("Ready bit notification received. Begin MSR command write");
                        // Any non-zero return from the MSR write counts as failure.
                        uint returnValue = msrService.WriteRawMsr(OcMailBoxAddress, command);
                        if (returnValue != 0)
                        {
                            Log.LogError("OC_MAILBOX command write to driver failed.");
                            throw new DriverAccessException("OC_MAILBOX command write failed");
                        }

                        Log.LogInformation("Waiting for ready bit");
                        // The second wait gives the mailbox time to finish the command before its
                        // result is read.
                        WaitForReadyBusyBit();

                        Log.LogInformation("Ready bit notification received. Begin MSR result read");
                        ulong readReturn = msrService.ReadRawMsr(OcMailBoxAddress);
                        // The 64-bit register value is turned back into bytes and deserialized,
                        // giving the completion code and data.
                        mrReturn = StructSerializer.RawDeserialize<MailboxReturn>(BitConverter.GetBytes(readReturn), 0);

                        Log.LogInformation("Completion code = " + (uint)mrReturn.CompletionCode);
                        Log.LogInformation("Data received = " + mrReturn.Data);

                        // This throw is caught just below, so it only logs; mrReturn already holds
                        // the failing code and is what gets returned.
                        if (mrReturn.CompletionCode != (uint)MailboxCompletionCode.Pass)
                        {
                            throw new DriverAccessException("OC_MAILBOX write did not complete successfully");
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Exception thrown during mailbox command submission");
                }
            }

            return mrReturn;
        }
        
        /// <summary>
        /// Blocks the caller inside lock(this) until the poller reports Ready, starting the poller
        /// on first use. Throws DriverAccessException if the state is still Busy after two timed
        /// waits.
        /// </summary>
        private void WaitForReadyBusyBit()
        {
            lock (this)
            {
                if (readyBusyBitPollThread == null)
                {
                    // Needed because the field's default is Ready (0); without this, the first
                    // check after the wait could pass before the poller ever read the register.
                    readyBusyBit = ReadyBusyBit.Busy;

                    // Background thread, so the process can exit while it is parked in Wait.
                    readyBusyBitPollThread = new Thread(PollReadyBusyBit) { IsBackground = true };
                    Init();
                }

                // The Pulse wakes a poller parked in its untimed Wait after an earlier Ready, so
                // it reads the register again. The Wait then releases the lock, even if
                // SubmitMailboxCommand also holds it, for up to 5000 ms.
                Monitor.Pulse(this);
                Monitor.Wait(this, ReadyBusyBitWaitTimeout);

                // Wait returns on a pulse or on timeout, so the state is checked again, and Busy
                // gets one more timed wait.
                if (readyBusyBit == ReadyBusyBit.Busy)
                {
                    try
                    {
                        Monitor.Wait(this, ReadyBusyBitWaitTimeout);
                    }
                    catch (SynchronizationLockException e)
                    {
                        Log.LogError(e);
                        throw new DriverAccessException("SynchronizationLockException in OcMailboxService waiting for ReadyBusy bit to be set to 0.");
                    }
                    catch (ThreadInterruptedException e)
                    {
                        Log.LogError(e);
                        throw new DriverAccessException("ThreadInterruptedException in OcMailboxService waiting for ReadyBusy bit to be set to 0.");
                    }

                    // Still Busy after the second wait means about 10 seconds have passed, and the
                    // call fails.
                    if (readyBusyBit == ReadyBusyBit.Busy)
                    {
                        throw new DriverAccessException("Timed out in OcMailboxService waiting for ReadyBusy bit to be set to 0.");
                    }
                }
            }
        }

        /// <summary>
        /// Sends the serialized command to the driver through DeviceIoControl, with an output
        /// buffer the size of a MailboxReturn, and returns the deserialized output. A non-zero
        /// status or any other error is logged and rethrown as DriverAccessException.
        /// </summary>
        private MailboxReturn NotifyGraphicsChangeToDriver(MailboxData command)
        {
            Log.LogInformation("About to make call to IOCBios Driver to execute the OC_MAILBOX Gfx change callback.");
            
            var mrReturn = new MailboxReturn { Data = 0, CompletionCode = (byte)MailboxCompletionCode.NotReady };

            // This lock is taken separately from the one in SubmitMailboxCommand, so another
            // thread's submission can run between WriteMailbox's mailbox write and this
            // notification.
            lock (this)
            {
                try
                {
                    string[] requiredPrivileges = new[] { "SeSystemEnvironmentPrivilege" };
                    Log.LogInformation("About to elevate privileges prior to Graphics write callback notification");

                    using (Privilege privilege = Privilege.ElevatePrivileges(requiredPrivileges))
                    {
                        var rawOcMailBoxCommand = DriverHelpers.CreateCode(OcMailBoxIoctl);

                        var ocMailBoxCommandBytes = StructSerializer.RawSerialize(command);
                        var ocMailBoxCommandLength = (uint) ocMailBoxCommandBytes.Length;

                        // A default MailboxReturn only sets the size of the output buffer.
                        var defaultOcMailBoxReturn = new MailboxReturn();
                        var ocMailBoxReturnBytes = StructSerializer.RawSerialize(defaultOcMailBoxReturn);
                        var ocMailBoxReturnLength = (uint) ocMailBoxReturnBytes.Length;
                        
                        long ocMsrCallStatus;
                        uint ioctlReturned = 0;

                        ocMsrCallStatus = biosDriver.DeviceIoControl(
                            rawOcMailBoxCommand, ocMailBoxCommandBytes, ocMailBoxCommandLength,
                            ref ocMailBoxReturnBytes, ocMailBoxReturnLength, ref ioctlReturned, IntPtr.Zero);

                        // Any non-zero DeviceIoControl status counts as failure.
                        if (ocMsrCallStatus != 0)
                        {
                            Log.LogError("Non success returned from driver when attempting to submit OC_MAILBOX command.");
                            throw new DriverAccessException("Driver query failed for submit OC_MAILBOX command.");
                        }

                        defaultOcMailBoxReturn = StructSerializer.RawDeserialize<MailboxReturn>(ocMailBoxReturnBytes, 0);
                        
                        return defaultOcMailBoxReturn;
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e, string.Format("Exception occurred submitting command to OC_MAILBOX from driver. Command: {0}, Param1: {1}, Param2: {2} ",
                        command.Command, command.Param1, command.Param2));
                    throw new DriverAccessException(
                        string.Format("Exception occurred submitting command to OC_MAILBOX from driver. Command: {0}, Param1: {1}, Param2: {2} ",
                            command.Command, command.Param1, command.Param2), e);
                }
            }
        }
        
        /// <summary>
        /// If the thread fails to start, the error is only logged; readyBusyBit stays Busy, so the
        /// waiting caller times out and throws.
        /// </summary>
        private void Init()
        {
            try
            {
                readyBusyBitPollThread.Start();
            }
            catch (ThreadStartException e)
            {
                Log.LogError(e);
            }
            catch (ThreadInterruptedException e)
            {
                Log.LogError(e);
            }
        }
        
        /// <summary>
        /// Loops for the life of the thread: it reads the register and, under the lock, stores bit
        /// 63 as Busy (1) or Ready (0). On Ready it pulses the waiter and parks in an untimed Wait
        /// until the next WaitForReadyBusyBit pulses it, so no polling happens while nobody waits.
        /// On Busy it sleeps 40 ms and reads again.
        /// </summary>
        private void PollReadyBusyBit()
        {
            ulong rawReadMbx = 0;

            try
            {
                string[] requiredPrivileges = new[] { "SeSystemEnvironmentPrivilege" };
                Log.LogInformation("About to elevate privileges prior to MSR Write");

                using (Privilege privilege = Privilege.ElevatePrivileges(requiredPrivileges))
                {
                    while (true)
                    {
                        rawReadMbx = msrService.ReadRawMsr(OcMailBoxAddress);
                        // Keeps only bit 63: a raw value of 0x8000000000000000 gives 1 (Busy), and
                        // 0x0000000000001234 gives 0 (Ready).
                        rawReadMbx = (rawReadMbx >> 63) & 0x1;
                        lock (this)
                        {
                            readyBusyBit = (rawReadMbx == 1) ? ReadyBusyBit.Busy : ReadyBusyBit.Ready;
                            if (readyBusyBit == ReadyBusyBit.Ready)
                            {
                                Monitor.Pulse(this);
                                // The untimed Wait releases the lock, so the waiter can wake and
                                // return.
                                Monitor.Wait(this);
                            }
                        }

                        // Also runs right after the poller is pulsed out of its Wait, so the first
                        // read after a new wait comes 40 ms later.
                        Thread.Sleep(ReadyBusyPollThreadSleepDuration);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including a failed privilege elevation, ends the loop. A caller
                // blocked at that moment is not pulsed, so it returns only when its timed Wait
                // runs out.
                Log.LogError(e, "Exception thrown in working thread while trying to poll the OC_MAILBOX ReadyBust bit.");

                // Polling has ended: the mailbox counts as busy until the next wait starts polling again.
                lock (this)
                {
                    readyBusyBit = ReadyBusyBit.Busy;
                    readyBusyBitPollThread = null;
                }
            }
        }

        /// <summary>
        /// The numeric values equal the raw bit, so 0 is Ready and 1 is Busy.
        /// </summary>
        private enum ReadyBusyBit
        {
            Ready = 0,
            Busy = 1
        }
    }
}
