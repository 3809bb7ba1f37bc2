/*
 * Defines an attribute that marks a class as requesting a type under a string key; one class may
 * carry several.
 */
using System;

namespace Managers.WebInterface.DataRequesters
{
	public static class WebInterfaceData
	{
		[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
		public class RequestsAttribute : Attribute
		{
			public Type RequestedType { get; }

			public string Key { get; }

			public RequestsAttribute(Type requestedType, string key)
			{
				RequestedType = requestedType;
				Key = key;
			}
		}
	}
}
