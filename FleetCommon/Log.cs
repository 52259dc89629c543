using System;
using System.Diagnostics;
using System.IO;

namespace FleetCommon
{
  /// <summary>
  /// Writes the program's log through NLog, one logger per LogType. The server's entries go to
  /// the event log until NLog is set.
  /// </summary>
  public static class Log
  {
    private const string EVENTSOURCE = "diskman.ServiceEventSource";
    private const string EVENTLOG = "WalkieFleetClientLogs";

    /// <summary>
    /// Once true, ServerWrite sends what was meant for the event log through NLog instead.
    /// </summary>
    public static bool NLog { get; set; }

    /// <summary>
    /// One file target in the Logs folder beside the program.
    /// </summary>
    public static void Initialize()
    {
      var config = new global::NLog.Config.LoggingConfiguration();
      var file = new global::NLog.Targets.FileTarget("file")
      {
        FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "${shortdate}.log"),
        Layout = "${longdate} ${level:uppercase=true} ${logger} ${message}${onexception:${newline}${exception:format=tostring}}"
      };
      config.AddRuleForAllLevels(file);
      global::NLog.LogManager.Configuration = config;
    }

    public static void Write(LogLevel level, LogType type, object sender, string text)
    {
      Logger(type).Log(level == LogLevel.FATAL ? global::NLog.LogLevel.Fatal : global::NLog.LogLevel.Info, Format(sender, text));
    }

    public static void Write(Exception x, LogType type, object sender)
    {
      Logger(type).Error(x, Format(sender, x.Message));
    }

    /// <summary>
    /// Logs an error that the caller has handled; it is never rethrown.
    /// </summary>
    public static void SuppressError(Exception x, LogType type, object sender)
    {
      Logger(type).Warn(x, Format(sender, x.Message));
    }

    public static void ServerWrite(LogLevel level, LogType type, object sender, string text, bool console, bool eventLog)
    {
      if (console)
        Console.WriteLine(text);

      if (eventLog && !NLog)
        WriteEventLog(Format(sender, text), level == LogLevel.FATAL ? EventLogEntryType.Error : EventLogEntryType.Information);
      else
        Write(level, type, sender, text);
    }

    public static void ServerWrite(Exception x, LogType type, object sender, string text)
    {
      if (NLog)
        Logger(type).Error(x, Format(sender, text));
      else
        WriteEventLog(Format(sender, text) + Environment.NewLine + x, EventLogEntryType.Error);
    }

    private static global::NLog.Logger Logger(LogType type)
    {
      return global::NLog.LogManager.GetLogger(type.ToString());
    }

    private static void WriteEventLog(string text, EventLogEntryType entryType)
    {
      if (!EventLog.SourceExists(EVENTSOURCE))
        EventLog.CreateEventSource(EVENTSOURCE, EVENTLOG);

      EventLog.WriteEntry(EVENTSOURCE, text, entryType);
    }

    private static string Format(object sender, string text)
    {
      return (sender as string ?? sender.GetType().Name) + ": " + text;
    }
  }
}
