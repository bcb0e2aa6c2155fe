/*
 * Holds an endpoint's settings as a string-to-string parameter map, created empty and filled by a
 * configuration section.
 */
using System.Collections.Generic;

namespace DCAL.Config
{
  public class EndPointConfig
  {
    private IDictionary<string, string> _parameters;
    public IDictionary<string, string> Parameters
    {
      get { return _parameters; }
    }

    public EndPointConfig()
    {
      _parameters = new Dictionary<string, string>();
    }
  }
}
