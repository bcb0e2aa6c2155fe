using System.Configuration;

namespace DCAL.Config
{
  public class ParameterElementCollection : ConfigurationElementCollection
  {
    protected override ConfigurationElement CreateNewElement()
    {
      return new ParameterElement();
    }

    /// <summary>
    /// Parameters are keyed by name, so two entries with the same name clash.
    /// </summary>
    protected override object GetElementKey(ConfigurationElement element)
    {
      return ((ParameterElement)element).Name;
    }
  }
}
