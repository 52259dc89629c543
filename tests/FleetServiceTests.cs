/*
 * Tests the FleetService executable and its installers, either by running them under mono or by
 * calling them directly, then reads what reached Mono's local event log. Run starts a program with
 * the test's event log folder in its environment. It returns the program's standard output and
 * fails on a nonzero exit code, putting both output streams in the failure message. ServiceEntries
 * keeps only each entry's first line, dropping text after a newline such as exception details.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using FleetCommon;
using FleetServerCore;
using FleetService;
using Xunit;

namespace FleetTests
{
  /// <summary>
  /// The event log is Mono's local one, in a folder of each test's own.
  /// </summary>
  public class FleetServiceTests
  {
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own empty event log folder.
    /// </summary>
    private readonly string eventLogFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    private readonly string fleetService = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FleetService.exe");

    public FleetServiceTests()
    {
      // Set in this process as well, so the tests' own EventLog calls read and write the same
      // folder as the child processes.
      Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLogFolder);
    }

    private string Run(string program, string arguments)
    {
      var startInfo = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
      startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLogFolder;
      using (var process = Process.Start(startInfo))
      {
        // Standard output is read to its end before WaitForExit; standard error is read only after
        // exit, for the failure message.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output + process.StandardError.ReadToEnd());
        return output;
      }
    }

    private string[] ServiceEntries()
    {
      return new EventLog("WalkieFleetClientLogs").Entries.Cast<EventLogEntry>().Select(entry => entry.Message.Split('\n')[0]).ToArray();
    }

    [Fact]
    public void StartEventStoresErrorAfterSQLExceptionElseRunning()
    {
      // The service type is found by name in ProjectInstaller's assembly. Worker is looked up as a
      // non-public instance method and called with a ThreadWorkerClass and false, the arguments
      // ManagementServer's StartEvent passes once a start is done.
      var service = Activator.CreateInstance(typeof(ProjectInstaller).Assembly.GetType("FleetServerHost.FleetServerService"));
      var worker = service.GetType().GetMethod("Worker", BindingFlags.NonPublic | BindingFlags.Instance);
      var configuration = new ServerStartupConfiguration();
      try
      {
        worker.Invoke(service, new object[] { new ThreadWorkerClass { Exception = new SQLException() }, false });
        configuration.Load();
        Assert.Equal(ServiceState.ERROR, configuration.ServiceState);

        // Any exception other than SQLException leaves the stored state RUNNING.
        worker.Invoke(service, new object[] { new ThreadWorkerClass { Exception = new InvalidOperationException() }, false });
        configuration.Load();
        Assert.Equal(ServiceState.RUNNING, configuration.ServiceState);
      }
      finally
      {
        File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerStartupConfiguration.xml"));
      }
    }

    [Fact]
    public void InstallLogsWhatTheServiceManagerCouldNotDoAndEnds()
    {
      // The log that EnsureEventLogConfigured adjusts, named by the placeholder for string 550.
      EventLog.CreateEventSource("fleet.test", "#550");

      Run(fleetService, "/install");

      // Mono's service manager can't start the service (272), its local event log keeps no
      // overflow policy (576) and it has no advapi32 for the recovery actions (696).
      Assert.Equal(new[] { "FleetServerService: #272", "FleetServerService: #576", "FleetServerService: #696" }, ServiceEntries());
    }

    [Fact]
    public void UninstallStopsTheServiceFirstAndEnds()
    {
      Assert.Empty(Run(fleetService, "/uninstall /clean"));
      Assert.Equal(new[] { "FleetServerService: #300" }, ServiceEntries());
    }

    [Fact]
    public void AnyOtherArgumentPrintsTheUsage()
    {
      Assert.Equal("#124", Run(fleetService, "/help").Trim());
    }

    [Fact]
    public void InstallUtilCreatesTheExtEventSource()
    {
      // A relative path: installutil takes any argument that starts with a slash for an option.
      Run(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "installutil.exe"), "FleetService.exe");

      // Running installutil on FleetService.exe registers diskman.ExtEventSource under the fleet's
      // log.
      Assert.Equal("WalkieFleetClientLogs", EventLog.LogNameFromSourceName("diskman.ExtEventSource", "."));
    }

    [Fact]
    public void PatchInstallerDeletesOnlySourcesOutsideTheFleetLog()
    {
      EventLog.CreateEventSource("diskman.ServiceEventSource", "Application");
      EventLog.CreateEventSource("diskman.ExtEventSource", "WalkieFleetClientLogs");

      // An empty state dictionary is all Install needs here.
      new PatchInstaller().Install(new Hashtable());

      Assert.False(EventLog.SourceExists("diskman.ServiceEventSource"));
      Assert.True(EventLog.SourceExists("diskman.ExtEventSource"));
    }

    [Fact]
    public void ExtEventSourcesInstallerKeepsASourceThatExists()
    {
      EventLog.CreateEventSource("diskman.ExtEventSource", "Application");

      new ExtEventSourcesInstaller().Install(new Hashtable());

      // The existing source stays in Application and is not moved to WalkieFleetClientLogs.
      Assert.Equal("Application", EventLog.LogNameFromSourceName("diskman.ExtEventSource", "."));
    }
  }
}
