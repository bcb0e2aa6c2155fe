/*
 * Loads a utility file with its application image and optional calibration image, orders the
 * resulting messages, and sends each one over a local client connection to a server endpoint built
 * from configuration. The server's DataAvailable handler counts arrivals so Main can wait for the
 * whole batch before both endpoints disconnect. Exit codes are 2 for too few arguments, 1 for any
 * exception and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BraraLia;
using DCAL.Comms.EndPoints;

namespace Example
{
  /// <summary>
  /// Example UTILITY APPLICATION.s19 [CALIBRATION.s19]: turns the images into utility messages and
  /// sends them from a client NetworkEndPoint to the server endpoint configured in App.config.
  /// </summary>
  public static class Program
  {
    public static int Main(string[] args)
    {
      if (args.Length < 2)
      {
        Console.Error.WriteLine("usage: Example UTILITY APPLICATION.s19 [CALIBRATION.s19]");
        return 2;
      }
      try
      {
        var application = ReadImage(args[1]);
        var calibration = args.Length > 2 ? ReadImage(args[2]) : null;
        var utility = new UtilityFile(File.OpenRead(args[0]), application, calibration);

        // The first configured location supplies the server's parameters; the client below copies
        // its address, port and connection string but runs in client mode, so it connects to that
        // server.
        var locations = EndPoint.QueryEndPointLocation<NetworkEndPoint>();
        var serverInfo = (NetworkEndPointInfo)EndPoint.GetEndPointInfoFromConfig(typeof(NetworkEndPoint).AssemblyQualifiedName, locations[0].ConnectionString);
        var clientInfo = new NetworkEndPointInfo(serverInfo.ConnectionString, NetworkEndPointInfo.OperatingMode.Client, serverInfo.IPAddress, serverInfo.Port);

        // Messages go out in this order: programming instructions, then the calibration if one was
        // given, then the application.
        var messages = new List<byte[]>(utility.ProgrammingInstructions);
        if (utility.Calibration != null)
        {
          messages.AddRange(utility.Calibration);
        }
        messages.AddRange(utility.Application);

        Console.WriteLine("Part number 0x{0:X8}, data address 0x{1:X6}, {2} bytes per message", utility.UtilityHeader.PartNumber, utility.UtilityHeader.DataAddress, utility.UtilityHeader.DataBytesPerMessage);

        int received = 0;
        var allReceived = new ManualResetEvent(false);
        var server = new NetworkEndPoint();
        var client = new NetworkEndPoint();
        server.DataAvailable += (sender, e) =>
        {
          Console.WriteLine("{0} received {1:X2}{2:X2}{3:X2}, {4} bytes", serverInfo.ConnectionString, e.Data[0], e.Data[1], e.Data[2], e.Data.Length);
          // Interlocked keeps the count correct because the handler may run off the main thread;
          // the event is set exactly when the count reaches the number of messages sent.
          if (Interlocked.Increment(ref received) == messages.Count)
          {
            allReceived.Set();
          }
        };

        server.Connect(serverInfo);
        // The server's listener starts on its own thread after Connect returns.
        Thread.Sleep(200);
        client.Connect(clientInfo);
        foreach (var message in messages)
        {
          client.Send(message);
        }
        // Waits at most five seconds; Main then disconnects and returns 0 whether or not every
        // message arrived.
        allReceived.WaitOne(5000);
        client.Disconnect();
        server.Disconnect();
        return 0;
      }
      catch (Exception e)
      {
        Console.Error.WriteLine(e.Message);
        return 1;
      }
    }

    static Stream ReadImage(string path)
    {
      // Only the first page of the parsed hex file becomes the image.
      return new MemoryStream(new HexFile(path, 0, 0xFF).Pages[0].Data);
    }
  }
}
