using System;
using System.Collections.Generic;
using System.Reflection;
using DCAL.Config;

namespace DCAL.Comms.EndPoints
{
  /// <summary>
  /// Common base of the endpoints: keeps the receive buffer, raises DataAvailable and builds
  /// endpoint info from configuration parameters.
  /// </summary>
  public abstract class BaseEndPoint : IComEndPoint
  {
    private List<byte> _dataBuffer = new List<byte>();

    public event EventHandler<EndPointDataAvailableEventArgs> DataAvailable;

    public abstract bool Connected { get; }
    public abstract void Connect(IEndPointInfo endPointInfo);
    public abstract void Disconnect();
    public abstract void Send(byte[] data);
    public abstract void Send(byte[] data, int timeout);
    public abstract void FlushReceiveBuffers();
    public abstract IEndPointInfo GetEndPointInfo(IDictionary<string, string> parameters);

    /// <summary>
    /// Returns everything received since the last call, or since connecting, and empties the buffer.
    /// </summary>
    public byte[] ReadDataBuffer()
    {
      lock (_dataBuffer)
      {
        byte[] data = _dataBuffer.ToArray();
        _dataBuffer.Clear();
        return data;
      }
    }

    protected void WriteToDataBuffer(byte[] data)
    {
      lock (_dataBuffer)
      {
        _dataBuffer.AddRange(data);
      }
    }

    protected void OnDataAvailable(object sender, EndPointDataAvailableEventArgs e)
    {
      var handler = DataAvailable;
      if (handler != null)
      {
        handler(sender, e);
      }
    }

    /// <summary>
    /// Empties the receive buffer, so a new connection starts with nothing buffered.
    /// </summary>
    protected virtual void PreConnect(IEndPointInfo endPointInfo)
    {
      lock (_dataBuffer)
      {
        _dataBuffer.Clear();
      }
    }

    protected virtual void PostConnect(IEndPointInfo endPointInfo)
    {
    }

    protected virtual void PreDisconnect()
    {
    }

    protected virtual void PostDisconnect()
    {
    }

    /// <summary>
    /// Makes a T and sets each property whose DCALName is among the parameters, through the static
    /// method of T that its DCALValueConverter names where it has one, else as the string.
    /// </summary>
    protected static T GetEndPointInfoForType<T>(IDictionary<string, string> parameters) where T : new()
    {
      var info = new T();
      foreach (var property in typeof(T).GetProperties())
      {
        var names = Reflect.FindAttribute<DCALNameAttribute>(property);
        if ((names.Count == 0) || !parameters.ContainsKey(names[0].Name))
        {
          continue;
        }

        object value = parameters[names[0].Name];
        var converters = Reflect.FindAttribute<DCALValueConverterAttribute>(property);
        if (converters.Count > 0)
        {
          value = typeof(T).InvokeMember(converters[0].MethodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] { value });
        }
        property.SetValue(info, value, null);
      }
      return info;
    }
  }
}
