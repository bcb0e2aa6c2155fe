using System;
using System.Collections.Generic;

namespace DCAL.Comms.EndPoints
{
  /// <summary>
  /// An endpoint that connects to a device, sends packets to it and reports the packets it
  /// receives through DataAvailable.
  /// </summary>
  public interface IComEndPoint
  {
    event EventHandler<EndPointDataAvailableEventArgs> DataAvailable;

    bool Connected { get; }
    void Connect(IEndPointInfo endPointInfo);
    void Disconnect();
    void Send(byte[] data);
    void Send(byte[] data, int timeout);
    void FlushReceiveBuffers();
    IEndPointInfo GetEndPointInfo(IDictionary<string, string> parameters);
  }
}
