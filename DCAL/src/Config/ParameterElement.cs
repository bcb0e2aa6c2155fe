/*
 * Maps one parameter element of the configuration file to its required name and value attributes.
 * Each is stored in the base element's property bag under the same key and defaults to an empty
 * string.
 */
using System.Configuration;

namespace DCAL.Config
{
  /// <summary>
  /// One name/value parameter of an endpoint's configuration section.
  /// </summary>
  public class ParameterElement : ConfigurationElement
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

    [ConfigurationProperty("value", IsRequired = true, DefaultValue = "")]
    public string Value
    {
      get
      {
        return (string)this["value"];
      }
      set
      {
        this["value"] = value;
      }
    }
  }
}
