using Newtonsoft.Json.Linq;

namespace Welremex
{
	public static partial class Extensions
	{
		public static T GetAsOrDefault<T>(this JObject token, string propertyName)
		{
			return GetAsOrDefault(token, propertyName, default(T));
		}
	}
}
