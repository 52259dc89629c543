/*
 * Installs the program as a Windows service that starts automatically and runs under the
 * LocalSystem account, with the patch step placed ahead of the service installers. On uninstall,
 * the "clean" installer parameter decides whether the event source that the service installer
 * registers is removed or left in place.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;
using System.Collections;
using StringResources;

namespace FleetService
{
  [RunInstaller(true)]
  public class ProjectInstaller : Installer
  {
    private PatchInstaller patchInstaller;
    private ServiceProcessInstaller serviceProcessInstaller;
    private ServiceInstaller serviceInstaller;

    /// <summary>
    /// PatchInstaller comes first, so a misplaced event source is deleted before the installers
    /// after it register the service again.
    /// </summary>
    public ProjectInstaller()
    {
      patchInstaller = new PatchInstaller();
      serviceProcessInstaller = new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem };
      serviceInstaller = new ServiceInstaller { ServiceName = StringCatalog.rgAPc97tD(0), StartType = ServiceStartMode.Automatic };
      Installers.AddRange(new Installer[] { patchInstaller, serviceProcessInstaller, serviceInstaller });
    }

    public override void Uninstall(IDictionary savedState)
    {
      foreach (Installer installer in serviceInstaller.Installers)
      {
        // This is set before base.Uninstall, which runs the nested installers. Only the first
        // EventLogInstaller found is changed, and without clean its source is kept.
        if (installer is EventLogInstaller)
        {
          ((EventLogInstaller) installer).UninstallAction = Context.IsParameterTrue("clean") ? UninstallAction.Remove : UninstallAction.NoAction;
          break;
        }
      }
      base.Uninstall(savedState);
    }
  }
}
