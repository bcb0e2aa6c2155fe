using System;

namespace DCAL.Config
{
  /// <summary>
  /// Names the public static method of the declaring type that turns the parameter string into
  /// the property's value.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class DCALValueConverterAttribute : Attribute
  {
    string _methodName;

    public string MethodName { get { return _methodName; } }

    public DCALValueConverterAttribute(string methodName)
    {
      _methodName = methodName;
    }
  }
}
