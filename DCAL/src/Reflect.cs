using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DCAL
{
  /// <summary>
  /// Reflection helpers for the attributes that tie types and properties to DCAL's lookups.
  /// </summary>
  public static class Reflect
  {
    /// <summary>
    /// Returns the attributes of type T on a type or member, inherited ones included.
    /// </summary>
    public static IList<T> FindAttribute<T>(MemberInfo member) where T : System.Attribute
    {
      return member.GetCustomAttributes(typeof(T), true).Cast<T>().ToList();
    }
  }
}
