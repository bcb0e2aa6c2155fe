/*
 * Describes how to reach a network endpoint: operating mode, IP address and port, plus a
 * connection string. Each DCALName attribute gives the configuration key for a property. Each
 * DCALValueConverter names one of the static string conversion methods below, matching the
 * property's type.
 */
using System;
using System.Net;
using System.Net.Sockets;
using DCAL.Config;


namespace DCAL.Comms.EndPoints
{
	public class NetworkEndPointInfo : IEndPointInfo
	{
		[DCALName("ConnectionString")]
		public string ConnectionString { get; set; }

    public Type EndPointType
    {
      get { return typeof(NetworkEndPoint); }
    }
    
    public enum OperatingMode
		{
			Server,
			Client
		}

    [DCALValueConverter("OperatingModeFromString")]
    [DCALName("OperatingMode")]
    public OperatingMode Mode { get; set; }

    [DCALValueConverter("IPAddressFromstring")]
    [DCALName("IPAddress")]
    public IPAddress IPAddress { get; set; }

    [DCALValueConverter("PortFromString")]
    [DCALName("Port")]
    public int Port { get; set; }

		public NetworkEndPointInfo()
		{
		}

    public NetworkEndPointInfo(string connectionString, OperatingMode mode, IPAddress ipAddress, int port)
		{
			Mode = mode;
			IPAddress = ipAddress;
			Port = port;
      ConnectionString = connectionString;
		}

    public static OperatingMode OperatingModeFromString(string value)
    {
      // Matching ignores case, so "Client", "SERVER" and "client" are all accepted; any other
      // value throws ArgumentException.
      if (value.ToLower() == "client")
      {
        return OperatingMode.Client;
      }
      else
        if (value.ToLower() == "server")
        {
          return OperatingMode.Server;
        }
      throw new ArgumentException(value + " is not a valid value");
    }

    public static IPAddress IPAddressFromstring(string value)
    {
      // IPAddress.Parse throws FormatException for text that is not an IPv4 or IPv6 address.
      return IPAddress.Parse(value);
    }

    public static int PortFromString(string value)
    {
      // Any Int32 text is accepted with no port-range check here; a null string gives 0.
      return Convert.ToInt32(value);
    }

		public override string ToString()
		{
			return "{ConnectionString=" + ConnectionString + ",OperatingMode=" + Mode.ToString() + ",IPAddress=" + IPAddress.ToString() + ",Port=" + Port.ToString() + "}";
		}
	}
}
