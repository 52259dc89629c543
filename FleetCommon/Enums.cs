namespace FleetCommon
{
  /// <summary>
  /// The notifications that the server sends to the tray.
  /// </summary>
  public enum NotifyType
  {
    ClientUpdate,
    SQLError,
    StartError,
    InvalidLicense,
    ServerExit,
    Exit
  }

  public enum LogLevel
  {
    INFO,
    FATAL
  }

  /// <summary>
  /// Names the logger an entry is written to.
  /// </summary>
  public enum LogType
  {
    WALKIE,
    ERROR,
    SERVER
  }

  public enum ServiceState
  {
    RUNNING,
    ERROR
  }
}
