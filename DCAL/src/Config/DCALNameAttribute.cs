using System;

namespace DCAL.Config
{
  /// <summary>
  /// Names the configuration parameter that sets the property.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class DCALNameAttribute : Attribute
  {
    string _name;

    public string Name { get { return _name; } }

    public DCALNameAttribute(string name)
    {
      _name = name;
    }
  }
}
