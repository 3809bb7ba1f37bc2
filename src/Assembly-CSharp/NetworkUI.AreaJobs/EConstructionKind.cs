/*
 * Construction tool kinds; Digger is zero and is therefore the default value.
 */
namespace NetworkUI.AreaJobs;

public enum EConstructionKind
{
	Digger,
	DiggerSpecial,
	Builder,
	BuilderReplace
}
