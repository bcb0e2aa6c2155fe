/*
 * Reads the network endpoint's app.config section, which adds a locations collection of name and
 * address elements to the inherited parameters. ToConfig flattens both into a
 * NetworkEndPointConfig, and NetworkEndPoint.QueryDeviceLocations turns that into one location per
 * configured address.
 */
using System.Configuration;

namespace DCAL.Comms.EndPoints
{
  public class NetworkEndPointConfigSection : DCAL.Config.EndPointConfigSection
  {
		public class LocationElement : ConfigurationElement
		{
			[ConfigurationProperty("name", IsRequired = true, DefaultValue = "")]
			public string Name
			{
				get
				{
					return (string)this["name"];
				}
				set
				{
					this["name"] = value;
				}
			}

			[ConfigurationProperty("address", IsRequired = true, DefaultValue = "")]
			public string Address
			{
				get
				{
					return (string)this["address"];
				}
				set
				{
					this["address"] = value;
				}
			}
		}

		public class LocationElementCollection : ConfigurationElementCollection
		{
			protected override ConfigurationElement CreateNewElement()
			{
				return new LocationElement();
			}

			protected override object GetElementKey(ConfigurationElement element)
			{
				// The name is the element's key in the collection and becomes its key in the
				// Locations dictionary built by ToConfig.
				return ((LocationElement)element).Name;
			}
		}

		[ConfigurationProperty("locations", IsDefaultCollection = false)]
		public LocationElementCollection Locations
		{
			get { return (LocationElementCollection)this["locations"]; }
		}

		public override Config.EndPointConfig ToConfig()
		{
			var ep			 = new NetworkEndPointConfig();
			// The base conversion yields a plain EndPointConfig, so its parameters are copied
			// across to make the derived config carry them alongside the locations.
			var baseConfig = base.ToConfig();
			foreach (var param in baseConfig.Parameters)
			{
				ep.Parameters.Add(param.Key, param.Value);
			}
			foreach (LocationElement loc in Locations)
			{
				ep.Locations.Add(loc.Name, loc.Address);
			}

			return ep;
		}
  }
}
