/*
 * Lets an area job take extra arguments as a JSON object.
 */
using Newtonsoft.Json.Linq;

namespace Jobs
{
	public interface IAreaJobSubArguments
	{
		void SetArgument(JObject args);
	}
}
