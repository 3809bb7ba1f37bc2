/*
 * Tool description that adds a settable EBlockToolHoverType to the IToolDescription keys.
 */
namespace NetworkUI.AreaJobs;

public interface IBlockToolDescriptionSettings : IToolDescription
{
	EBlockToolHoverType HoverType { get; set; }
}
