/*
 * Reflection helpers that list an enum's value names, list a type's public property names, and get
 * or set a public property by name.
 */
using System;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
	public class MetaUtils
	{
		public static string[] StringsFromEnum<T>()
		{
			return Enum.GetValues(typeof(T)).Cast<T>().ToList().Select(obj => obj.ToString()).ToArray();
		}

		public static string[] PropertiesFrom<T>()
		{
			return typeof(T).GetProperties().ToList().Select(x => x.Name).ToArray();
		}

		public static void SetProperty(object targetObj, string property, object value)
		{
			// A missing property leaves `propInfo` null, so the call below throws
			// `NullReferenceException`.
			var propInfo = targetObj.GetType().GetProperty(property);
			propInfo.SetValue(targetObj, value);
		}

		public static object GetProperty(object targetObj, string property)
		{
			var propInfo = targetObj.GetType().GetProperty(property);
			return propInfo.GetValue(targetObj, null);
		}
	}
}
