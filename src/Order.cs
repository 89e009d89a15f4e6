/*
 * Lets enum members carry an integer order through an attribute, and reads it back by reflection
 * on the member's field.
 */
using System;
using System.Reflection;

namespace Solrivik
{
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public class OrderAttribute : Attribute
	{
		public int Value { get; set; }
	}

	public static class EnumExtension
	{
		public static T GetAttribute<T>(this Enum e) where T : Attribute
		{
			// Looks up the field by the value's name, so it works only for a value that is a named
			// member of the enum.
			return e.GetType().GetField(e.ToString()).GetCustomAttribute<T>();
		}

		public static int GetOrder(this Enum enumKey)
		{
			var attr = GetAttribute<OrderAttribute>(enumKey);
			// Members without the attribute get 0, the same as an explicit Value of 0.
			if (attr != null)
				return attr.Value;
			else
				return 0;
		}
	}
}
