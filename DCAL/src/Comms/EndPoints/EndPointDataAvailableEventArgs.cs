/*
 * Wraps the bytes of one received packet for data-available event handlers.
 */
using System;

namespace DCAL.Comms.EndPoints
{
  public class EndPointDataAvailableEventArgs : EventArgs
  {
    byte[] _data;
		public byte[] Data
		{
			get { return _data; }
		}
    public EndPointDataAvailableEventArgs(byte[] data)
    {
      _data = data;
    }
  }
}
