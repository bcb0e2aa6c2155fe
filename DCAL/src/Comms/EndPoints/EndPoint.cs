/*
 * Reads class-level attributes on an endpoint type by reflection and acts on them. One names a
 * public static method that lists locations, one names a public static method that builds endpoint
 * info from a connection string and arguments, and one names the app.config section holding the
 * type's settings. Query methods invoke the named method and cast its result. Configuration
 * methods read the section and convert it through its virtual ToConfig, and nothing is cached
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Configuration;
using DCAL.Config;
using System.Net;


namespace DCAL.Comms.EndPoints
{
	public static class EndPoint
	{
		/// <summary>
		/// One reachable place for an endpoint, with the IEndPointInfo type that describes how to
		/// connect there.
		/// </summary>
		public class EndPointLocation
		{
			public string ConnectionString { get; set; }
			public string Description { get; set; }
			public Type EndPointInfoType { get; set; }

			public EndPointLocation() { }
			public EndPointLocation(string connectionString, string description, Type endPointType)
			{ 
				ConnectionString = connectionString;
				Description = description;
				EndPointInfoType = endPointType;	
			}
		}
    
    /// <summary>
    /// Names the public static method that QueryEndPointLocation invokes; that method must return a
    /// List&lt;EndPointLocation&gt;.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class QueryEndPointLocationAttribute : Attribute
    {
      string _methodName;

      public string MethodName { get { return _methodName; } }

      public QueryEndPointLocationAttribute(string methodName)
      {
        _methodName = methodName;
      }
    }

    /// <summary>
    /// Names the public static method that QueryEndPointInfo invokes with a connection string and
    /// an argument dictionary.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class QueryEndPointInfoAttribute : Attribute
    {
      string _methodName;

      public string MethodName { get { return _methodName; } }

      public QueryEndPointInfoAttribute(string methodName)
      {
        _methodName = methodName;
      }
    }

    /// <summary>
    /// Gives the path, such as endPoints/NetworkEndPoint, that is passed to
    /// ConfigurationManager.GetSection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigSectionNameAttribute : Attribute
    {
      public string Name { get; set; }

      public ConfigSectionNameAttribute(string name)
      {
        Name = name;
      }
    }
    
    public static IList<EndPointLocation> QueryEndPointLocation(string type, bool supressNotFoundException, params object[] args)
    {
      // An unqualified type name is looked up only in the calling assembly and mscorlib, so
      // endpoint types in other assemblies need an assembly-qualified name.
      return QueryEndPointLocation(Type.GetType(type), supressNotFoundException, args);
    }

    public static IList<EndPointLocation> QueryEndPointLocation(string type, params object[] args)
    {
      return QueryEndPointLocation(Type.GetType(type), args);
    }

    public static IList<EndPointLocation> QueryEndPointLocation(Type T, bool supressNotFoundException, params object[] args)
    {
      var attributes = Reflect.FindAttribute<QueryEndPointLocationAttribute>(T);

      // Exactly one attribute must be found; none or several both count as unsupported, which
      // throws unless suppressed, in which case null is returned.
      if ((attributes.Count == 0) || (attributes.Count > 1))
      {
        if (!supressNotFoundException)
        {
          throw new InvalidOperationException("QueryEndPointLocation not supported by class " + T.ToString() + "." + Environment.NewLine + "A query method has not been defined with QueryEndPointLocationAttribute.");
        }
        return null;
      }

      try
      {
        // With no target object the named method must be public and static, and args must match
        // its parameters, for example none for QueryDeviceLocations.
        var result = T.InvokeMember(attributes[0].MethodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, args);
        // A result of any other type comes back as null, not as an error.
        return result as List<EndPointLocation>;
      }
      catch (Exception ex)
      {
        // A missing method, mismatched arguments or an exception thrown inside the query all
        // surface here, with the original kept as the inner exception.
        throw new InvalidOperationException("Unable to execute location query method on " + T.ToString() + Environment.NewLine + "Additional Details: " + ex.Message, ex);
      }
    }

    public static IList<EndPointLocation> QueryEndPointLocation(Type T, params object[] args)
    {
      return QueryEndPointLocation(T, false, args);
    }

    public static IList<EndPointLocation> QueryEndPointLocation<T>(params object[] args) where T : class, IComEndPoint
    {
      return QueryEndPointLocation(typeof(T), false, args);
    }

    public static IList<EndPointLocation> QueryEndPointLocation<T>(bool supressNotFoundException, params object[] args) where T : class, IComEndPoint
    {
      return QueryEndPointLocation(typeof(T), supressNotFoundException, args);
    }

    public static IEndPointInfo QueryEndPointInfo(Type T, string connectString, IDictionary<string, string> args)
    {
      var attributes = Reflect.FindAttribute<QueryEndPointInfoAttribute>(T);

      // Unlike QueryEndPointLocation there is no suppression flag: a missing or repeated attribute
      // always throws.
      if ((attributes.Count == 0) || (attributes.Count > 1))
      {
        throw new InvalidOperationException("QueryEndPointLocation not supported by class " + T.ToString() + "." + Environment.NewLine + "A query method has not been defined with QueryEndPointLocationAttribute.");
      }

      try
      {
        // The named method is always called with two arguments, the connection string and the
        // dictionary, and a result that is not an IEndPointInfo becomes null.
        var result = T.InvokeMember(attributes[0].MethodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] {connectString, args});
        return result as IEndPointInfo;
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException("Unable to execute location query method on " + T.ToString() + Environment.NewLine + "Additional Details: " + ex.Message, ex);
      }
    }

    /// <summary>
    /// Returns the configuration for the endpoint specified.
    /// 
    /// In order for an endpoint to resolve its section name, it must have a ConfigSectionNameAttribute
    /// 
    /// </summary>
    /// <param name="endPointType"></param>
    /// <returns></returns>
    public static DCAL.Config.EndPointConfig GetEndPointConfiguration(Type endPointType)
    {
      var attributes = Reflect.FindAttribute<ConfigSectionNameAttribute>(endPointType);

      if (attributes.Count == 0)
      {
        throw new InvalidOperationException("The endpoint type does not define a configuration section: " + endPointType.ToString());
      }

      string configSectionName = attributes[0].Name;
      // An absent section and a section that is not an EndPointConfigSection both give null here
      // and raise the error below.
      var section = ConfigurationManager.GetSection(configSectionName) as EndPointConfigSection;
      if (section == null)
      {
        throw new NullReferenceException("The configuration section \"" + configSectionName + "\" does not exist in app.config for the selected endpoint \"" + endPointType.ToString() + "\"");
      }
      // ToConfig is virtual, so a derived section such as NetworkEndPointConfigSection returns its
      // own config subclass, which callers can downcast.
      return section.ToConfig();
    }

    /// <summary>
    /// Returns the configuration for the endpoint specified.
    /// 
    /// In order for an endpoint to resolve its section name, it must have a ConfigSectionNameAttribute
    /// 
    /// </summary>
    /// <returns></returns>
    public static DCAL.Config.EndPointConfig GetEndPointConfiguration<T>() where T : IComEndPoint
    {
      return GetEndPointConfiguration(typeof(T));
    }

    public static IEndPointInfo GetEndPointInfoFromConfig(string type, string connectionString)
    {
      Type T = Type.GetType(type);
      // The empty parameter-type list selects the parameterless generic overload, not this method;
      // MakeGenericMethod then throws if the type breaks its IComEndPoint or new() constraint.
      var methodInfo = typeof(EndPoint).GetMethod("GetEndPointInfoFromConfig", new Type[]{});
      var genericMethodInfo = methodInfo.MakeGenericMethod(new Type[] { T });
      IEndPointInfo endPointInfo = genericMethodInfo.Invoke(null, null) as IEndPointInfo;
      // The caller's connection string replaces any value set from the configured parameters.
      endPointInfo.ConnectionString = connectionString;
      return endPointInfo;
    }

    /// <summary>
    /// Builds the endpoint info of T from the parameters of its configuration section.
    /// </summary>
    public static IEndPointInfo GetEndPointInfoFromConfig<T>() where T : IComEndPoint, new()
    {
      var config = GetEndPointConfiguration<T>();
      // A new instance is created only to map the section's parameters onto its info type through
      // GetEndPointInfo.
      return new T().GetEndPointInfo(config.Parameters);
    }
  }
}
