/*
 * Starts the tray notifier only if a named wait event already exists: it tries the global name,
 * then the same name without the "Global\" prefix, and exits if neither opens. The opened event
 * goes to TrayNotifier, whose Display signals it, and Application.Run then pumps messages with no
 * main form.
 */
using FleetCommon;
using System;
using System.Security;
using System.Security.AccessControl;
using System.Threading;
using System.Windows.Forms;

namespace TrayNotifier
{
  static class Program
  {
    const string NOTIFIEREVENT = "Global\\FendeTraServiceNotifierEvent";

    private static TrayNotifier trayNotifier;
    private static EventWaitHandle notifierEvent;

    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      Log.Initialize();

      var eventName = NOTIFIEREVENT;

      try
      {
        notifierEvent = EventWaitHandle.OpenExisting(eventName, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
      }
      catch (Exception x)
      {
        Log.SuppressError(x, LogType.WALKIE, "TrayNotifier");

        // With the prefix gone, the second attempt opens the name in the current session's
        // namespace.
        eventName = eventName.Replace("Global\\", "");

        try
        {
          notifierEvent = EventWaitHandle.OpenExisting(eventName, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
        }
        catch (Exception xx)
        {
          Log.SuppressError(xx, LogType.WALKIE, "TrayNotifier");
        }
      }

      if (notifierEvent == null)
      {
        Application.Exit();
        return;
      }

      try
      {
        trayNotifier = new TrayNotifier(notifierEvent);
        trayNotifier.Display();

        Application.Run();
      }
      catch (Exception)
      {
        Application.Exit();
      }
    }
  }
}
