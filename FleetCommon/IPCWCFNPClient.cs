using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FleetCommon
{
  /// <summary>
  /// Receives the server's notifications over a TCP connection to the address's host and port, one
  /// UTF-8 line each: the NotifyType's name, then a space and the text, which may be empty. Not WCF:
  /// under Mono a NetTcpBinding duplex channel never reports that its server went away.
  /// </summary>
  public class IPCWCFNPClient
  {
    private readonly Uri address;
    private TcpClient client;

    public event Action<NotifyType, string> Command;

    /// <summary>
    /// Raised once when the connection ends, a call to Disconnect included.
    /// </summary>
    public event Action Disconnected;

    public IPCWCFNPClient(Uri address)
    {
      this.address = address;
    }

    /// <summary>
    /// Throws when no server listens at the address.
    /// </summary>
    public void Connect()
    {
      client = new TcpClient(address.Host, address.Port);
      var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
      new Thread(() => Read(reader)) { IsBackground = true }.Start();
    }

    public void Disconnect()
    {
      if (client != null)
        client.Close();
    }

    private void Read(StreamReader reader)
    {
      try
      {
        string line;
        while ((line = reader.ReadLine()) != null)
        {
          var parts = line.Split(new[] { ' ' }, 2);
          NotifyType notifyType;
          if (Enum.TryParse(parts[0], out notifyType) && Command != null)
            Command(notifyType, parts.Length > 1 ? parts[1] : "");
        }
      }
      catch (IOException)
      {
      }
      catch (ObjectDisposedException)
      {
      }

      if (Disconnected != null)
        Disconnected();
    }
  }
}
