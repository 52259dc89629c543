/*
 * Drives the tray notifier end to end. StartTray runs the tray's Main on an STA thread in a new
 * domain, waits for the named event, then accepts the tray's connection and keeps a writer for
 * notification lines. TrayDomain runs in that domain and, by reflection, reads the tray's fields,
 * calls its handlers and clicks its menu items. Until polls every 50 ms for up to 20 seconds.
 * Dispose closes the server side and waits for the tray thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using FleetCommon;
using TrayNotifier.Properties;
using Xunit;
using Tray = TrayNotifier.TrayNotifier;

namespace FleetTests
{
  /// <summary>
  /// Runs TrayNotifier's Main as the notifier server starts it: the event exists, the server
  /// listens at the tray's address (port 808) and the tray connects to it. Each run has a domain
  /// of its own, as under the stand-in: Mono's message loop does not run twice in one domain.
  /// </summary>
  public class TrayNotifierTests : IDisposable
  {
    /// <summary>
    /// The tray opens this event and signals it once it has either connected or failed.
    /// </summary>
    private readonly EventWaitHandle notifierEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\FendeTraServiceNotifierEvent");
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 808);
    private TrayDomain trayDomain;
    private Thread tray;
    private TcpClient server;
    private StreamWriter writer;

    private void StartTray(bool listen = true)
    {
      if (listen)
        listener.Start();
      // ApplicationBase is the test folder, so the tray finds its configuration file and Logs
      // folder there.
      var domain = AppDomain.CreateDomain("TrayNotifier", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
      trayDomain = (TrayDomain)domain.CreateInstanceAndUnwrap(typeof(TrayDomain).Assembly.FullName, typeof(TrayDomain).FullName);
      tray = new Thread(trayDomain.Main);
      tray.SetApartmentState(ApartmentState.STA);
      tray.Start();
      // Without a listener the tray still signals the event, so a test can go on to wait for it to
      // quit.
      Assert.True(notifierEvent.WaitOne(20000));
      if (!listen)
        return;
      server = listener.AcceptTcpClient();
      writer = new StreamWriter(server.GetStream()) { AutoFlush = true };
    }

    private static void Until(Func<bool> condition)
    {
      var watch = Stopwatch.StartNew();
      while (!condition())
      {
        Assert.True(watch.ElapsedMilliseconds < 20000, "timed out");
        Thread.Sleep(50);
      }
    }

    public void Dispose()
    {
      server?.Close();
      listener.Stop();
      if (tray != null)
        Assert.True(tray.Join(20000));
      notifierEvent.Dispose();
    }

    [Fact]
    public void StartShowsTheIconWithItsTooltipAndMenu()
    {
      StartTray();

      Assert.Equal("True", trayDomain.Get("ni", "Visible"));
      Assert.Equal(Resources.SERVICE_POPUP, trayDomain.Get("ni", "Text"));
      Assert.Equal("4", trayDomain.Get("ni", "ContextMenuStrip.Items.Count"));
    }

    [Fact]
    public void WithoutServerItSignalsTheEventAndQuits()
    {
      StartTray(listen: false);

      Assert.True(tray.Join(20000));
    }

    [Fact]
    public void WithoutEventItQuitsBeforeConnecting()
    {
      listener.Start();
      // A process of its own, which Mono does not share the test's named event with.
      var process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TrayNotifier.exe") + "\"") { UseShellExecute = false });

      Assert.True(process.WaitForExit(30000));
      Assert.False(listener.Pending());
    }

    [Fact]
    public void NotificationsBecomeTipsOneAtATime()
    {
      StartTray();

      // Both lines arrive before the first tip closes, so SQLError is shown and ClientUpdate waits
      // in the queue.
      writer.WriteLine("SQLError");
      writer.WriteLine("ClientUpdate 5.8.0");
      Until(() => trayDomain.Get("ni", "BalloonTipIcon") == "Error");
      Assert.StartsWith(trayDomain.Get("ni", "BalloonTipText"), Resources.BALLOON_SQL_ERROR);
      Assert.DoesNotContain("Additional information", trayDomain.Get("ni", "BalloonTipText"));
      // The action item stays hidden while the error tip is shown.
      Assert.Equal("False", trayDomain.Get("actionMenuItem", "Available"));

      // Calling the BalloonTipClosed handler directly plays the user closing the tip and lets the
      // next queued notification show.
      trayDomain.Call("ni_BalloonTipClosed");
      Until(() => trayDomain.Get("actionMenuItem", "Available") == "True");
      Assert.Equal(string.Format(Resources.MENU_UPDATE_TO_VERSION, "5.8.0"), trayDomain.Get("actionMenuItem", "Text"));
      Assert.Equal(string.Format(Resources.BALLOON_UPDATE_TO_VERSION, "5.8.0"), trayDomain.Get("ni", "BalloonTipText"));

      writer.WriteLine("Exit");
      trayDomain.Call("ni_BalloonTipClosed");
      Assert.True(tray.Join(20000));
    }

    [Fact]
    public void ExitAndServerExitDropTheQueueAndATypeReplacesItsOwnEntry()
    {
      // Builds a tray in this domain without running Main, so its private queue can be driven
      // through reflection.
      using (var notifier = new Tray(notifierEvent))
      {
        var notifications = (List<Tuple<NotifyType, string>>)typeof(Tray).GetField("notifications", TrayDomain.Private).GetValue(notifier);
        Action<NotifyType, string> addCommand = (type, text) => typeof(Tray).GetMethod("AddCommand", TrayDomain.Private).Invoke(notifier, new object[] { type, text });

        addCommand(NotifyType.ClientUpdate, "5.8.0");
        addCommand(NotifyType.SQLError, "");
        // A second ClientUpdate removes the first one and goes to the end, behind SQLError.
        addCommand(NotifyType.ClientUpdate, "5.9.0");
        Assert.Equal(new[] { Tuple.Create(NotifyType.SQLError, ""), Tuple.Create(NotifyType.ClientUpdate, "5.9.0") }, notifications);

        // ServerExit clears every queued entry before it is added.
        addCommand(NotifyType.ServerExit, "");
        Assert.Equal(new[] { Tuple.Create(NotifyType.ServerExit, "") }, notifications);

        addCommand(NotifyType.StartError, "");
        addCommand(NotifyType.Exit, "");
        Assert.Equal(new[] { Tuple.Create(NotifyType.Exit, "") }, notifications);
      }
    }

    [Fact]
    public void UpdateItemAndUpdateTipStartServerSetupFromAppFolder()
    {
      // A fresh app folder holds InstallPackages/ServerSetup.exe, a shell script that appends a
      // line to the started file each time it runs.
      var appFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
      var serverSetup = Path.Combine(appFolder.CreateSubdirectory("InstallPackages").FullName, "ServerSetup.exe");
      var started = Path.Combine(appFolder.FullName, "started");
      File.WriteAllText(serverSetup, "#!/bin/sh\necho started >> '" + started + "'\n");
      Process.Start("chmod", "+x " + serverSetup).WaitForExit();
      var configuration = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerStartupConfiguration.xml");
      File.WriteAllText(configuration, "<ServerStartupConfiguration><AppFolder>" + appFolder.FullName + "</AppFolder></ServerStartupConfiguration>");
      var logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
      try
      {
        StartTray();
        writer.WriteLine("ClientUpdate 5.8.0");
        Until(() => trayDomain.Get("actionMenuItem", "Available") == "True");

        // Clicking the tip and then the update item each run the setup once, so the file ends with
        // two lines.
        trayDomain.Call("ni_BalloonTipClicked");
        trayDomain.ClickMenuItem(0);
        Until(() => File.Exists(started) && File.ReadAllLines(started).Length == 2);

        File.Delete(serverSetup);
        // With the setup gone, the failed start is logged at WARN to the ERROR logger. Existing
        // matches are counted first because the daily log file is shared.
        var failures = Regex.Matches(File.ReadAllText(logFile), "WARN ERROR").Count;
        trayDomain.ClickMenuItem(0);
        Assert.Equal(failures + 1, Regex.Matches(File.ReadAllText(logFile), "WARN ERROR").Count);
      }
      finally
      {
        File.Delete(configuration);
      }
    }

    [Fact]
    public void ExitItemDisconnectsHidesTheIconAndEnds()
    {
      StartTray();

      // Item 3 is the last of the menu's four items, the one that exits.
      trayDomain.ClickMenuItem(3);

      Assert.True(tray.Join(20000));
      Assert.Equal("False", trayDomain.Get("ni", "Visible"));
      // A read of zero bytes means the tray closed its end of the connection.
      Assert.Equal(0, server.GetStream().Read(new byte[1], 0, 1));
    }

    [Fact]
    public void ServerGoneClosesTheTray()
    {
      StartTray();

      // Closing the server side ends the client's read loop, which raises Disconnected.
      server.Close();

      Assert.True(tray.Join(20000));
    }
  }

  /// <summary>
  /// Runs TrayNotifier's Main in the domain it is created in and reads the tray that Main made.
  /// </summary>
  public class TrayDomain : MarshalByRefObject
  {
    /// <summary>
    /// Non-public members, instance or static, cover both the tray's fields and handlers and
    /// Program's trayNotifier.
    /// </summary>
    public const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    private static object Notifier
    {
      get { return typeof(Tray).Assembly.GetType("TrayNotifier.Program").GetField("trayNotifier", Private).GetValue(null); }
    }

    public void Main()
    {
      // Runs the tray assembly's entry point on the calling thread, which StartTray makes an STA
      // thread.
      typeof(Tray).Assembly.EntryPoint.Invoke(null, null);
    }

    public string Get(string field, string properties)
    {
      // Follows a dotted path: "ContextMenuStrip.Items.Count" reads ni, then its menu, then the
      // item collection, then its count, and returns the last value as text.
      var value = typeof(Tray).GetField(field, Private).GetValue(Notifier);
      foreach (var property in properties.Split('.'))
        value = value.GetType().GetProperty(property).GetValue(value);
      return value.ToString();
    }

    public void Call(string handler)
    {
      typeof(Tray).GetMethod(handler, Private).Invoke(Notifier, new object[] { null, EventArgs.Empty });
    }

    /// <summary>
    /// PerformClick raises the item's Click event as a user's click would.
    /// </summary>
    public void ClickMenuItem(int index)
    {
      ((NotifyIcon)typeof(Tray).GetField("ni", Private).GetValue(Notifier)).ContextMenuStrip.Items[index].PerformClick();
    }
  }
}
