/*
 * Adds to the endpoint parameters a map from location name to address, filled by
 * NetworkEndPointConfigSection.ToConfig.
 */
using System.Collections.Generic;
using DCAL.Config;

namespace DCAL.Comms.EndPoints
{
  public class NetworkEndPointConfig : EndPointConfig
	{
		private IDictionary<string, string> _locations;
		public IDictionary<string, string> Locations
		{
			get { return _locations; }
		}

		public NetworkEndPointConfig()
		{
			_locations = new Dictionary<string, string>();
		}
	}
}
