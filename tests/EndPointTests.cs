/*
 * Checks the endpoint lookups against the NetworkEndPoint configuration: listing its locations,
 * reading its section, and building endpoint info from configured or supplied parameters. The last
 * test connects a server and a client NetworkEndPoint on the configured address. It checks that
 * packets pass both ways, that a split length prefix still frames a packet, and that the server
 * can send while new clients join.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DCAL.Comms.EndPoints;
using Xunit;
using EndPoint = DCAL.Comms.EndPoints.EndPoint;

namespace Tests
{
  /// <summary>
  /// Runs against the endPoints/NetworkEndPoint section of this project's App.config.
  /// </summary>
  public class EndPointTests
  {
    /// <summary>
    /// The string overloads of the lookups get this name and must find the same section as the Type
    /// overloads.
    /// </summary>
    static readonly string NetworkEndPointName = typeof(NetworkEndPoint).AssemblyQualifiedName;

    [Fact]
    public void QueryEndPointLocationListsTheConfiguredLocations()
    {
      // The name, Type and generic overloads must all give the same two locations, in
      // configuration order.
      var lists = new[] {
        EndPoint.QueryEndPointLocation(NetworkEndPointName),
        EndPoint.QueryEndPointLocation(typeof(NetworkEndPoint)),
        EndPoint.QueryEndPointLocation<NetworkEndPoint>() };
      foreach (var locations in lists)
      {
        Assert.Equal(new[] { "127.0.0.1:47651", "127.0.0.1:47652" }, locations.Select(l => l.ConnectionString));
        Assert.All(locations, l => Assert.Equal(typeof(NetworkEndPointInfo), l.EndPointInfoType));
      }

      // A type with no endpoint section throws, unless the second argument asks for null instead.
      Assert.Throws<InvalidOperationException>(() => EndPoint.QueryEndPointLocation(typeof(NetworkEndPointInfo)));
      Assert.Null(EndPoint.QueryEndPointLocation(typeof(NetworkEndPointInfo), true));
    }

    [Fact]
    public void GetEndPointConfigurationReadsTheSection()
    {
      var config = Assert.IsType<NetworkEndPointConfig>(EndPoint.GetEndPointConfiguration<NetworkEndPoint>());
      Assert.Equal("Server", config.Parameters["OperatingMode"]);
      Assert.Equal("127.0.0.1", config.Parameters["IPAddress"]);
      Assert.Equal("47651", config.Parameters["Port"]);
      Assert.Equal("127.0.0.1:47652", config.Locations["Vehicle"]);

      Assert.Throws<InvalidOperationException>(() => EndPoint.GetEndPointConfiguration(typeof(NetworkEndPointInfo)));
    }

    [Fact]
    public void GetEndPointInfoFromConfigConvertsTheParameters()
    {
      var info = Assert.IsType<NetworkEndPointInfo>(EndPoint.GetEndPointInfoFromConfig(NetworkEndPointName, "127.0.0.1:47651"));
      Assert.Equal(NetworkEndPointInfo.OperatingMode.Server, info.Mode);
      Assert.Equal(IPAddress.Loopback, info.IPAddress);
      Assert.Equal(47651, info.Port);
      Assert.Equal("127.0.0.1:47651", info.ConnectionString);
    }

    [Fact]
    public void QueryEndPointInfoConvertsTheArguments()
    {
      var args = new Dictionary<string, string> { { "OperatingMode", "client" }, { "IPAddress", "127.0.0.1" }, { "Port", "47653" } };
      // Supplied arguments go through the same conversions; the mode matches regardless of case,
      // and a name that is not a mode throws.
      var info = Assert.IsType<NetworkEndPointInfo>(EndPoint.QueryEndPointInfo(typeof(NetworkEndPoint), "bench", args));
      Assert.Equal(NetworkEndPointInfo.OperatingMode.Client, info.Mode);
      Assert.Equal(IPAddress.Loopback, info.IPAddress);
      Assert.Equal(47653, info.Port);
      Assert.Equal("bench", info.ConnectionString);

      args["OperatingMode"] = "Listener";
      Assert.Throws<InvalidOperationException>(() => EndPoint.QueryEndPointInfo(typeof(NetworkEndPoint), "bench", args));
    }

    [Fact]
    public void NetworkEndPointsExchangePacketsBothWays()
    {
      var serverInfo = (NetworkEndPointInfo)EndPoint.GetEndPointInfoFromConfig(NetworkEndPointName, "server");
      var clientInfo = new NetworkEndPointInfo("client", NetworkEndPointInfo.OperatingMode.Client, serverInfo.IPAddress, serverInfo.Port);
      var server = new NetworkEndPoint();
      var client = new NetworkEndPoint();
      var serverReceived = new BlockingCollection<byte[]>();
      var clientReceived = new BlockingCollection<byte[]>();
      server.DataAvailable += (sender, e) => serverReceived.Add(e.Data);
      client.DataAvailable += (sender, e) => clientReceived.Add(e.Data);
      var shortPacket = new byte[] { 0x10, 0x02, 0x3E };
      var longPacket = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

      server.Connect(serverInfo);
      // The listener starts on the server's own thread, after Connect returns.
      for (int tries = 0; !client.Connected; tries++)
      {
        try
        {
          // Connect fails with SocketException until the listener is up; the filter retries every
          // 100 ms while tries is under 50, so after about five seconds the exception escapes and
          // fails the test.
          client.Connect(clientInfo);
        }
        catch (SocketException) when (tries < 50)
        {
          Thread.Sleep(100);
        }
      }

      client.Send(shortPacket);
      client.Send(longPacket);
      Assert.Equal(shortPacket, Next(serverReceived));
      Assert.Equal(longPacket, Next(serverReceived));
      // ReadDataBuffer returns everything received so far as one run in arrival order, even though
      // the events had already delivered each packet whole.
      Assert.Equal(shortPacket.Concat(longPacket), server.ReadDataBuffer());

      server.Send(longPacket);
      server.Send(shortPacket);
      Assert.Equal(longPacket, Next(clientReceived));
      Assert.Equal(shortPacket, Next(clientReceived));
      Assert.Equal(longPacket.Concat(shortPacket), client.ReadDataBuffer());

      // A length prefix that arrives in two segments still frames the packet.
      var peer = new TcpClient(serverInfo.IPAddress.ToString(), serverInfo.Port) { NoDelay = true };
      // NoDelay sends the lone 0x03 in its own segment, and the pause below lets the server read
      // it first; with the 0x00 that follows it forms the little-endian length 3 of the three data
      // bytes.
      peer.GetStream().Write(new byte[] { 0x03 }, 0, 1);
      Thread.Sleep(200);
      peer.GetStream().Write(new byte[] { 0x00, 0x10, 0x02, 0x3E }, 0, 4);
      Assert.Equal(shortPacket, Next(serverReceived));

      // The server sends while more clients connect, and its accept thread adds them to the
      // connections that Send goes through.
      var others = Enumerable.Range(0, 5).Select(i => new NetworkEndPoint()).ToArray();
      var connecting = new Thread(() => { foreach (var other in others) other.Connect(clientInfo); });
      connecting.Start();
      // Sends repeat as long as connections are still being added, so Send and the accept thread
      // use the connection list at the same time.
      while (connecting.IsAlive)
      {
        server.Send(shortPacket);
      }
      foreach (var other in others)
      {
        other.Disconnect();
      }

      client.Disconnect();
      server.Disconnect();
      peer.Close();
      Assert.False(client.Connected);
      Assert.False(server.Connected);
    }

    /// <summary>
    /// Waits up to five seconds for the next packet an event delivered and fails the test if none
    /// comes.
    /// </summary>
    static byte[] Next(BlockingCollection<byte[]> received)
    {
      byte[] data;
      Assert.True(received.TryTake(out data, 5000), "no packet arrived");
      return data;
    }
  }
}
