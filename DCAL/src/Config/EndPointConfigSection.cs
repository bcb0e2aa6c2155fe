/*
 * Base app.config section for endpoints, exposing an optional Test flag and a parameters
 * collection that ToConfig copies into an EndPointConfig.
 */
using System.Configuration;

namespace DCAL.Config
{
  public class EndPointConfigSection : ConfigurationSection
  {
    [ConfigurationProperty("Test", IsRequired = false, DefaultValue = false)]
    public bool Test
    {
      get { return (bool)this["Test"]; }
      set { this["Test"] = value; }
    }

    [ConfigurationProperty("parameters", IsDefaultCollection = false)]
    public ParameterElementCollection Parameters
    {
      get { return (ParameterElementCollection)this["parameters"]; }
    }

    public virtual EndPointConfig ToConfig()
    {
      var endPoint = new EndPointConfig();

      foreach (ParameterElement param in Parameters)
      {
        // Dictionary.Add throws on a repeated key, so each parameter name may appear only once in
        // the resulting map.
        endPoint.Parameters.Add(param.Name, param.Value);
      }
      return endPoint;
    }
  }
}
