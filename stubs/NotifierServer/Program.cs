// Stand-in for the management server's notifier side, which is not in this repository: it
// creates the event that TrayNotifier opens, runs TrayNotifier.exe and sends it each line typed
// on standard input as a notification, in the line protocol of FleetCommon's IPCWCFNPClient.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NotifierServer
{
  static class Program
  {
    const string NOTIFIEREVENT = "Global\\FendeTraServiceNotifierEvent";
    const int NOTIFIERPORT = 808;

    static void Main(string[] args)
    {
      var trayPath = Path.GetFullPath(args[0]);
      var notifierEvent = new EventWaitHandle(false, EventResetMode.ManualReset, NOTIFIEREVENT);
      var listener = new TcpListener(IPAddress.Loopback, NOTIFIERPORT);
      listener.Start();

      // Mono shares named events only inside one process, so TrayNotifier's Main runs here, in a
      // domain whose base is its own folder.
      var domain = AppDomain.CreateDomain("TrayNotifier", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(trayPath) });
      var tray = new Thread(() => domain.ExecuteAssembly(trayPath));
      tray.SetApartmentState(ApartmentState.STA);
      tray.Start();

      notifierEvent.WaitOne();
      Console.WriteLine("TrayNotifier is ready");

      // The tray signals the event on failure too; then it has not connected.
      if (listener.Pending())
        new Thread(() => Send(listener.AcceptTcpClient())) { IsBackground = true }.Start();

      tray.Join();
    }

    static void Send(TcpClient client)
    {
      using (client)
      using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
      {
        string line;
        while ((line = Console.ReadLine()) != null)
          writer.WriteLine(line);
      }
    }
  }
}
