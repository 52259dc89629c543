/*
 * Shows tray balloon tips, one at a time, for notifications pushed by a server through an IPC
 * client. OnCommand and the disconnect handler queue notifications under tipLock and set
 * workEvent. A loop on a pool thread wakes on workEvent and, when no tip is showing, runs
 * ShowNextTip on the UI thread through the context menu. A tip ends when its balloon closes or its
 * one-shot timer fires; either clears tipInProgress and wakes the loop again. Display must run
 * after construction to wire events, connect and start the loop.
 */
using FleetCommon;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TrayNotifier
{
  class TrayNotifier : IDisposable
  {
    private const string SERVER_PACKAGENAME = "ServerSetup.exe";
    private const string HDD_INSTALLPACKAGES_FOLDER = "InstallPackages";
    private const string NOTIFIERPIPE = "net.tcp://localhost/FendeTraNotiferServer";
    private NotifyIcon ni;
    private IPCWCFNPClient notifyClient;
    /// <summary>
    /// Pending notifications in arrival order, guarded by tipLock; AddCommand keeps at most one
    /// entry per NotifyType.
    /// </summary>
    private List<Tuple<NotifyType, String>> notifications = new List<Tuple<NotifyType, string>>();
    private ToolStripMenuItem actionMenuItem;

    private EventWaitHandle notifierEvent;

    /// <summary>
    /// Type of the tip last taken from the queue; a balloon click starts an update only when it is
    /// ClientUpdate.
    /// </summary>
    private NotifyType lastNotifyType;
    /// <summary>
    /// True while a tip counts as showing; the main loop shows nothing new until the timer or the
    /// close handler clears it.
    /// </summary>
    private bool tipInProgress = false;
    private bool closing = false;

    private readonly object tipLock = new object();
    /// <summary>
    /// Auto-reset, so several Sets before a wait give one wake-up and one tip; the queue drains as
    /// each finished tip sets it again.
    /// </summary>
    private readonly AutoResetEvent workEvent = new AutoResetEvent(false);

    private WaitCallback mainLoop;
    private System.Threading.TimerCallback timerCallback;
    private System.Threading.Timer tipTimer;

    public TrayNotifier(EventWaitHandle waitHandle)
    {
      notifierEvent = waitHandle;
      ni = new NotifyIcon();
      notifyClient = new IPCWCFNPClient(new Uri(NOTIFIERPIPE));
      // These handlers are attached before Display calls Connect.
      notifyClient.Command += new Action<NotifyType, string>(OnCommand);
      notifyClient.Disconnected += new Action(notifyClient_Disconnected);
    }

    public void Display()
    {
     try
     {
       ni.MouseClick += new MouseEventHandler(ni_MouseClick);
       ni.MouseDoubleClick += new MouseEventHandler(ni_MouseDoubleClick);
       ni.BalloonTipClicked += new EventHandler(ni_BalloonTipClicked);
       ni.BalloonTipShown += new EventHandler(ni_BalloonTipShown);
       ni.BalloonTipClosed += new EventHandler(ni_BalloonTipClosed);
        
       ni.Icon = Properties.Resources.NotifyIcon;
       ni.Text = Properties.Resources.SERVICE_POPUP;
       ni.Visible = true;
       
       ni.ContextMenuStrip = CreateMenuStrip();
       // The menu's handle is made here, on the UI thread: without one, InvokeRequired reports
       // false and ShowTip would change the icon and menu on the main loop's pool thread.
       var menuHandle = ni.ContextMenuStrip.Handle;

       notifyClient.Connect();

       Log.Write(LogLevel.FATAL, LogType.WALKIE, this, "Connected");

       // The catch below also signals this event, so it is set whether startup succeeds or fails.
       notifierEvent.Set();

       StartMainLoopAndTimer();
     }
     catch (Exception x)
     {
       Log.Write(x, LogType.WALKIE, this);

       if (notifierEvent != null)
         notifierEvent.Set();

       // Rethrowing lets the catch in Program.Main call Application.Exit.
       throw;
     }
    }

    public ContextMenuStrip CreateMenuStrip()
    {
      var menu = new ContextMenuStrip();

      // Kept in a field because ShowNextTip hides or retitles it for each tip.
      actionMenuItem = new ToolStripMenuItem();
      actionMenuItem.Text = Properties.Resources.MENU_UPDATE_SERVER;
      actionMenuItem.Click += new EventHandler(Update_Click);
      menu.Items.Add(actionMenuItem);

      var webMenuItem = new ToolStripMenuItem();
      webMenuItem.Text = Properties.Resources.MENU_WEB_SITE;
      webMenuItem.Click += new EventHandler(WebSite_Click);
      menu.Items.Add(webMenuItem);

      var separatorMenuItem = new ToolStripSeparator();
      menu.Items.Add(separatorMenuItem);

      var exitMenuItem = new ToolStripMenuItem();
      exitMenuItem.Text = Properties.Resources.MENU_EXIT;
      exitMenuItem.Click += new EventHandler(Exit_Click);
      menu.Items.Add(exitMenuItem);

      return menu;
    }

    private void OnCommand(NotifyType notifyType, String command)
    {
      if (string.IsNullOrEmpty(command))
        Log.Write(LogLevel.FATAL, LogType.WALKIE, this, string.Format("Notification Type= {0}", notifyType));
      else
        Log.Write(LogLevel.FATAL, LogType.WALKIE, this, string.Format("Notification Type= {0}, Text = {1}", notifyType, command));

      AddCommand(notifyType, command);
    }

    private void AddCommand(NotifyType notifyType, string command)
    {
      lock (tipLock)
      {

        // Exit types drop every queued notification, so the exit is the only entry left and is
        // shown next.
        switch (notifyType)
        {
          case NotifyType.ServerExit:
          case NotifyType.Exit:
            notifications.Clear();
            break;
        }

        // Replaces an older entry of the same type: a queue of [ClientUpdate "2.1", SQLError] plus
        // ClientUpdate "2.2" becomes [SQLError, ClientUpdate "2.2"].
        notifications.RemoveAll(notification => notification.Item1 == notifyType);
        notifications.Add(new Tuple<NotifyType, string>(notifyType, command));

        workEvent.Set();
      }
    }


    #region Balloon tips and context menu

    private void StartMainLoopAndTimer()
    {
      timerCallback = new System.Threading.TimerCallback((state =>
      {
        lock (tipLock)
        {
          // Stops the one-shot timer and ends the current tip even if the balloon is still on
          // screen.
          tipTimer.Change(-1, -1);
          tipInProgress = false;
          workEvent.Set();
        }
      }));

      // Created with no due time, so it stays idle until ShowTip(int) arms it.
      tipTimer = new System.Threading.Timer(timerCallback);

      mainLoop = new System.Threading.WaitCallback((state =>
      {
        // No exit condition: the loop runs until the process ends.
        while (true)
        {
          workEvent.WaitOne();

          bool showTip;
          lock (tipLock)
          {
            showTip = !tipInProgress;
          }

          if (showTip)
          {
            // The context menu serves as the control used to reach the UI thread.
            ShowTip(ni.ContextMenuStrip);
          }
        }
      }));

      ThreadPool.UnsafeQueueUserWorkItem(mainLoop, null);
    }

    public void ShowTip(Control c)
    {
      if (c != null)
      {
        if (c.InvokeRequired)
        {
          // Invoke blocks the loop thread until ShowNextTip has finished on the UI thread.
          c.Invoke(new ShowNextTipCallBack(ShowTip), new object[] { c });
        }
        else
        {
          ShowNextTip();
        }
      }
    }

    private void ni_BalloonTipShown(object sender, EventArgs e)
    {
      lock (tipLock)
      {
        tipInProgress = true;
      }
    }

    private void ni_BalloonTipClosed(object sender, EventArgs e)
    {
      lock (tipLock)
      {
        // Hiding the icon in CloseApp closes the tip after the timer is disposed.
        if (closing)
          return;
        tipTimer.Change(-1, -1);
        tipInProgress = false;
        workEvent.Set();
      }
    }

    private void ni_BalloonTipClicked(object sender, EventArgs e)
    {
      if (lastNotifyType == NotifyType.ClientUpdate)
      {
        UpdateServer();
      }
    }

    private void ShowNextTip()
    {
      Tuple<NotifyType, string> notification;

      lock (tipLock)
      {
        // With an empty queue the wake-up is used up and nothing is shown.
        if (notifications.Count == 0)
          return;

        notification = notifications[0];
        notifications.Remove(notification);
      }

      var notifyType = notification.Item1;
      var command = notification.Item2;
      lastNotifyType = notifyType;

      // Defaults are reset for every tip; only ClientUpdate shows the action item, so it
      // disappears after any other notification.
      actionMenuItem.Visible = false;
      ni.BalloonTipTitle = Properties.Resources.BALLOON_TITLE;
      ni.BalloonTipIcon = ToolTipIcon.Info;

      switch (notifyType)
      {
        case NotifyType.ClientUpdate:
          actionMenuItem.Visible = true;
          ni.BalloonTipIcon = ToolTipIcon.Info;
          // For this type the command text fills the {0} of both resource formats.
          actionMenuItem.Text = string.Format(Properties.Resources.MENU_UPDATE_TO_VERSION, command);
          ni.BalloonTipText = string.Format(Properties.Resources.BALLOON_UPDATE_TO_VERSION, command);
          ShowTip(10000);
          break;
        case NotifyType.SQLError:
          {
            ni.BalloonTipTitle = Properties.Resources.BALLOON_SERVICE_START;
            ni.BalloonTipIcon = ToolTipIcon.Error;
            // The pattern holds a literal backslash-r backslash-n, not a line break, and is
            // removed with its {0}, so the command text is never shown for this type.
            ni.BalloonTipText = Properties.Resources.BALLOON_SQL_ERROR.Replace("\\r\\nAdditional information: {0}", "");
            ShowTip(10000);
            break;
          }
        case NotifyType.StartError:
          {
            ni.BalloonTipTitle = Properties.Resources.BALLOON_SERVICE_START;
            ni.BalloonTipIcon = ToolTipIcon.Error;
            ni.BalloonTipText = Properties.Resources.BALLOON_SERVICE_START_ERROR.Replace("\\r\\nAdditional information: {0}", "");
            ShowTip(10000);
            break;
          }
        case NotifyType.InvalidLicense:
          {
            ni.BalloonTipTitle = Properties.Resources.BALLOON_SERVICE_START;
            ni.BalloonTipIcon = ToolTipIcon.Error;
            ni.BalloonTipText = Properties.Resources.BALLOON_INVALID_LICENSE.Replace("\\r\\nAdditional information: {0}", "");
            ShowTip(10000);
            break;
          }
        case NotifyType.ServerExit:
          {
            // Hiding and reshowing the icon with empty text clears any balloon still shown; no
            // timer is armed, so workEvent is set here to move on to the next entry.
            ni.Visible = false;
            ni.BalloonTipText = "";
            ni.Visible = true;
            workEvent.Set();
            break;
          }

        case NotifyType.Exit:
          {
            CloseApp();
            break;
          }
      }
    }

    private void ShowTip(int period)
    {
      lock (tipLock)
      {
        // The timer ends the tip after period milliseconds, 10000 for every caller here, even if
        // no close event arrives.
        ni.ShowBalloonTip(period);
        tipTimer.Change(period, -1);
        tipInProgress = true;
      }
    }
    #endregion

    private void notifyClient_Disconnected()
    {
      if (!closing)
      {
        Log.Write(LogLevel.FATAL, LogType.WALKIE, this, "Server disconnected");

        // Queuing an Exit instead of closing directly runs the shutdown on the UI thread through
        // ShowNextTip and drops pending tips.
        AddCommand(NotifyType.Exit, "");
      }
    }

    private void CloseApp()
    {
      // Also stops notifyClient_Disconnected from queuing another Exit if Disconnect below raises
      // Disconnected.
      closing = true;

      // tipTimer stays null until StartMainLoopAndTimer has run.
      if (tipTimer != null)
        tipTimer.Dispose();

      if (notifyClient != null)
        notifyClient.Disconnect();

      ni.Visible = false;

      Log.Write(LogLevel.FATAL, LogType.WALKIE, this, "Exit Application");

      // Ends the message loop started by Application.Run in Program.Main.
      Application.Exit();
    }

    public void Dispose()
    {
      ni.Visible = false;
      ni.Dispose();
      notifyClient.Disconnect();
    }

    #region User input methods
    private void ni_MouseClick(object sender, MouseEventArgs e)
    {
    }
    private void ni_MouseDoubleClick(object sender, MouseEventArgs e)
    {
    }

    private void Update_Click(object sender, EventArgs e)
    {
      UpdateServer();
    }

    private void WebSite_Click(object sender, EventArgs e)
    {
      Process.Start(Properties.Resources.URL_WEBSITE);
    }

    private void Exit_Click(object sender, EventArgs e)
    {
      CloseApp();
    }

    private void UpdateServer()
    {
      try
      {
        ServerStartupConfiguration configuration = new ServerStartupConfiguration();
        configuration.Load();

        // An AppFolder of X gives X\InstallPackages\ServerSetup.exe.
        var packagePath = Path.Combine(Path.Combine(configuration.AppFolder, HDD_INSTALLPACKAGES_FOLDER), SERVER_PACKAGENAME);

        Process.Start(packagePath);
      }
      catch (Exception x)
      {
        // Failures to load the configuration or start the package are only logged; the user sees
        // no message.
        Log.SuppressError(x, LogType.ERROR, this);
      }
    }
    #endregion

    /// <summary>
    /// Matches ShowTip(Control) so that Invoke can call it back on the UI thread.
    /// </summary>
    private delegate void ShowNextTipCallBack(Control c);

  }
}
