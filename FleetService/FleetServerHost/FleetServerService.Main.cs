using System;
using System.Runtime.CompilerServices;
using FleetCommon;

namespace FleetServerHost
{
    partial class FleetServerService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FleetServerService()
        {
            // The same name that StartService, StopService and ConfigureRecoveryActions use.
            ServiceName = GetResourceString(0);
            instance = new FleetServerCore.ManagementServer();
            ServiceStatus = new ServerStartupConfiguration();
            AppDomain.CurrentDomain.UnhandledException += FleetServerUnhandledExceptionHandler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Main(string[] args)
        {
            Log.Initialize();
            FleetServerHandler(args);
        }

        /// <summary>
        /// The native recovery action types; the int is copied into the native action array.
        /// </summary>
        public enum RecoveryActionKind
        {
            Restart = 1
        }
    }
}
