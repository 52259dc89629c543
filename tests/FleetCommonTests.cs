/*
 * Tests FleetCommon's notifier client, its startup configuration and the routing of server log
 * entries. The assembly runs its tests one at a time. These tests share the program folder's
 * configuration file, the daily log file, and process-wide settings such as MONO_EVENTLOG_TYPE and
 * Log.NLog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FleetCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FleetTests
{
  public class FleetCommonTests
  {
    [Fact]
    public void ClientRaisesCommandPerLineThenDisconnectedWhenServerGoes()
    {
      // Port 0 lets the system pick a free port, which is read back from LocalEndpoint to build
      // the client's address.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var client = new IPCWCFNPClient(new Uri("net.tcp://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/Notifier"));
      var commands = new List<Tuple<NotifyType, string>>();
      var disconnected = new ManualResetEvent(false);
      client.Command += (type, text) => commands.Add(Tuple.Create(type, text));
      client.Disconnected += () => disconnected.Set();

      client.Connect();
      // Disposing the writer and the server closes the connection after both lines, so the
      // client's reader gets null and raises Disconnected.
      using (var server = listener.AcceptTcpClient())
      using (var writer = new StreamWriter(server.GetStream()))
        writer.Write("ClientUpdate 5.8.0 beta\nSQLError\n");

      Assert.True(disconnected.WaitOne(5000));
      // The text keeps everything after the first space, so "5.8.0 beta" stays whole, and a line
      // with no space gives an empty text.
      Assert.Equal(new[] { Tuple.Create(NotifyType.ClientUpdate, "5.8.0 beta"), Tuple.Create(NotifyType.SQLError, "") }, commands);
      listener.Stop();
      // With the listener stopped, the TcpClient constructor in Connect can no longer connect.
      Assert.ThrowsAny<SocketException>(() => client.Connect());
    }

    [Fact]
    public void LoadReadsTheStoredState()
    {
      try
      {
        // Writing ERROR creates the file without an AppFolder element, so Load keeps the base
        // directory.
        new ServerStartupConfiguration().SetServiceState(ServiceState.ERROR);
        var configuration = new ServerStartupConfiguration();
        configuration.Load();
        Assert.Equal(ServiceState.ERROR, configuration.ServiceState);
        Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, configuration.AppFolder);
      }
      finally
      {
        File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerStartupConfiguration.xml"));
      }
    }

    [Fact]
    public void ServerWriteGoesToTheEventLogUntilNLogIsSet()
    {
      // Points Mono's event log at a fresh temporary folder, so only this test's entries are read
      // back.
      Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);
      Log.Initialize();
      try
      {
        Log.ServerWrite(LogLevel.INFO, LogType.SERVER, this, "to the event log", false, true);
        Log.NLog = true;
        Log.ServerWrite(LogLevel.INFO, LogType.SERVER, this, "to the log file", false, true);
      }
      finally
      {
        Log.NLog = false;
      }

      var entries = new EventLog("WalkieFleetClientLogs").Entries.Cast<EventLogEntry>().Select(entry => entry.Message).ToList();
      Assert.Equal(new[] { "FleetCommonTests: to the event log" }, entries);
      // The ${shortdate} in Log.Initialize's file name gives the yyyy-MM-dd form, so this is
      // today's file.
      var logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
      Assert.Contains("INFO SERVER FleetCommonTests: to the log file", File.ReadAllText(logFile));
    }
  }
}
