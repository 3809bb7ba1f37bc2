/*
 * Tool description that adds a settable EConstructionKind to the IToolDescription keys.
 */
namespace NetworkUI.AreaJobs;

public interface IConstructionAreaToolSettings : IToolDescription
{
	EConstructionKind Kind { get; set; }
}
