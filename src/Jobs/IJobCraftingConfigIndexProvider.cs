/*
 * Exposes a settable crafting configuration index for a job.
 */
namespace Jobs
{
	public interface IJobCraftingConfigIndexProvider
	{
		ushort CraftingConfigIndex { get; set; }
	}
}
