/*
 * Supplies the tool set shown to clients for a block job instance.
 */
namespace Jobs
{
	public interface IBlockJobSettingToolSets
	{
		ToolSet GetClientShownToolSet(BlockJobInstance instance);
	}
}
