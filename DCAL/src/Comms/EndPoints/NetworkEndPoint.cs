using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Net;

namespace DCAL.Comms.EndPoints
{
	/// <summary>
	/// These attributes tie this type to the reflective lookups in EndPoint; the method names must
	/// match the static members below.
	/// </summary>
	[EndPoint.QueryEndPointLocationAttribute("QueryDeviceLocations")]
  [EndPoint.ConfigSectionNameAttribute("endPoints/NetworkEndPoint")]
  [EndPoint.QueryEndPointInfoAttribute("QueryEndPointInfo")]
	public class NetworkEndPoint : BaseEndPoint
	{
		private bool _connected;
		List<Connection> _connections;
		IEndPointInfo _endPointInfo;
		Thread _serverThread;
		TcpListener _serverListener;

    public override bool Connected
    {
      get { return _connected; }
    }

    public NetworkEndPoint()
		{
		}

    /// <summary>
    /// Assumes the info is a NetworkEndPointInfo; any other type makes the cast null and the Mode
    /// check throw.
    /// </summary>
    public override void Connect(IEndPointInfo endPointInfo)
    {
      base.PreConnect(endPointInfo);

      _endPointInfo = endPointInfo;
      // A fresh list on each connect drops any connections left from a previous session.
      _connections = new List<Connection>();

      var info = endPointInfo as NetworkEndPointInfo;
      if (info.Mode == NetworkEndPointInfo.OperatingMode.Server)
      {
        LaunchServerThread(endPointInfo, this);
      }
      else
        if (info.Mode == NetworkEndPointInfo.OperatingMode.Client)
        {
          // Client mode opens one connection synchronously, so Connect throws if the host cannot
          // be reached.
          TcpClient client = new TcpClient(info.IPAddress.ToString(), info.Port);
          AddNewConnection(this, client);
        }

      _connected = true;

      base.PostConnect(endPointInfo);
    }

    public override void Disconnect()
		{
      base.PreDisconnect();

      var info = _endPointInfo as NetworkEndPointInfo;

      if (info.Mode == NetworkEndPointInfo.OperatingMode.Server)
      {
        // A read thread that sees its peer close removes its connection under the same lock.
        lock (this)
        {
          foreach (Connection conn in _connections)
          {
            // A zero linger timeout makes Close reset the socket rather than wait for unsent data.
            conn.Client.LingerState = new LingerOption(true, 0);
            conn.Client.GetStream().Close();
            conn.Client.Close();
            // Aborting the read thread ends its blocking read; the stream is closed first, so a
            // pending read fails anyway.
            conn.Thread.Abort();
          }
          _connections.Clear();
        }
        // The listener is stopped before the accept thread is aborted, so AcceptTcpClient throws
        // instead of taking a new client and the accept loop ends. Mono crashes when an abort lands
        // while that thread is still throwing, so it is given time to end first.
        _serverListener.Stop();
        _serverThread.Join(1000);
        _serverThread.Abort();
      }
      else
        if (info.Mode == NetworkEndPointInfo.OperatingMode.Client)
        {
          lock (this)
          {
            // The read thread may already have removed a dead connection, so the list can be empty
            // here.
            if (_connections.Count > 0)
            {
              var connection = _connections[0];
              connection.Client.LingerState = new LingerOption(true, 0);
              connection.Client.GetStream().Close();
              connection.Client.Close();
              _connections.RemoveAt(0);
              connection.Thread.Abort();
            }
          }
        }
      _connected = false;

      base.PostDisconnect();
		}

    public override void Send(byte[] data)
    {
      // -1 marks no timeout; the timeout is not used when writing.
      Send(data, -1);
    }

    /// <summary>
    /// Each packet goes to every open connection, prefixed with its length as two little-endian
    /// bytes; for example, 300 bytes gives 0x2C 0x01. A payload over 65535 bytes does not fit the
    /// prefix and is refused.
    /// </summary>
    public override void Send(byte[] data, int timeout)
    {
      byte[] lengthData = new byte[2];

      if (data.Length > 0xFFFF)
      {
        throw new ArgumentException("A packet holds at most 65535 bytes", "data");
      }
      // The server and read threads add and remove connections under the same lock.
      lock (this)
      {
        foreach (Connection conn in _connections)
        {
          NetworkStream stream = conn.Client.GetStream();
          lengthData[0] = (byte)((data.Length & 0xFF));
          lengthData[1] = (byte)((data.Length >> 8));

          stream.Write(lengthData, 0, lengthData.Length);
          stream.Write(data, 0, data.Length);
        }
      }
    }

    public override void FlushReceiveBuffers()
    {
    }

    public static List<EndPoint.EndPointLocation> QueryDeviceLocations()
    {
      var result = new List<EndPoint.EndPointLocation>();
      // Needs the section to be a NetworkEndPointConfigSection; otherwise the cast gives null and
      // the loop throws.
      var config = EndPoint.GetEndPointConfiguration(typeof(NetworkEndPoint)) as NetworkEndPointConfig;
      foreach (string connectionString in config.Locations.Values)
      {
        // The location name is dropped; only the address goes on as the connection string.
        result.Add(new EndPoint.EndPointLocation(connectionString, "", typeof(NetworkEndPointInfo)));
      }
      return result;
    }

    public static IEndPointInfo QueryEndPointInfo(string connectString, Dictionary<string, string> args)
    {
      var info = GetEndPointInfoForType<NetworkEndPointInfo>(args);
      info.ConnectionString = connectString;
      return info;
    }

    public override IEndPointInfo GetEndPointInfo(IDictionary<string, string> parameters)
    {
      return GetEndPointInfoForType<NetworkEndPointInfo>(parameters);
    }

    private class Connection
		{
			public TcpClient Client;
			public Thread Thread;
			public NetworkEndPoint EndPoint;

			public Connection(TcpClient client, Thread thread, NetworkEndPoint endPoint)
			{
				Client = client;
				Thread = thread;
				EndPoint = endPoint;
			}
		}

		/// <summary>
		/// Per-connection loop that reads a two-byte length, then exactly that many bytes, then
		/// raises DataAvailable.
		/// </summary>
		private static void ClientReadThread(object connection)
		{
      byte[] byteLength = new byte[2];
			while (true)
			{
				try
				{
					NetworkStream stream = (connection as Connection).Client.GetStream();
		
          NetworkEndPoint endPoint = (connection as Connection).EndPoint;
          int prefixRead = stream.Read(byteLength, 0, byteLength.Length);
          // A prefix split over two segments is completed with a second read.
          if (prefixRead == 1)
          {
            prefixRead = stream.Read(byteLength, 1, 1);
          }
          // A zero read means the peer closed the connection.
          if (prefixRead == 0) //first 2 bytes of payload tell us...
					{
            endPoint.DisconnectClient(connection as Connection); //!!! stream is dead, must rebuild endpoint !!!
					}
					else
					{
            // Little-endian: low byte first, so 0x2C 0x01 gives 300.
            int length = byteLength[0] + (byteLength[1] << 8); // ...the length of the received packet
            byte[] data = new byte[length];

						int offset = 0;
						int bytesRead = 0;
						while (offset < data.Length && (bytesRead = stream.Read(data, offset, data.Length - offset)) > 0)
						{
							offset += bytesRead;
						}

						// A stream that ends before the whole packet is read is dead; a zero-length
						// packet is an empty message.
						if (offset < data.Length)
						{
							endPoint.DisconnectClient(connection as Connection); //!!! stream is dead, must rebuild endpoint !!!
						}
						else
						{
							EndPointDataAvailableEventArgs e = new EndPointDataAvailableEventArgs(data);
							// The data is buffered before the event is raised, so handlers can
							// already read it from the buffer.
							endPoint.WriteToDataBuffer(data);
							endPoint.OnDataAvailable(endPoint, e);
						}
					}
				}
				catch (Exception)
				{
					//Connection has been lost, terminate read thread;
					break;
				}
			}
		}

		private static void ServerThread(object endPoint)
		{
			NetworkEndPoint parentEndPoint = endPoint as NetworkEndPoint;
			parentEndPoint._serverListener.Start();
			while (true)
			{
				try
				{
					TcpClient client = parentEndPoint._serverListener.AcceptTcpClient();
					client.LingerState = new LingerOption(true, 0);
					parentEndPoint.AddNewConnection(parentEndPoint, client);
				}
				catch (InvalidOperationException)
				{
					// The listener has been stopped; accepting again would throw at once, forever.
					break;
				}
				catch (Exception)
				{
				}
			}
		}

		private static void LaunchServerThread(IEndPointInfo endPointInfo, NetworkEndPoint endPoint)
		{
			NetworkEndPointInfo networkInfo = endPointInfo as NetworkEndPointInfo;
			endPoint._serverListener = new TcpListener(networkInfo.IPAddress, networkInfo.Port);
			endPoint._serverThread = new Thread(ServerThread);
			endPoint._serverThread.Name = "NetworkEndPoint_Server_";
			endPoint._serverThread.Start(endPoint);

      // Connected is set before the listener has started on the new thread.
      endPoint._connected = true;
		}

		private void AddNewConnection(NetworkEndPoint endPoint, TcpClient client)
		{
			Thread thread = new Thread(ClientReadThread);
			Connection connection = new Connection(client, thread, endPoint);
			// The connection is added to the list before its thread starts, so its read thread
			// never sees it missing.
			lock (this)
			{
				_connections.Add(connection);
			}
			thread.Name = "ReadThread";
			thread.Start(connection);
		}

		/// <summary>
		/// Called on the connection's own read thread, so the final Abort ends the calling thread.
		/// </summary>
		private void DisconnectClient(Connection connection)
		{
			lock (this)
			{
				_connections.Remove(connection);
				connection.Client.LingerState = new LingerOption(true, 0); 
				connection.Client.GetStream().Close();
				connection.Client.Close();
				connection.Thread.Abort();
			}
		}
  }
}
