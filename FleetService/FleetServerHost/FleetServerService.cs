/*
 * Runs the fleet management server as a Windows service and also serves as its command-line
 * installer. With no arguments, FleetServerHandler passes a new instance to ServiceBase.Run.
 * OnStart then subscribes Worker to the server's StartEvent and starts the server, and OnStop
 * stops it; each asks the service control manager for extra time. With "/install" it installs and
 * starts the service, enlarges its event log and sets restart-on-failure recovery through advapi32
 * calls, while "/uninstall" stops the service and then removes it. The unhandled-exception handler
 * logs the error and arms a timer that stops the service one second later.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using FleetCommon;
using FleetServerCore;
using FleetService;
using StringResources;

using Timer = System.Threading.Timer;

namespace FleetServerHost
{
    partial class FleetServerService : ServiceBase
    {
        /// <summary>
        /// Server driven by OnStart and OnStop; OnStop treats a null value as nothing to stop.
        /// </summary>
        private readonly FleetServerCore.ManagementServer instance;
        /// <summary>
        /// Set to RUNNING or ERROR by Worker once the server reports back through StartEvent.
        /// </summary>
        private readonly ServerStartupConfiguration ServiceStatus;
        // Holds the scheduled stop's timer, so it is not collected before it fires.
        private Timer stopTimer;

        /// <summary>
        /// Native service control manager entry points used by ConfigureRecoveryActions; a zero
        /// handle means the open failed.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, int dwAccess);

        [DllImport("advapi32.dll")]
        public static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, int dwDesiredAccess);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code after the call, which
        /// ConfigureRecoveryActions checks for access denied (5).
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ChangeServiceConfig2(IntPtr hService, int dwInfoLevel, [MarshalAs(UnmanagedType.Struct)] ref FailureActionsConfig lpInfo);

        /// <summary>
        /// Called twice: first with a null buffer and size 0 to learn the needed size through
        /// pcbBytesNeeded, then with a buffer of that size.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool QueryServiceConfig2W(IntPtr hService, uint dwInfoLevel, IntPtr lpBuffer, uint cbBufSize, out uint pcbBytesNeeded);

        [DllImport("advapi32.dll")]
        public static extern bool CloseServiceHandle(IntPtr hSCObject);

        [DllImport("kernel32.dll")]
        public static extern int GetLastError();

        /// <summary>
        /// The service name and every message come from the string catalog by numeric id, passed
        /// through unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetResourceString(int id)
        {
            return StringCatalog.rgAPc97tD(id);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnStart(string[] args)
        {
            // Asks the service control manager for ten minutes (600000 ms), so a slow StartLocked
            // is not treated as a hung start.
            RequestAdditionalTime(10 * 60 * 1000); // more seconds for launch
            // Reads the file version from the assembly attribute; indexing [0] throws if the
            // attribute is absent.
            string versionAttribute = ((AssemblyFileVersionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)[0]).Version;
            Log.ServerWrite(LogLevel.INFO, LogType.SERVER, this, GetResourceString(326) + versionAttribute, false, true);

            try
            {
                // Worker is subscribed before StartLocked, so a report raised during that call is
                // not missed.
                instance.StartEvent += Worker;
                instance.StartLocked();
            }
            catch (Exception ex)
            {
                // Logs the inner exception's message when there is one, then rethrows so the
                // service start fails.
                Log.ServerWrite(LogLevel.INFO, LogType.SERVER, this, GetResourceString(386) + (ex.InnerException ?? ex).Message, false, true);
                throw;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Worker(ThreadWorkerClass caller, bool activateNow)
        {
            // Reports with activateNow true change nothing; only the other kind settles the state
            // and stops the service.
            if (activateNow)
            {
                return;
            }
            // A SQLException on the caller gives ERROR; any other exception, or none, gives
            // RUNNING.
            if (!(caller.Exception is SQLException))
            {
                ServiceStatus.SetServiceState(ServiceState.RUNNING);
            } else
            {
                ServiceStatus.SetServiceState(ServiceState.ERROR);
            }
            StopService();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnStop()
        {
            Log.NLog = true;
            string versionAttribute = ((AssemblyFileVersionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)[0]).Version;
            Log.ServerWrite(LogLevel.INFO, LogType.SERVER, this, GetResourceString(442) + versionAttribute, false, true);
            if (instance == null) {
                return;
            }
            // Five more minutes (300000 ms) are requested only once there is an instance to stop.
            RequestAdditionalTime(5 * 60 * 1000); // 5 Minutes to shutdown
            try
            {
                instance.Stop();
            }
            catch (Exception ex)
            {
                // Rethrown after logging, so the stop failure reaches ServiceBase.
                Log.ServerWrite(ex, LogType.SERVER, this, GetResourceString(502));
                throw;
            }
        }

        // We can put a handler here for unhandled errors in our project
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FleetServerUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // Unwraps one level of InnerException for logging; the cast assumes the thrown object
            // is an Exception.
            Log.ServerWrite(((Exception)args.ExceptionObject).InnerException ?? (Exception)args.ExceptionObject, LogType.SERVER, this, GetResourceString(40));

            // The stop is deferred to a timer rather than made here, so this handler returns
            // first.
            ScheduleStop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScheduleStop()
        {
            // Created with no due time, then armed for a single shot: 1000 ms with no period
            // (Timeout.Infinite).
            stopTimer = new Timer(callback: new TimerCallback(StopTimerCallback));
            stopTimer.Change(1000, Timeout.Infinite);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StopTimerCallback(object caller)
        {
            // Goes through ServiceBase.Stop, so OnStop runs just as it does for an outside stop
            // request.
            Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FleetServerHandler(string[] args)
        {
            // Any argument makes this a one-shot command-line run that never enters the service
            // loop.
            if (args.Length > 0)
            {
                // Only the first argument counts, lower-cased, so "/INSTALL" also matches.
                String parameter = args[0].ToLower();

                switch (parameter)
                {
                    // The event log and recovery steps run even when installation failed, because
                    // InstallAndStart catches its own errors.
                    case "/install":
                        InstallAndStart();
                        EnsureEventLogConfigured();
                        ConfigureRecoveryActions();
                        break;
                    case "/uninstall":
                        // The running service is stopped and awaited before the installer removes
                        // it.
                        StopService();
                        UninstallAndStop();
                        break;
                    default:
                        Console.WriteLine(GetResourceString(124));
                        break;
                }
                return;
            }

            // Blocks until the service stops.
            ServiceBase.Run(new FleetServerService());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InstallAndStart()
        {
            using (ProjectInstaller pi = new ProjectInstaller())
            {
                IDictionary mySavedState = new Hashtable();

                // Create an instance of an InstallContext based on the
                // command line parameters.
                try
                {
                    // The process's own command-line arguments become the installer parameters.
                    pi.Context = new InstallContext(null, System.Environment.GetCommandLineArgs());

                    // Add the path of the running executable as the assembly path.
                    pi.Context.Parameters.Add("assemblypath", Process.GetCurrentProcess().MainModule.FileName);

                    // You need to reset the context for each installer

                    foreach (System.Configuration.Install.Installer e in pi.Installers)
                    {
                        // Each child installer gets the same context, so all of them see the
                        // assembly path.
                        e.Context = pi.Context;
                    }

                    pi.Install(mySavedState);
                    // Commit and the start run only when Install succeeds; on failure the catch
                    // rolls back using the same saved state.
                    pi.Commit(mySavedState);
                    // An exception from StartService is also caught below and triggers Rollback,
                    // even after Install and Commit have succeeded.
                    StartService();
                }
                catch (Exception e)
                {
                    // Display information to the user about what went
                    // wrong.
                    Console.WriteLine(e.Message);

                    // This removes all the successfully-installed
                    // production assemblies from the host system.
                    pi.Rollback(mySavedState);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UninstallAndStop()
        {
            using (ProjectInstaller pi = new ProjectInstaller())
            {

                // Create an instance of an InstallContext based on the
                // command line parameters.
                try
                {
                    pi.Context = new InstallContext(null, System.Environment.GetCommandLineArgs());

                    // Add the path of the running executable as the assembly path.
                    pi.Context.Parameters.Add("assemblypath", Process.GetCurrentProcess().MainModule.FileName);

                    // You need to reset the context for each installer

                    foreach (System.Configuration.Install.Installer e in pi.Installers)
                    {
                        e.Context = pi.Context;
                    }

                    // No saved state is passed, and failures are only printed to the console.
                    pi.Uninstall(null);
                }
                catch (Exception e)
                {
                    // Display information to the user about what went
                    // wrong.
                    Console.WriteLine(e.Message);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartService()
        {
            // Resource 0 is used as the service name here, in StopService and in
            // ConfigureRecoveryActions.
            ServiceController sc = new ServiceController(GetResourceString(0));
            try
            {
                // Start is skipped when the service is already running; Start returns without
                // waiting for Running.
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    sc.Start();
                }
            }
            catch (Exception e)
            {
                // Rethrown, so InstallAndStart's catch rolls back the installation.
                Log.ServerWrite(e, LogType.SERVER, typeof(FleetServerService).Name, GetResourceString(272));
                throw;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StopService()
        {
            ServiceController sc = new ServiceController(GetResourceString(0));
            try
            {
                // An already stopped service is left alone, which makes a repeated call harmless.
                if (sc.Status == ServiceControllerStatus.Stopped)
                    return;

                sc.Stop();
                // Waits with no timeout until Stopped; errors are logged and not rethrown, unlike
                // in StartService.
                sc.WaitForStatus(ServiceControllerStatus.Stopped);
            }
            catch (Exception e)
            {
                Log.ServerWrite(e, LogType.SERVER, typeof(FleetServerService).Name, GetResourceString(300));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnsureEventLogConfigured()
        {
            // The log named by resource 550 is only adjusted when it exists; it is never created.
            if (!EventLog.Exists(GetResourceString(550)))
            {
                return;
            }

            EventLog eventLog = new EventLog();
            try
            {
                eventLog.Log = GetResourceString(550);
                // Raised to at least 1024 KB and larger sizes are kept: 512 becomes 1024, 2048
                // stays 2048.
                if (eventLog.MaximumKilobytes < 1024L)
                {
                    eventLog.MaximumKilobytes = 1024L;
                }
                if (eventLog.OverflowAction != OverflowAction.OverwriteAsNeeded)
                {
                    // The retention-days argument of 0 goes with OverwriteAsNeeded.
                    eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
                }
            }
            catch (Exception e)
            {
                Log.ServerWrite(e, LogType.SERVER, typeof(FleetServerService).Name, GetResourceString(576));
            }
            finally
            {
                // Closed on every path, including after a logged failure.
                eventLog.Close();
            }
        }

        /// <summary>
        /// Sequential layout filled from the query buffer by Marshal.PtrToStructure, which needs a
        /// class to fill an existing instance; field order is reset period, reboot message,
        /// command, action count, actions pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class FailureActionsBuffer
        {
            public Int32 ResetPeriod;

            [MarshalAs(UnmanagedType.LPWStr)]
            public String RebootMessage;

            [MarshalAs(UnmanagedType.LPWStr)]
            public String Command;

            public Int32 ActionCount;
            /// <summary>
            /// Points to ActionCount records of 8 bytes each, read by offset in
            /// ConfigureRecoveryActions.
            /// </summary>
            public IntPtr ActionsPointer;
        }

        /// <summary>
        /// One action as read back: a 32-bit type, then a 32-bit delay in milliseconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class RecoveryActionRecord
        {
            public int ActionType;
            public UInt32 Delay;
        }

        /// <summary>
        /// Managed description of one action to write; Action is cast to int when the steps are
        /// packed.
        /// </summary>
        public class RecoveryStep
        {
            private RecoveryActionKind action;
            private int delay;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public RecoveryStep()
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public RecoveryStep(RecoveryActionKind action, int delay)
            {
                this.action = action;
                this.delay = delay;
            }

            public RecoveryActionKind Action
            {
                get { return action; }
                set { action = value; }
            }

            public int Delay
            {
                get { return delay; }
                set { delay = value; }
            }
        }

        /// <summary>
        /// Same field layout as FailureActionsBuffer, but a struct passed by ref to
        /// ChangeServiceConfig2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FailureActionsConfig
        {
            public Int32 ResetPeriod;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String RebootMessage;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String Command;
            public Int32 ActionCount;
            public IntPtr ActionsPointer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ConfigureRecoveryActions()
        {
            // Win32 access rights, the restart action code and the failure-actions info level used
            // by the calls below.
            const Int32 SERVICE_ALL_ACCESS = 0x000F01FF;
            const Int32 SC_MANAGER_ALL_ACCESS = 0x000F003F;
            const Int32 SC_ACTION_RESTART = 1;
            const Int32 SERVICE_CONFIG_FAILURE_ACTIONS = 0x00000002;

            IntPtr hService = IntPtr.Zero;
            IntPtr hSCMAN = IntPtr.Zero;
            IntPtr lpsaActionsPtr = IntPtr.Zero;

            try
            {
                hSCMAN = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
                // A zero or negative handle ends the method quietly; the finally still closes
                // whatever was opened.
                if (!Environment.Is64BitProcess && hSCMAN.ToInt32() <= 0)
                { return; }
                if (Environment.Is64BitProcess && hSCMAN.ToInt64() <= 0)
                { return; }

                hService = OpenService(hSCMAN, GetResourceString(0), SERVICE_ALL_ACCESS);

                if (!Environment.Is64BitProcess && hService.ToInt32() <= 0)
                { return; }
                if (Environment.Is64BitProcess && hService.ToInt64() <= 0)
                { return; }

                try
                {
                    uint bytesNeeded, entryIndex, sizeOffset, actionIndex;
                    IntPtr ptr = IntPtr.Zero;
                    FailureActionsBuffer failureActions = new FailureActionsBuffer();

                    QueryServiceConfig2W(hService, SERVICE_CONFIG_FAILURE_ACTIONS, IntPtr.Zero, 0, out bytesNeeded);
                    // The size reported by the first query sizes the buffer that the second query
                    // fills.
                    ptr = Marshal.AllocHGlobal((int)bytesNeeded);

                    QueryServiceConfig2W(hService, SERVICE_CONFIG_FAILURE_ACTIONS, ptr, bytesNeeded, out bytesNeeded);
                    Marshal.PtrToStructure(ptr, failureActions);
                    RecoveryActionRecord[] scActions = new RecoveryActionRecord[failureActions.ActionCount];
                    sizeOffset = 0;
                    // Reads 8 bytes per action, type then delay; for three actions the offsets run
                    // 0, 4, 8, 12, 16, 20. entryIndex and actionIndex advance together.
                    for (entryIndex = 0, actionIndex = 0; entryIndex < failureActions.ActionCount; entryIndex++)
                    {
                        RecoveryActionRecord scAction = new RecoveryActionRecord();
                        scAction.ActionType = Marshal.ReadInt32(failureActions.ActionsPointer, (int)sizeOffset);
                        sizeOffset += 4;

                        scAction.Delay = (uint)Marshal.ReadInt32(failureActions.ActionsPointer, (int)sizeOffset);
                        sizeOffset += 4;

                        scActions[actionIndex] = scAction;
                        actionIndex++;
                    }
                    // The records are copied out before the buffer is freed, since they are read
                    // through ActionsPointer.
                    Marshal.FreeHGlobal(ptr);

                    // Skips the write only when at least one action exists and every one is a
                    // restart after 5000 ms; an empty list counts as unconfigured, and a pair of
                    // restart/5000 with restart/60000 forces the write.
                    bool alreadyConfigured = scActions.Length > 0;
                    foreach (RecoveryActionRecord existingAction in scActions)
                    {
                        if (existingAction.ActionType != SC_ACTION_RESTART || existingAction.Delay != 5000)
                        {
                            alreadyConfigured = false;
                            break;
                        }
                    }
                    if (alreadyConfigured)
                    { return; }
                }
                catch
                {
                }

                // Any failure while reading the current settings is swallowed, and these three
                // restarts after 5000 ms are written anyway.
                var recoverySteps = new ArrayList
                    {
                        new RecoveryStep(RecoveryActionKind.Restart, 5000),
                        new RecoveryStep(RecoveryActionKind.Restart, 5000),
                        new RecoveryStep(RecoveryActionKind.Restart, 5000)
                    };

                Int32 len = recoverySteps.Count;
                // Packs type and delay pairs: three steps give six ints, laid out as type, 5000,
                // type, 5000, type, 5000.
                Int32[] arLayout = new Int32[len * 2];

                Int32 cnt = 0;
                foreach (RecoveryStep action in recoverySteps)
                {
                    arLayout[cnt++] = (int)action.Action;
                    arLayout[cnt++] = action.Delay;
                }

                // len * 8 bytes, 24 for three steps, matching len * 2 ints of 4 bytes each.
                lpsaActionsPtr = Marshal.AllocHGlobal(len * 8);
                Marshal.Copy(arLayout, 0, lpsaActionsPtr, len * 2);

                FailureActionsConfig failureActionsConfig = default(FailureActionsConfig);
                // ActionCount is set to 3 directly, so it must match the number of steps packed
                // above.
                failureActionsConfig.ActionCount = 3;
                failureActionsConfig.ResetPeriod = 0;
                failureActionsConfig.Command = null;
                failureActionsConfig.RebootMessage = null;
                failureActionsConfig.ActionsPointer = lpsaActionsPtr;

                bool configChanged = ChangeServiceConfig2(
                    hService,                        //  handle to service
                    SERVICE_CONFIG_FAILURE_ACTIONS,  //  information level
                    ref failureActionsConfig);       //  new data

                // Only access denied (Win32 error 5) raises an exception, which the outer catch
                // logs; other failures pass without notice.
                if (!configChanged && Marshal.GetLastWin32Error() == 5)
                {
                    throw new Exception(GetResourceString(606));
                }

                // Zeroed after freeing so the finally does not free it a second time.
                Marshal.FreeHGlobal(lpsaActionsPtr);
                lpsaActionsPtr = IntPtr.Zero;
            }
            catch (Exception e)
            {
                Log.ServerWrite(e, LogType.SERVER, typeof(FleetServerService).Name, GetResourceString(696));
            }
            finally
            {
                // Released on every path, the early returns and a thrown access denial included.
                if (lpsaActionsPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(lpsaActionsPtr);
                // Handles are closed in reverse order of opening: the service first, then the
                // manager.
                if (hService != IntPtr.Zero)
                    CloseServiceHandle(hService);
                if (hSCMAN != IntPtr.Zero)
                    CloseServiceHandle(hSCMAN);
            }
        }
    }
}
