using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;

namespace FleetService
{
  public class PatchInstaller : Installer
  {
    public override void Install(IDictionary stateSaver)
    {
      // A source registered under any log other than WalkieFleetClientLogs is deleted, so it can
      // be registered again under that log by the nested installers, which run after it.
      if (EventLog.SourceExists("diskman.ServiceEventSource") && EventLog.LogNameFromSourceName("diskman.ServiceEventSource", ".") != "WalkieFleetClientLogs")
      {
        EventLog.DeleteEventSource("diskman.ServiceEventSource");
      }
      if (EventLog.SourceExists("diskman.ExtEventSource") && EventLog.LogNameFromSourceName("diskman.ExtEventSource", ".") != "WalkieFleetClientLogs")
      {
        EventLog.DeleteEventSource("diskman.ExtEventSource");
      }
      base.Install(stateSaver);
    }
  }
}
