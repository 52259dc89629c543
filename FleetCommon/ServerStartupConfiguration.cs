/*
 * Keeps the server's startup settings in an XML file beside the program. Load fills AppFolder and
 * ServiceState from that file when it exists. SetServiceState rewrites only the ServiceState
 * element, creating the file if needed, and then updates the property.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace FleetCommon
{
  /// <summary>
  /// The server's startup settings, kept in ServerStartupConfiguration.xml in the program's folder.
  /// </summary>
  public class ServerStartupConfiguration
  {
    private static readonly string FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerStartupConfiguration.xml");

    public ServerStartupConfiguration()
    {
      AppFolder = AppDomain.CurrentDomain.BaseDirectory;
    }

    public string AppFolder { get; private set; }

    public ServiceState ServiceState { get; private set; }

    public void Load()
    {
      if (!File.Exists(FileName))
        return;

      var root = XDocument.Load(FileName).Root;
      // A missing AppFolder element keeps the base directory set by the constructor.
      AppFolder = (string)root.Element("AppFolder") ?? AppFolder;
      var state = root.Element("ServiceState");
      // Without the element the state keeps its value; Enum.Parse throws on text that names no
      // ServiceState member.
      if (state != null)
        ServiceState = (ServiceState)Enum.Parse(typeof(ServiceState), state.Value);
    }

    /// <summary>
    /// Stores the state and keeps whatever else the file holds.
    /// </summary>
    public void SetServiceState(ServiceState state)
    {
      var document = File.Exists(FileName) ? XDocument.Load(FileName) : new XDocument(new XElement("ServerStartupConfiguration"));
      document.Root.SetElementValue("ServiceState", state);
      document.Save(FileName);
      ServiceState = state;
    }
  }
}
