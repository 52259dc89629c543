/*
 * Registers the diskman.ExtEventSource event source under the WalkieFleetClientLogs log on install
 * and deletes it on uninstall. Each step checks first, since creating an existing source or
 * deleting a missing one throws.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;

namespace FleetService
{
  [RunInstaller(true)]
  public class ExtEventSourcesInstaller : Installer
  {
    public override void Install(IDictionary stateSaver)
    {
      base.Install(stateSaver);
      if (!EventLog.SourceExists("diskman.ExtEventSource"))
      {
        EventLog.CreateEventSource("diskman.ExtEventSource", "WalkieFleetClientLogs");
      }
    }

    public override void Uninstall(IDictionary savedState)
    {
      if (EventLog.SourceExists("diskman.ExtEventSource"))
      {
        EventLog.DeleteEventSource("diskman.ExtEventSource");
      }
      base.Uninstall(savedState);
    }
  }
}
