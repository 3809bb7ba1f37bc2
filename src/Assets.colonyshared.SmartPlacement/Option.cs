/*
 * A candidate result block type plus the conditions that must all hold for it. A missing
 * "conditions" entry gives an empty array, so that option always passes. TryPassConditions stops
 * at the first condition that fails.
 */
using Newtonsoft.Json.Linq;

namespace Assets.colonyshared.SmartPlacement
{
	public class Option
	{
		public ItemTypes.ItemType ResultType;
		public Condition[] Conditions;

		public static Option New(JObject node)
		{
			var option = new Option();
			option.ResultType = ItemTypes.GetType(node.Value<string>("type"));
			if (node["conditions"] is JArray conditions)
			{
				option.Conditions = new Condition[conditions.Count];
				for (int i = 0; i < conditions.Count; i++)
				{
					option.Conditions[i] = Condition.New((JObject)conditions[i]);
				}
			}
			else
			{
				option.Conditions = new Condition[0];
			}
			return option;
		}

		public bool TryPassConditions(ref SmartPlacementContext context)
		{
			for (int i = 0; i < Conditions.Length; i++)
			{
				if (!Conditions[i].TryPass(context.MainPosition))
				{
					return false;
				}
			}
			return true;
		}
	}
}
