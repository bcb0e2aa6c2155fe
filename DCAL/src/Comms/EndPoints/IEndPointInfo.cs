using System;

namespace DCAL.Comms.EndPoints
{
  /// <summary>
  /// Connection details for one endpoint, and the type of endpoint they are meant for.
  /// </summary>
  public interface IEndPointInfo
  {
    string ConnectionString { get; set; }
    Type EndPointType { get; }
  }
}
