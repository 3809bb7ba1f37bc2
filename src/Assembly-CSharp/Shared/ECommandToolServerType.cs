/*
 * Server-side command tool kinds, with Invalid at zero as the default.
 */
namespace Shared;

public enum ECommandToolServerType
{
	Invalid,
	MinMaxBlocks,
	AreaTool,
	BlockTool,
	ConstructionTool
}
